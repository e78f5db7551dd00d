namespace Zenvivia.UI.Customization;

using System.Globalization;
using System.Text;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

/// <summary>One day of the activity window, with its runs counted by series.</summary>
internal sealed record RunDay(int DaysAgo, DateTimeOffset Date)
{
    /// <summary>Runs that succeeded.</summary>
    public int Success
    {
        get;
        init;
    }

    /// <summary>Runs that failed with an error.</summary>
    public int Error
    {
        get;
        init;
    }

    /// <summary>Runs still going.</summary>
    public int Running
    {
        get;
        init;
    }

    /// <summary>Every other run of the day.</summary>
    public int Cancelled
    {
        get;
        init;
    }

    /// <summary>Everything that happened that day.</summary>
    public int Total => Success + Error + Running + Cancelled;
}

/// <summary>
/// The mission's run history under its source panel: a summary strip over the
/// chosen period, a day-by-day bar chart, and the registry behind four filters.
/// One run is open at a time — opening another replaces it.
/// Pressing "Назад" closes the run but keeps the history loaded.
/// </summary>
internal sealed class ScenarioRunsModel : Model
{
    /// <summary>The periods the header strip offers, longest first.</summary>
    public static readonly IReadOnlyList<(int Days, string Label)> Periods =
    [
        (30, "30 дней"),
        (7, "7 дней"),
        (1, "1 день"),
    ];

    private readonly CustomizationContext context;
    private int days = 30;
    private string? status;
    private string? source;
    private string? userId;
    private Loadable<IReadOnlyList<WorkflowRun>> rows;
    private DateTimeOffset fetchedAt;
    private ScenarioRunModel? opened;
    private int request;

    /// <summary>Who to show for an id the strip no longer lists.</summary>
    private readonly Dictionary<string, string> userNames = new();

    public ScenarioRunsModel(string scenarioId, CustomizationContext context)
    {
        this.context = context;
        // Starting at construction gives Activity a window to draw before the first answer
        // arrives.
        fetchedAt = context.Now();
        ScenarioId = scenarioId;
        TimeZone = TimeZoneInfo.Local;
    }

    /// <summary>Whose history this is.</summary>
    public string ScenarioId
    {
        get;
    }

    /// <summary>The window, in days: 30, 7 or 1.</summary>
    public int Days
    {
        get => days;
        private set => Set(ref days, value);
    }

    /// <summary>The status filter, or null for every status.</summary>
    public string? Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    /// <summary>The source filter, or null for every source.</summary>
    public string? Source
    {
        get => source;
        private set => Set(ref source, value);
    }

    /// <summary>The person filter, or null for everyone.</summary>
    public string? UserId
    {
        get => userId;
        private set => Set(ref userId, value);
    }

    /// <summary>The server's answer — newest first, capped at 200 rows.</summary>
    public Loadable<IReadOnlyList<WorkflowRun>> Rows
    {
        get => rows;
        private set => Set(ref rows, value);
    }

    /// <summary>When the list above was fetched; the chart measures from here.</summary>
    public DateTimeOffset FetchedAt
    {
        get => fetchedAt;
        private set => Set(ref fetchedAt, value);
    }

    /// <summary>The one run opened to its card, or null on the timeline. Set by
    /// <see cref="Open"/>, cleared by <see cref="CloseRun"/>.</summary>
    public ScenarioRunModel? Opened
    {
        get => opened;
        private set => Set(ref opened, value);
    }

    /// <summary>Where the chart draws "today"; the local zone by default.</summary>
    public TimeZoneInfo TimeZone
    {
        get;
        set;
    }

    /// <summary>The chosen period's label.</summary>
    public string PeriodLabel => Periods.FirstOrDefault(period => period.Days == Days).Label ?? $"{Days} дн.";

    /// <summary>The loaded runs, or none while the first fetch is still on its way.</summary>
    public IReadOnlyList<WorkflowRun> List => Rows.Value ?? Array.Empty<WorkflowRun>();

    /// <summary>True when the page may have been cut — 200 rows is the fetch ceiling.</summary>
    public bool IsLimitReached => List.Count == 200;

