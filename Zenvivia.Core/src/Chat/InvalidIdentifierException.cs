namespace Zenvivia.Core.Chat;

/// <summary>An identifier that cannot be carried as a path segment: empty, containing a separator,
/// or one of the dot segments.</summary>
public sealed class InvalidIdentifierException() : Exception("Идентификатор нельзя подставить в адрес запроса.");
