namespace Zenvivia.Core.Customization;

/// <summary>Help shown beside a registration or edition field.</summary>
public sealed record SecretHelp(string FieldKey, string Title, IReadOnlyList<string> Steps)
{
    /// <summary>
    /// Steps are exposed through Values.List, not as the argument itself.
    /// </summary>
    public IReadOnlyList<string> Steps { get; init; } = Values.List(Steps);
}

/// <summary>A guidance block with an optional link.</summary>
public sealed record SecretSetupNotice(string Title, string Text, string? LinkTitle, string? LinkUrl);
