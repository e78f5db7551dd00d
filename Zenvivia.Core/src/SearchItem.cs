namespace Zenvivia.Core;

/// <summary>
/// Один результат поиска.
/// </summary>
/// <param name="Id">Идентификатор результата.</param>
/// <param name="Title">Заголовок.</param>
/// <param name="Description">Короткое описание под заголовком; может быть пустым.</param>
/// <param name="UpdatedAt">Момент последней активности, если сервер его прислал.</param>
public sealed record SearchItem(
    string Id,
    string Title,
    string Description = "",
    DateTimeOffset? UpdatedAt = null);