    /// <summary>How many runs have that series.</summary>
    public int Count(WorkflowRunSeries series) => List.Count(run => run.Series == series);

    /// <summary>The successful runs' share, rounded to a whole percent.</summary>
    public int SuccessShare => (int)Math.Round(Count(WorkflowRunSeries.Success) / (double)Math.Max(1, List.Count) * 100.0,
        MidpointRounding.AwayFromZero);

    /// <summary>The people these runs belong to, sorted by name; the current
    /// filter's person stays in the list even when nothing of theirs is loaded,
    /// so the strip can always show what is applied.</summary>
    public IReadOnlyList<(string Id, string Name)> UserOptions
    {
        get
        {
            // This works on a copy, so the fallback entry below never enters userNames.
            var options = new Dictionary<string, string>(userNames);

            if (UserId is { } current)
            {
                // TryAdd keeps a known name. An id with no known name is shown as the id itself.
                options.TryAdd(current, current);
            }

            // Names are sorted by Russian collation, ignoring case.
            var compare = StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), ignoreCase: true);
            var sorted = new List<(string Id, string Name)>(options.Count);
            sorted.AddRange(options.OrderBy(pair => pair.Value, compare).Select(pair => (pair.Key, pair.Value)));

            return sorted.AsReadOnly();
        }
    }

    private DateTime StartOfDay(DateTimeOffset moment) => TimeZoneInfo.ConvertTime(moment, TimeZone).Date;

    /// <summary>
    /// The offset is looked up for that particular day, so days on either side of a daylight-saving
    /// change each get their own offset.
    /// </summary>
    private DateTimeOffset Instant(DateTime localDay) => new(localDay, TimeZone.GetUtcOffset(localDay));

    /// <summary>Every day of the window, oldest first, zero-filled.</summary>
    public IReadOnlyList<RunDay> Activity
    {
        get
        {
            var endDay = StartOfDay(FetchedAt);
            // DaysAgo runs from Days−1 down to 0, so the oldest day comes first. With Days = 7
            // that is 6, 5, …, 0. Day 6 is the same midnight that Filters sends as the start.
            var week = Enumerable.Range(0, Days)
                .Reverse()
                .Select(ago => new RunDay(ago, Instant(endDay.AddDays(-ago)))) // инвариант тайм-зоны
                .ToList();

            foreach (var run in List)
            {
                // Both ends are calendar days in TimeZone, so a run late in the evening counts on
                // its local day. Runs before the window, or after FetchedAt's day, give an ago
                // outside 0..Days−1. They find no index and are skipped.
                var ago = (endDay - StartOfDay(run.StartedAt)).Days; // сутки в той же зоне
                var index = week.FindIndex(day => day.DaysAgo == ago);

                if (index >= 0)
                {
                    var day = week[index];

                    // RunDay is immutable, so the counted copy replaces the element. Any series
                    // other than the three named ones counts as Cancelled.
                    week[index] = run.Series switch
                    {
                        WorkflowRunSeries.Success => day with { Success = day.Success + 1 },
                        WorkflowRunSeries.Error => day with { Error = day.Error + 1 },
                        WorkflowRunSeries.Running => day with { Running = day.Running + 1 },
                        _ => day with { Cancelled = day.Cancelled + 1 },
                    };
                }
            }

            return week;
        }
    }

    /// <summary>The request this window implies; tests read it back.</summary>
    public WorkflowRunFilters Filters(DateTimeOffset now) => new(Instant(StartOfDay(now).AddDays(-(Days - 1))))
    {
        Status = Status,
        Source = Source,
        UserId = UserId,
    };

    /// <summary>The first fetch — does nothing once the history is on screen.</summary>
    public async Task LoadAsync()
    {
        // Once any fetch has started, only ReloadAsync fetches again.
        if (Rows.IsIdle is false)
        {
            return;
        }

        await ReloadAsync();
    }

    /// <summary>Fetches afresh — after a filter changes or "Повторить". A newer
    /// call defeats an older one's answer instead of racing it.</summary>
    public async Task ReloadAsync()
    {
        // Each reload takes a fresh number. If reload 1 is answered after reload 2 has started,
        // its number is 1, not 2, and its answer is thrown away.
        var request = ++this.request;
        Rows = Loadable<IReadOnlyList<WorkflowRun>>.Loading;
        // The clock is read once, before the await, so the filter's start and FetchedAt come from
        // the same moment. The chart's last day then matches the window the server was asked for.
        var now = context.Now();

        try
        {
            var runs = await context.Services.Workflows.RunsAsync(ScenarioId, Filters(now));

            // A stale answer touches nothing: not FetchedAt, not the names, not Rows.
            if (request != this.request)
            {
                return;
            }

            // FetchedAt moves only together with an accepted answer. A dropped answer leaves the
            // chart measured from the previous fetch.
            FetchedAt = now;

            foreach (var run in runs)
            {
                // Names pile up across fetches and are never removed, so a person stays in the
                // strip after a filter hides their runs. A later name for the same id replaces the
                // earlier one.
                userNames[run.UserId] = run.UserName;
            }

            Rows = Loadable<IReadOnlyList<WorkflowRun>>.Loaded(runs);
        }
        catch (Exception error)
        {
            // A stale failure must not overwrite a newer request's state. A cancellation leaves
            // Rows as it is.
            if (request != this.request || ServiceErrors.IsCancellation(error))
            {
                return;
            }

            // The server's refusal text is used when it is non-empty, and the generic message
            // otherwise.
            Rows = Loadable<IReadOnlyList<WorkflowRun>>.Failed(WorkflowRefusal.FromError(error)?.Message.NonEmptyText()
                ?? "Не удалось загрузить запуски");
        }
    }

    /// <summary>Sets the period and fetches; picking the one already shown does
    /// nothing at all.</summary>
    public void SetDays(int value)
    {
        // The guard stops a repeated pick from starting a needless fetch and bumping the request
        // number.
        if (Days == value)
        {
            return;
        }

        // The property is set before the fetch starts, so Filters reads the new value.
        Days = value;
        // The fetch is not awaited. Overlapping fetches are settled by the request number.
        Detached.Run(ReloadAsync);
    }

    /// <summary>Sets the status filter and fetches; the same value does nothing.</summary>
    public void SetStatus(string? value)
    {
        if (Status == value)
        {
            return;
        }

        Status = value;
        Detached.Run(ReloadAsync);
    }

    /// <summary>Sets the source filter and fetches; the same value does nothing.</summary>
    public void SetSource(string? value)
    {
        if (Source == value)
        {
            return;
        }

        Source = value;
        Detached.Run(ReloadAsync);
    }

    /// <summary>Sets the person filter and fetches; the same value does nothing.</summary>
    public void SetUser(string? value)
    {
        if (UserId == value)
        {
            return;
        }

        UserId = value;
        Detached.Run(ReloadAsync);
    }

    /// <summary>Opens one run's full card; the timeline stays behind it.</summary>
    public void Open(WorkflowRun run)
    {
        // Every open builds a fresh card, so the previous run's loaded body and node are dropped.
        Opened = new ScenarioRunModel(run, ScenarioId, context);
    }

    /// <summary>The "Назад" press: back to the loaded timeline.</summary>
    public void CloseRun()
    {
        Opened = null;
    }
}

