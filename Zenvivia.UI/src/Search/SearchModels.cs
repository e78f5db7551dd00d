/*
 * Gives each search section a display title and icon, and defines the records and bindable rows a
 * search screen works with. Each section's source loads entries asynchronously. Rows and chips
 * wrap an entry or an optional section, with a command that passes it back to a callback the owner
 * supplies. A failure pairs text with a retry command.
 */
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Search;

public static class SearchKinds
{
    /// <summary>Название раздела.</summary>
    public static string Title(this SearchKind kind) => kind switch
    {
        SearchKind.Chats => "Чаты",
        SearchKind.Agents => "Агенты",
        SearchKind.Workflows => "Workflow",
        SearchKind.Projects => "Проекты",
        SearchKind.Skills => "Скиллы",
        _ => "Записи"
    };

    /// <summary>Значок раздела (чаты — Chats, скиллы — Brush).</summary>
    public static IconKind Icon(this SearchKind kind) => kind switch
    {
        SearchKind.Chats => IconKind.Chats,
        SearchKind.Agents => IconKind.Agents,
        SearchKind.Workflows => IconKind.Checklist,
        SearchKind.Projects => IconKind.Folder,
        SearchKind.Skills => IconKind.Brush,
        _ => IconKind.Waveform
    };
}

/// <summary>
/// Запись результата.
/// </summary>
public sealed record SearchEntry(
    SearchKind Kind,
    string ItemId,
    string Title,
    string Description = "",
    DateTimeOffset? UpdatedAt = null)
{
    /// <summary>
    /// Kind and item id are joined, so Chats with "42" gives "Chats:42". This keeps equal item ids
    /// from different sections apart.
    /// </summary>
    public string Id => $"{Kind}:{ItemId}";
}

/// <summary>
/// Источник одного раздела.
/// </summary>
public sealed record SearchSource(
    SearchKind Kind,
    Func<CancellationToken, Task<IReadOnlyList<SearchEntry>>> Load,
    string? Label = null)
{
    /// <summary>
    /// Only a null label falls back to the section's default title; an empty label is kept.
    /// </summary>
    public string Title => Label ?? SearchKinds.Title(Kind);
}

/// <summary>Одна строка выдачи.</summary>
public sealed class SearchRow : Observable
{
    public SearchRow(SearchEntry entry, Action<SearchEntry> select)
    {
        Entry = entry;
        // The lambda captures this constructor's entry, so the command always reports this row's
        // own entry.
        SelectCommand = new Command(() => select(entry));
    }

    public SearchEntry Entry { get; }

    public string Title => Entry.Title;
    public string Description => Entry.Description;
    public bool HasDescription => Entry.Description.Length > 0;
    public IconKind Icon => Entry.Kind.Icon();

    public string Activity => GlobalSearchModel.Activity(Entry.UpdatedAt, null);

    /// <summary>
    /// The section title follows the entry title after a comma, so screen readers hear both.
    /// </summary>
    public string AccessibleName => Entry.Title + ", " + Entry.Kind.Title();

    private bool isHighlighted;
    public bool IsHighlighted { get => isHighlighted; set => Set(ref isHighlighted, value); }

    public Command SelectCommand { get; }
}

/// <summary>
/// Чип типа: чип без раздела снимает ограничение.
/// </summary>
public sealed class SearchChip : Observable
{
    public SearchChip(SearchKind? kind, Action<SearchKind?> choose)
    {
        Kind = kind;
        // A null kind reaches the callback unchanged; this null is what clears the section filter.
        ChooseCommand = new Command(() => choose(kind));
    }

    public SearchKind? Kind { get; }

    public string Title => Kind?.Title() ?? "Все";

    private bool isOn;
    public bool IsOn { get => isOn; set => Set(ref isOn, value); }

    public Command ChooseCommand { get; }
}

/// <summary>Ошибка поиска с командой повтора.</summary>
public sealed record SearchFailure(string Text, Command RetryCommand);
