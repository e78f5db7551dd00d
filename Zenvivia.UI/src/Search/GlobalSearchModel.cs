/*
 * Holds the state behind a global search panel: it loads entries from each source asynchronously,
 * keeps the last good list per kind, and rebuilds the visible rows, failure notices and loading
 * line in Refresh whenever the query, filter or load state changes. Chips and Filter stay in step:
 * picking a chip sets the filter, and the filter turns on only its own chip. OpenAsync resets the
 * panel and reloads every source, while Close cancels running loads so their late results are
 * dropped.
 */
using System.ComponentModel;
using System.Globalization;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Search;

public sealed class GlobalSearchModel : Observable {
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// A kind in loading is not reloaded until its running load ends, tasks holds the cancellation
    /// for each running load, and failed marks kinds whose last load failed.
    /// </summary>
    private readonly Dictionary<SearchKind, IReadOnlyList<SearchEntry>> entriesByKind = new(); private readonly HashSet<SearchKind> loading = []; private readonly HashSet<SearchKind> failed = []; private readonly Dictionary<SearchKind, CancellationTokenSource> tasks = [];
    private readonly IReadOnlyList<SearchSource> sources; private readonly Action<SearchEntry> onSelect;
    private string query = ""; private SearchKind? filter; private string? highlightedId; private IReadOnlyList<SearchRow> results = [];
    private IReadOnlyList<SearchFailure> failures = [];
    public GlobalSearchModel(IReadOnlyList<SearchSource> sources, Action<SearchEntry> onSelect, Action onClose) {
        // Kinds follows enum order and keeps only kinds that have at least one source.
        this.sources = sources; this.onSelect = onSelect; Kinds = [.. Enum.GetValues<SearchKind>().Where(kind => sources.Any(source => source.Kind == kind))];
        // The first chip has a null kind, meaning all kinds, and starts on to match the null
        // filter.
        Chips = [new SearchChip(null, Choose) { IsOn = true }, .. Kinds.Select(kind => new SearchChip(kind, Choose))];
        CloseCommand = new Command(onClose); ClearCommand = new Command(() => Query = "");
    }
    public IReadOnlyList<SearchKind> Kinds { get; }
    public IReadOnlyList<SearchChip> Chips { get; }
    public Command CloseCommand { get; }
    public Command ClearCommand { get; }
    public string Query { get => query; set { if (!Set(ref query, value)) return; Raise(nameof(HasQuery)); Refresh(); } }
    public bool HasQuery => query.Length != 0;
    public SearchKind? Filter { get => filter; set { if (filter == value) return; filter = value; Raise(nameof(Filter)); foreach (var chip in Chips) chip.IsOn = chip.Kind == filter; Refresh(); } }
    public string? HighlightedId { get => highlightedId; private set { if (!Set(ref highlightedId, value)) return; foreach (var row in results) row.IsHighlighted = row.Entry.Id == value; } }
    public IReadOnlyList<SearchRow> Results { get => results; private set { results = value; Raise(); Raise(nameof(Count)); } }
    public string Count => results.Count.ToString(Russian);
    public string Heading => string.IsNullOrWhiteSpace(query) && filter is null ? "Недавние" : "Результаты";
    private IEnumerable<SearchSource> ShownSources => sources.Where(source => filter is not { } selected || source.Kind == selected);
    public bool IsLoading => ShownSources.Any(source => loading.Contains(source.Kind));
    public string? LoadingLine { get { var names = ShownSources.Where(source => loading.Contains(source.Kind)).Select(source => source.Title).ToList(); return names.Count == 0 ? null : "Загрузка: " + string.Join(", ", names) + "…"; } }
    public bool HasLoadingLine => LoadingLine is not null;
    public IReadOnlyList<SearchFailure> Failures { get => failures; private set { failures = value; Raise(); } }
    public bool IsEmpty => results.Count == 0 && !IsLoading && failures.Count == 0;
    /// <summary>
    /// Backing fields are written directly so the setters don't each run Refresh. Each ReloadAsync
    /// runs up to its first await before the next one starts, so every kind is already marked as
    /// loading when the single Refresh below runs.
    /// </summary>
    public Task OpenAsync() { query = ""; Raise(nameof(Query)); Raise(nameof(HasQuery)); filter = null; Raise(nameof(Filter)); foreach (var chip in Chips) chip.IsOn = chip.Kind is null; highlightedId = null; var reloads = sources.Select(source => ReloadAsync(source.Kind)).ToList(); Refresh(); return Task.WhenAll(reloads); }
    public async Task ReloadAsync(SearchKind kind) {
        // If two sources share a kind, only the first is ever loaded.
        var source = sources.FirstOrDefault(candidate => candidate.Kind == kind); if (source is null || !loading.Add(kind)) return;
        var cancellation = new CancellationTokenSource(); tasks[kind] = cancellation; Refresh(); IReadOnlyList<SearchEntry>? loaded = null;
        // Any exception leaves loaded null, so it is treated as a failed load.
        try { loaded = await source.Load(cancellation.Token); } catch { }
        // Close has already cleared tasks and loading, so a cancelled load discards its result and
        // changes nothing.
        if (cancellation.IsCancellationRequested) return;
        tasks.Remove(kind); cancellation.Dispose(); loading.Remove(kind);
        // A failed load keeps the entries from the last successful load for that kind.
        if (loaded is not null) { entriesByKind[kind] = loaded; failed.Remove(kind); } else failed.Add(kind);
        Refresh();
    }
    public void Close() { foreach (var task in tasks.Values) task.Cancel(); tasks.Clear(); loading.Clear(); }
    private void Choose(SearchKind? kind) => Filter = kind;
    /// <summary>
    /// With three rows, highlight on index 2 and step +1, the clamp keeps index 2. With no
    /// highlighted row, a negative step picks the last row and any other step picks the first.
    /// </summary>
    public void MoveHighlight(int step) { if (results.Count == 0) { HighlightedId = null; return; } var index = -1; for (var itemIndex = 0; itemIndex < results.Count; itemIndex++) if (results[itemIndex].Entry.Id == highlightedId) index = itemIndex; if (index < 0) { HighlightedId = (step < 0 ? results[^1] : results[0]).Entry.Id; return; } HighlightedId = results[Math.Clamp(index + step, 0, results.Count - 1)].Entry.Id; }
    public SearchEntry? EntryForReturn => (results.FirstOrDefault(row => row.Entry.Id == highlightedId) ?? results.FirstOrDefault())?.Entry;
    public void Submit() { if (EntryForReturn is { } entry) onSelect(entry); }
    private void Refresh() {
        // Entries from all kinds are merged before filtering, so sorting spans kinds.
        var candidates = Sorted(Kinds.SelectMany(kind => entriesByKind.GetValueOrDefault(kind) ?? Array.Empty<SearchEntry>()));
        // A filter for a kind with no source is ignored here, so all entries are matched.
        var activeFilter = filter is { } selected && Kinds.Contains(selected) ? filter : null;
        // Rows are rebuilt on every refresh, and the highlight carries over by entry id.
        Results = [.. Matching(candidates, query, activeFilter).Select(entry => new SearchRow(entry, onSelect) { IsHighlighted = entry.Id == highlightedId })];
        // A failed source is hidden while it reloads, and its retry command starts another
        // ReloadAsync.
        Failures = [.. ShownSources.Where(source => failed.Contains(source.Kind) && !loading.Contains(source.Kind)).Select(source => new SearchFailure(FailureLine(source), new Command(() => ReloadAsync(source.Kind))))];
        Raise(nameof(Heading)); Raise(nameof(IsLoading)); Raise(nameof(LoadingLine)); Raise(nameof(HasLoadingLine)); Raise(nameof(IsEmpty));
    }
    /// <summary>
    /// The extra sentence is added only when older entries for that kind are still shown.
    /// </summary>
    private string FailureLine(SearchSource source) => source.Title + ": не удалось обновить список." + ((entriesByKind.GetValueOrDefault(source.Kind) ?? Array.Empty<SearchEntry>()).Count == 0 ? "" : " Сохранены ранее загруженные записи.");
    /// <summary>
    /// Entries without UpdatedAt sort as oldest, and ties keep their merged order through the
    /// index.
    /// </summary>
    internal static IReadOnlyList<SearchEntry> Sorted(IEnumerable<SearchEntry> entries) => [.. entries.Select((entry, index) => (entry, index)).OrderByDescending(pair => pair.entry.UpdatedAt ?? DateTimeOffset.MinValue).ThenBy(pair => pair.index).Select(pair => pair.entry)];
    /// <summary>
    /// A null separator splits on whitespace, so "Alpha  beta" gives the terms "alpha" and "beta".
    /// An entry matches when every term occurs in its title, description or kind title, and an
    /// empty query matches every entry.
    /// </summary>
    internal static IEnumerable<SearchEntry> Matching(IEnumerable<SearchEntry> entries, string query, SearchKind? kind) { var terms = query.ToLower(Russian).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries); return entries.Where(entry => { if (kind is { } selected && entry.Kind != selected) return false; var haystack = $"{entry.Title} {entry.Description} {SearchKinds.Title(entry.Kind)}".ToLower(Russian); return terms.All(haystack.Contains); }); }
    /// <summary>
    /// The time is converted to the given zone, or to the local zone if none is given. A null date
    /// gives a dash.
    /// </summary>
    public static string Activity(DateTimeOffset? date, TimeZoneInfo? zone = null) => date is { } actual ? TimeZoneInfo.ConvertTime(actual, zone ?? TimeZoneInfo.Local).ToString("d MMM, HH:mm", Russian) : "—";
}