/// <summary>
/// One run's card: the run itself (its facts and everything the server sent),
/// or one of its nodes' logs, following in place by steps.
/// </summary>
internal sealed class ScenarioRunModel : Model
{
    /// <summary>The bytes of result text the card shows at most.</summary>
    public const int PreviewLimit = 32 * 1024;

    private readonly string scenarioId;
    private readonly CustomizationContext context;
    private Loadable<WorkflowRunCard> card;
    private string? selectedNodeId;
    private Loadable<WorkflowRunNodeCard> node;
    private int nodeRequest;

    public ScenarioRunModel(WorkflowRun run, string scenarioId, CustomizationContext context)
    {
        this.scenarioId = scenarioId;
        this.context = context;
        Run = run;
    }

    /// <summary>The row behind this card.</summary>
    public WorkflowRun Run
    {
        get;
    }

    /// <summary>The run's own card, as loaded from the server.</summary>
    public Loadable<WorkflowRunCard> Card
    {
        get => card;
        private set => Set(ref card, value);
    }

    /// <summary>The shown node's id while a step's log fills the card; null while
    /// the run itself is shown.</summary>
    public string? SelectedNodeId
    {
        get => selectedNodeId;
        private set => Set(ref selectedNodeId, value);
    }

    /// <summary>The opened node's body.</summary>
    public Loadable<WorkflowRunNodeCard> Node
    {
        get => node;
        private set => Set(ref node, value);
    }

    /// <summary>The card's own heading — the start time.</summary>
    public string Title => "Запуск от " + Format.NumericDateTime(Run.StartedAt);

    /// <summary>The facts list, in reading order.</summary>
    public IReadOnlyList<(string Label, string Value)> Facts =>
    [
        ("Время запуска", Format.NumericDateTime(Run.StartedAt)),
        ("Длительность", Run.DurationLabel),
        ("Версия", $"v{Run.Version}"),
        ("Запустил", Run.UserName),
        ("Источник", Run.SourceLabel),
    ];

    /// <summary>The body's result text cut at <see cref="PreviewLimit"/> bytes and
    /// whether it was cut; absent for a run without one.</summary>
    public (string Text, bool Truncated)? ResultPreview
    {
        get
        {
            var text = Card.Value?.ResultText;

            if (text is null)
            {
                return null;
            }

            // The limit is counted in UTF-8 bytes, not characters. 20,000 Cyrillic letters take
            // 40,000 bytes, which is over 32,768, so that text is cut.
            var bytes = Encoding.UTF8.GetBytes(text);

            // Text within the limit comes back as it is, flagged as not truncated.
            return bytes.Length <= PreviewLimit ? (text, false) : (Encoding.UTF8.GetString(bytes, 0, PreviewLimit), true);
        }
    }

    /// <summary>The first body fetch — does nothing once the card has been requested.</summary>
    public async Task LoadAsync()
    {
        // The card is fetched at most once per model. Opening the run again builds a new model.
        if (Card.IsIdle is false)
        {
            return;
        }

        Card = Loadable<WorkflowRunCard>.Loading;

        try
        {
            Card = Loadable<WorkflowRunCard>.Loaded(await context.Services.Workflows.RunAsync(scenarioId, Run.Id));
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
            {
                return;
            }

            Card = Loadable<WorkflowRunCard>.Failed(WorkflowRefusal.FromError(error)?.Message.NonEmptyText()
                ?? "Не удалось загрузить запуск");
        }
    }

    /// <summary>Opens one node's body; a newer open defeats an older one's answer.</summary>
    public async Task SelectNodeAsync(string id)
    {
        // The selection moves at once, so the card follows the click while the body is still
        // loading.
        SelectedNodeId = id;
        var request = ++nodeRequest;
        Node = Loadable<WorkflowRunNodeCard>.Loading;

        try
        {
            var body = await context.Services.Workflows.RunNodeAsync(scenarioId, Run.Id, id);

            // Only the latest selection's answer lands. An earlier node's late answer is
            // discarded.
            if (request == nodeRequest)
            {
                Node = Loadable<WorkflowRunNodeCard>.Loaded(body);
            }
        }
        catch (Exception error)
        {
            // A stale or cancelled failure leaves Node as the newer request left it.
            if (request != nodeRequest || ServiceErrors.IsCancellation(error))
            {
                return;
            }

            Node = Loadable<WorkflowRunNodeCard>.Failed(WorkflowRefusal.FromError(error)?.Message.NonEmptyText()
                ?? "Не удалось загрузить узел");
        }
    }

    /// <summary>The "Скопировать" press: the result text, copied.</summary>
    public void CopyResult()
    {
        // With no card or no result text, nothing is copied and no notice is shown.
        if (Card.Value?.ResultText is not { } text)
        {
            return;
        }

        context.CopyText(text);
        context.Notify(KitTone.Success, "Результат скопирован");
    }

    /// <summary>The result as a file the save dialog writes; absent while nothing
    /// is there.</summary>
    public ExportedFile? ResultFile => Card.Value?.ResultText is { } text
        ? new ExportedFile("run-" + Run.Id + ".json", Encoding.UTF8.GetBytes(text))
        : null;
}
