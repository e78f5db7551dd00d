/*
 * Holds the whole state of the meeting transcriber screen and makes the service calls for it. The
 * state covers the lists of meetings, series, access requests, directory users and RAG
 * collections, each paired with a LoadPhase, plus filters, route, open sheet, notice and the keys
 * of actions in flight. LoadAsync fetches the session user first and then refreshes every list in
 * parallel. After that, RunLiveUpdatesAsync calls PollAsync every five seconds, and PollAsync
 * refreshes each list at its own tick rate. User actions run inside busy-key guards, write server
 * results back through Apply and then refresh. Each state change ends in Touch, which raises
 * Changed until Dispose cancels Lifetime.
 */
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;

namespace Zenvivia.UI.Transcriber;

/// <summary>
/// After Dispose, most entry points return early, and async calls that finish late drop their
/// results instead of writing state.
/// </summary>
public sealed class TranscriberModel : IDisposable
{
    /// <summary>
    /// This is the base tick for RunLiveUpdatesAsync. PollAsync runs its refreshes on multiples of
    /// it, so its every-12th-tick full refresh happens about once a minute.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private TranscriberSheet sheet;
    private SessionUser user;
    private bool showsUpcoming;
    private CreateMeetingForm createForm;
    private bool isCreating;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds the keys of actions in flight, such as "rename", "delete", "editSchedule",
    /// "cancelScheduled", "series-" plus an id and "access-" plus an id. A key present here blocks
    /// a second start of the same action.
    /// </summary>
    private readonly HashSet<string> busy = new(StringComparer.Ordinal);
    private readonly HashSet<MeetingFilter> statusFilters = [];
    private readonly HashSet<string> participantFilters = new(StringComparer.Ordinal);
    private TranscriberRoute route = new TranscriberRoute.List();
    private ValueArray<Meeting> meetings = ValueArray.Create<Meeting>();
    private LoadPhase listPhase = LoadPhase.Idle;
    private ValueArray<Meeting> staffMeetings = ValueArray.Create<Meeting>();
    private LoadPhase staffPhase = LoadPhase.Idle;
    private ValueArray<MeetingSeries> series = ValueArray.Create<MeetingSeries>();
    private LoadPhase seriesPhase = LoadPhase.Idle;
    private ValueArray<MeetingAccessRequest> accessRequests = ValueArray.Create<MeetingAccessRequest>();
    private LoadPhase accessRequestsPhase = LoadPhase.Idle;
    private ValueArray<MeetingAccessRequest> incomingRequests = ValueArray.Create<MeetingAccessRequest>();
    private ValueArray<DirectoryUser> directory = ValueArray.Create<DirectoryUser>();
    private LoadPhase directoryPhase = LoadPhase.Idle;
    private ValueArray<RagCollectionOption> ragCollections = ValueArray.Create<RagCollectionOption>();
    private LoadPhase ragCollectionsPhase = LoadPhase.Idle;
    /// <summary>
    /// Stores the last submitted create form together with the request id sent for it. Resubmitting
    /// an identical form reuses that id.
    /// </summary>
    private (CreateMeetingForm Form, string RequestId)? createAttempt;
    private string query = "";
    private string? sheetError;
    private MeetingDetailModel? detail;
    private MeetingCalendarModel? calendar;
    private Notice? notice;
    /// <summary>
    /// Each Show replaces this source. It is linked to lifetime, so Dispose also cancels a pending
    /// auto-dismiss.
    /// </summary>
    private CancellationTokenSource? noticeTimer;
    private bool isDisposed;

    public TranscriberModel(TranscriberServices services)
        : this(services, new TranscriberEnvironment()) { }

    public TranscriberModel(TranscriberServices services, TranscriberEnvironment environment)
    {
        Services = services;
        Environment = environment;
        // The form starts with a null owner. LoadAsync and OpenCreate add the actor id to
        // SelectedUserIds once the user is known.
        createForm = new CreateMeetingForm(null, environment.Now(), environment.Calendar);
    }

    public Action? OnOpenIntegrations { get; set; }

    public event Action? Changed;

    public TranscriberServices Services { get; }
    public TranscriberEnvironment Environment { get; }
    internal CancellationToken Lifetime => lifetime.Token;
    internal bool IsDisposed => isDisposed;

    /// <summary>
    /// Calling this twice has no further effect. The open detail is closed first. Then the flag is
    /// set so Touch stops raising Changed, Lifetime is cancelled to abort pending service calls and
    /// sleeps tied to it, and the notice timer is cancelled.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        detail?.Close();

        isDisposed = true;
        lifetime.Cancel();
        noticeTimer?.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// This is the single change signal. Handlers run synchronously inside the call, and nothing is
    /// raised after Dispose.
    /// </summary>
    internal void Touch()
    {
        if (!isDisposed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Uses default equality, so assigning an equal value, for example the same string or an equal
    /// record, raises no Changed.
    /// </summary>
    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        Touch();
    }

    public TranscriberRoute Route
    {
        get => route;
        // Writes go through Set, which notifies only when the value changes.
        private set => Set(ref route, value);
    }

    public TranscriberSheet? Sheet
    {
        get => sheet;
        // Any change of sheet clears sheetError, so an error shown in one sheet never carries over
        // into another or into no sheet.
        set
        {
            if (Equals(sheet, value))
            {
                return;
            }
            sheet = value;
            sheetError = null;
            Touch();
        }
    }

    public SessionUser? User => user;
    public ValueArray<Meeting> Meetings => meetings;
    public LoadPhase ListPhase => listPhase;
    public ValueArray<Meeting> StaffMeetings => staffMeetings;
    public LoadPhase StaffPhase => staffPhase;
    public ValueArray<MeetingSeries> Series => series;
    public LoadPhase SeriesPhase => seriesPhase;
    public ValueArray<MeetingAccessRequest> AccessRequests => accessRequests;
    public LoadPhase AccessRequestsPhase => accessRequestsPhase;
    public ValueArray<MeetingAccessRequest> IncomingRequests => incomingRequests;
    public ValueArray<DirectoryUser> Directory => directory;
    public LoadPhase DirectoryPhase => directoryPhase;
    public ValueArray<RagCollectionOption> RagCollections => ragCollections;
    public LoadPhase RagCollectionsPhase => ragCollectionsPhase;

    public string Query
    {
        get => query;
        set => Set(ref query, value);
    }

    public IReadOnlySet<MeetingFilter> StatusFilters => statusFilters;
    public IReadOnlySet<string> ParticipantFilters => participantFilters;

    public bool ShowsUpcoming
    {
        get => showsUpcoming;
        set => Set(ref showsUpcoming, value);
    }

    public CreateMeetingForm CreateForm
    {
        get => createForm;
        set => Set(ref createForm, value);
    }

    public bool IsCreating => isCreating;
    public Notice? Notice => notice;
    public string? SheetError => sheetError;
    internal MeetingDetailModel? Detail => detail;
    internal MeetingCalendarModel? Calendar => calendar;

    public string? ActorId => user?.Id;
    public bool HasOrganization => user?.Organization is not null;
    /// <summary>
    /// Requires both the exact role string and an organization. A master without an organization is
    /// not treated as master.
    /// </summary>
    public bool IsMaster => user?.Role == "master_admin" && HasOrganization;
    public DateTimeOffset Now => Environment.Now();
    public MeetingDateFormat Format => Environment.Format;

    /// <summary>
    /// ActorId is null until the user has loaded, so permissions are computed without an actor
    /// before then.
    /// </summary>
    public MeetingPermissions Permissions(Meeting meeting) => MeetingRules.Permissions(meeting, ActorId);

    /// <summary>
    /// Loads only while the list phase is Idle. After Loaded or Failed it does nothing, and a retry
    /// must call LoadAsync.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (!listPhase.IsIdle || isDisposed)
        {
            return;
        }
        await LoadAsync();
    }

    /// <summary>
    /// The Loading guard stops overlapping loads. Loading is set before the user fetch, so
    /// PollAsync stays idle during the whole initial load.
    /// </summary>
    public async Task LoadAsync()
    {
        if (listPhase.IsLoading || isDisposed)
        {
            return;
        }
        Set(ref listPhase, LoadPhase.Loading);
        // The user is fetched once and kept. A failure is swallowed so the lists still load. The
        // user then stays null, HasOrganization is false, and the directory and staff loads return
        // early.
        if (user is null)
        {
            try
            {
                var loaded = await Services.CurrentUser(Lifetime);
                if (isDisposed)
                {
                    return;
                }
                Set(ref user, loaded);
            }
            catch (OperationCanceledException) when (isDisposed)
            {
                return;
            }
            catch (Exception) { }
        }
        // Makes the current user the default recipient when none is selected yet.
        if (createForm.SelectedUserIds.Count == 0 && ActorId is { } selfId)
        {
            CreateForm = createForm with { SelectedUserIds = ValueArray.Create(selfId) };
        }
        // Each refresh catches its own service failures and records them in its own phase, so one
        // failing list does not stop the others.
        await Task.WhenAll(
            RefreshMeetingsAsync(reportingFailure: true),
            RefreshSeriesAsync(),
            RefreshAccessRequestsAsync(),
            RefreshIncomingRequestsAsync(),
            LoadDirectoryAsync(),
            RefreshStaffMeetingsAsync()
        );
    }

    /// <summary>
    /// A failure with reportingFailure false, for example from a poll, keeps a list that already
    /// loaded and leaves it marked Loaded. It sets Failed only during the initial load or when
    /// nothing has loaded yet. Cancellation while Loading returns the phase to Idle so
    /// ActivateAsync can load again.
    /// </summary>
    public async Task RefreshMeetingsAsync(bool reportingFailure = false)
    {
        try
        {
            var fresh = await Services.Meetings.ListAsync(MeetingScope.Mine, Lifetime);
            if (isDisposed)
            {
                return;
            }
            Set(ref meetings, ValueArray.ToValueArray(fresh));
            Set(ref listPhase, LoadPhase.Loaded);
        }
        catch (OperationCanceledException)
        {
            if (listPhase.IsLoading && !isDisposed)
            {
                Set(ref listPhase, LoadPhase.Idle);
            }
        }
        catch (Exception)
        {
            if (reportingFailure || !listPhase.IsLoaded)
            {
                Set(ref listPhase, LoadPhase.Failed("Не удалось загрузить встречи. Попробуйте ещё раз."));
            }
        }
    }

    public async Task RefreshSeriesAsync()
    {
        try
        {
            // The phase goes Loaded only after success. On failure, the error message appears only
            // if the series never loaded.
            var fresh = await Services.Meetings.SeriesAsync(Lifetime);
            if (isDisposed)
            {
                return;
            }
            Set(ref series, ValueArray.ToValueArray(fresh));
            Set(ref seriesPhase, LoadPhase.Loaded);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!seriesPhase.IsLoaded)
            {
                Set(ref seriesPhase, LoadPhase.Failed("Не удалось загрузить расписание повторов."));
            }
        }
    }

    /// <summary>
    /// Loading is shown only on the first load, so a refresh keeps the existing list visible.
    /// </summary>
    public async Task RefreshAccessRequestsAsync()
    {
        if (!accessRequestsPhase.IsLoaded)
        {
            Set(ref accessRequestsPhase, LoadPhase.Loading);
        }
        try
        {
            var fresh = await Services.Meetings.AccessRequestsAsync(Lifetime);
            if (isDisposed)
            {
                return;
            }
            Set(ref accessRequests, ValueArray.ToValueArray(fresh));
            Set(ref accessRequestsPhase, LoadPhase.Loaded);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // The check is on the list being empty, not on the phase, so a list that loaded empty
            // turns into Failed on a later error.
            if (accessRequests.Count == 0)
            {
                Set(ref accessRequestsPhase, LoadPhase.Failed("Не удалось загрузить запросы."));
            }
        }
    }

    /// <summary>
    /// Only Pending requests are kept. This list has no phase, and every error, cancellation
    /// included, is swallowed so the previous list stays.
    /// </summary>
    public async Task RefreshIncomingRequestsAsync()
    {
        try
        {
            var fresh = await Services.Meetings.IncomingAccessRequestsAsync(Lifetime);
            if (isDisposed)
            {
                return;
            }
            Set(ref incomingRequests,
                ValueArray.ToValueArray(fresh.Where(request => request.Status == AccessRequestStatus.Pending)));
        }
        catch (Exception) { }
    }

    public async Task LoadDirectoryAsync()
    {
        // The directory exists only for users in an organization. A load already running is not
        // started twice.
        if (!HasOrganization || directoryPhase.IsLoading)
        {
            return;
        }
        if (!directoryPhase.IsLoaded)
        {
            Set(ref directoryPhase, LoadPhase.Loading);
        }
        try
        {
            var fresh = await Services.Meetings.DirectoryAsync(Lifetime);
            if (isDisposed)
            {
                return;
            }
            Set(ref directory, ValueArray.ToValueArray(fresh));
            Set(ref directoryPhase, LoadPhase.Loaded);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (directory.Count == 0)
            {
                Set(ref directoryPhase, LoadPhase.Failed("Не удалось загрузить пользователей."));
            }
        }
    }

    /// <summary>
    /// Has the same pattern as the directory load but no organization check. OpenCreate calls it
    /// after the directory load.
    /// </summary>
    public async Task LoadRagCollectionsAsync()
    {
        if (ragCollectionsPhase.IsLoading)
        {
            return;
        }
        if (!ragCollectionsPhase.IsLoaded)
        {
            Set(ref ragCollectionsPhase, LoadPhase.Loading);
        }
        try
        {
            var fresh = await Services.Meetings.RagCollectionsAsync(Lifetime);
            if (isDisposed)
            {
                return;
            }
            Set(ref ragCollections, ValueArray.ToValueArray(fresh));
            Set(ref ragCollectionsPhase, LoadPhase.Loaded);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (ragCollections.Count == 0)
            {
                Set(ref ragCollectionsPhase, LoadPhase.Failed("Не удалось загрузить папки RAG"));
            }
        }
    }

    public async Task RefreshStaffMeetingsAsync()
    {
        // Only master users load staff meetings. Others keep the empty list with an Idle phase.
        if (!IsMaster)
        {
            return;
        }
        if (!staffPhase.IsLoaded)
        {
            Set(ref staffPhase, LoadPhase.Loading);
        }
        try
        {
            var fresh = await Services.Meetings.ListAsync(MeetingScope.All, Lifetime);
            if (isDisposed)
            {
                return;
            }
            // Keeps only meetings owned by someone else that are shared and pass
            // MeetingRules.IsMasterView for the current role and actor.
            Set(
                ref staffMeetings,
                ValueArray.ToValueArray(fresh.Where(meeting => meeting.UserId != ActorId
                    && meeting.IsShared
                    && MeetingRules.IsMasterView(meeting, user?.Role, ActorId)))
            );
            Set(ref staffPhase, LoadPhase.Loaded);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!staffPhase.IsLoaded)
            {
                Set(ref staffPhase, LoadPhase.Failed("Не удалось загрузить расшаренные встречи"));
            }
        }
    }

    /// <summary>
    /// Ticks start at 1 after the first sleep. Each poll is awaited before the next sleep, so polls
    /// from this loop never overlap. Cancelling the token or disposing the model ends the loop.
    /// </summary>
    public async Task RunLiveUpdatesAsync(CancellationToken cancellation)
    {
        var tick = 0;
        while (!cancellation.IsCancellationRequested && !isDisposed)
        {
            try
            {
                await Environment.Sleep(PollInterval, cancellation);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (cancellation.IsCancellationRequested || isDisposed)
            {
                return;
            }
            tick++;
            await PollAsync(tick);
        }
    }

    /// <summary>
    /// Does nothing until the initial list load has finished. Every 12th tick refreshes everything.
    /// For example, tick 6 refreshes access requests if any are pending, meetings if needsMeeting
    /// is true, the incoming requests, and the open meeting if it needs polling, but not series or
    /// staff.
    /// </summary>
    public async Task PollAsync(int tick)
    {
        if (listPhase.IsIdle || listPhase.IsLoading || isDisposed)
        {
            return;
        }

        var everything = tick % 12 == 0;
        // The open meeting is polled only while its route is shown. A summary that is still
        // generating is refreshed on every tick.
        if (detail is { } opened && route is TranscriberRoute.OpenMeeting)
        {
            if (opened.Summary is { IsGenerating: true })
            {
                await opened.RefreshSummaryAsync();
            }
            if ((tick % 3 == 0 && opened.NeedsPolling) || everything)
            {
                await opened.RefreshMeetingAsync(reportingFailure: false);
            }
        }
        if ((tick % 2 == 0 && accessRequests.Any(request => request.Status == AccessRequestStatus.Pending))
            || everything)
        {
            await RefreshAccessRequestsAsync();
        }
        // Meetings are refreshed early only while some meeting is in an active status or has a
        // pending join request.
        var needsMeeting = meetings.Any(meeting => MeetingRules.ActiveStatuses.Contains(meeting.Status)
            || meeting.JoinRequests.Any(request => request.Status == AccessRequestStatus.Pending));
        if ((tick % 3 == 0 && needsMeeting) || everything)
        {
            await RefreshMeetingsAsync();
        }
        if (tick % 6 == 0)
        {
            await RefreshIncomingRequestsAsync();
        }
        if (everything)
        {
            await RefreshSeriesAsync();
            await RefreshStaffMeetingsAsync();
        }
    }

    public string NormalizedQuery => MeetingRules.Lower(query.Trim());
    public bool HasConditions => NormalizedQuery.Length > 0 || statusFilters.Count > 0 || participantFilters.Count > 0;

    /// <summary>
    /// Combines the three conditions with AND and the values within each condition with OR, and an
    /// empty condition passes every meeting. For example, status filters {A, B} with participant
    /// {x} keep a meeting that matches the query, matches A or B, and includes x. The list order is
    /// kept, and each read builds a new list.
    /// </summary>
    public IReadOnlyList<Meeting> FilteredMeetings
    {
        get
        {
            var needle = NormalizedQuery;
            var now = Now;
            var day = new List<Meeting>();
            day.AddRange(meetings.Where(meeting =>
                MeetingRules.Matches(meeting, needle)
                && (statusFilters.Count == 0
                    || statusFilters.Any(filter => MeetingRules.Matches(meeting, filter, now)))
                && (participantFilters.Count == 0
                    || participantFilters.Any(key => MeetingRules.HasParticipant(meeting, key)))));
            return day;
        }
    }

    /// <summary>
    /// Own meetings and shared meetings are split by owner. When ActorId is null, every meeting
    /// counts as own and the shared list is empty. With any search or filter active, own meetings
    /// go only into History grouped by day. Otherwise they are split into calendar days, upcoming
    /// meetings beyond those days, and past meetings.
    /// </summary>
    public MeetingFeed Feed
    {
        get
        {
            var now = Now;
            var calendar = Environment.Calendar;
            var filtered = FilteredMeetings;
            var own = filtered.Where(meeting => ActorId is null || meeting.UserId == ActorId).ToList();
            var shared = filtered.Where(meeting => ActorId is not null && meeting.UserId != ActorId);
            var feed = new MeetingFeed
            {
                SharedWithMe = MeetingTimeline.GroupByDay(shared, calendar),
            };

            if (HasConditions)
            {
                return feed with { History = MeetingTimeline.GroupByDay(own, calendar) };
            }

            var days = MeetingTimeline.UpcomingDays(own, now, calendar);
            // Collects the ids already placed in calendar days, so an upcoming meeting appears
            // either in a day or beyond the calendar, never both.
            var inCalendar = days.SelectMany(day => day.Meetings).Select(meeting => meeting.Id).ToHashSet();
            var beyond = MeetingTimeline.GroupByDay(
                own.Where(meeting => MeetingRules.IsUpcoming(meeting, now) && !inCalendar.Contains(meeting.Id)),
                calendar
            );
            return feed with
            {
                UpcomingDays = days,
                BeyondCalendar = beyond,
                History = MeetingTimeline.GroupByDay(
                    own.Where(meeting => !MeetingRules.IsUpcoming(meeting, now)),
                    calendar
                ),
            };
        }
    }

    /// <summary>
    /// Counts over the full list and ignores the query and other filters. A null filter returns the
    /// total.
    /// </summary>
    public int Count(MeetingFilter? filter)
    {
        if (filter is not { } chosen)
        {
            return meetings.Count;
        }
        var now = Now;
        return meetings.Count(meeting => MeetingRules.Matches(meeting, chosen, now));
    }

    public IReadOnlyList<ParticipantOption> ParticipantOptions => MeetingRules.ParticipantOptions(meetings);

    /// <summary>
    /// Removes the filter if present and adds it otherwise. Adding Scheduled also switches on
    /// ShowsUpcoming, and the single Touch covers both changes.
    /// </summary>
    public void Toggle(MeetingFilter filter)
    {
        if (!statusFilters.Remove(filter))
        {
            statusFilters.Add(filter);
            if (filter == MeetingFilter.Scheduled)
            {
                showsUpcoming = true;
            }
        }
        Touch();
    }

    public void ClearStatusFilters()
    {
        if (statusFilters.Count == 0)
        {
            return;
        }
        statusFilters.Clear();
        Touch();
    }

    public void ToggleParticipant(string key)
    {
        if (!participantFilters.Remove(key))
        {
            participantFilters.Add(key);
        }
        Touch();
    }

    /// <summary>
    /// Writes the fields directly and always raises Changed, even when nothing was set.
    /// ShowsUpcoming is left as it is.
    /// </summary>
    public void ResetConditions()
    {
        query = "";
        statusFilters.Clear();
        participantFilters.Clear();
        Touch();
    }

    /// <summary>
    /// Follows the current query and filters. It keeps only scheduled, scheduled-mode meetings the
    /// user can manage that have no recorder job yet, earliest first.
    /// </summary>
    public IReadOnlyList<Meeting> CancellableScheduled => FilteredMeetings
        .Where(meeting => meeting.Status == MeetingStatus.Scheduled
            && meeting.JoinMode == MeetingJoinMode.Scheduled
            && meeting.CanManage is true
            && meeting.RecorderJobId is null)
        .OrderBy(meeting => meeting.ScheduledFor)
        .ToList();

    public int PendingAccessRequestCount => accessRequests.Count(request => request.Status == AccessRequestStatus.Pending);
    /// <summary>
    /// The button also shows after a failed load, so the failure can be seen even with no requests.
    /// </summary>
    public bool ShowsRequestsButton => accessRequests.Count > 0 || accessRequestsPhase.Failure is not null;

    /// <summary>
    /// Reuses the detail when the same meeting is already open. Otherwise it closes the old detail
    /// and creates a new one, seeded with the list card, which is null if the meeting is not in the
    /// list.
    /// </summary>
    public void OpenMeeting(string id, bool reviewRequests = false)
    {
        if (isDisposed)
        {
            return;
        }
        Sheet = null;
        if (detail?.MeetingId != id)
        {
            detail?.Close();
            detail = new MeetingDetailModel(id, this, meetings.FirstOrDefault(meeting => meeting.Id == id));
        }
        detail.ReviewRequested = reviewRequests;
        // The route is assigned directly and Touch is always called, so a change to
        // ReviewRequested is published even when the route stays the same.
        route = new TranscriberRoute.OpenMeeting(id);
        Touch();
    }

    /// <summary>
    /// Drops the detail model, while the calendar model is kept.
    /// </summary>
    public void ShowList()
    {
        if (isDisposed)
        {
            return;
        }
        Sheet = null;
        detail?.Close();
        detail = null;
        route = new TranscriberRoute.List();
        Touch();
    }

    public void OpenCalendar()
    {
        if (isDisposed)
        {
            return;
        }
        Sheet = null;
        // The calendar model is created once and reused on later visits.
        calendar ??= new MeetingCalendarModel(this);
        Route = new TranscriberRoute.Calendar();
    }

    public void OpenCreate()
    {
        if (isDisposed)
        {
            return;
        }
        if (createForm.SelectedUserIds.Count == 0 && ActorId is { } self)
        {
            // Assigned without notifying, because the Sheet setter that follows raises Changed.
            createForm = createForm with { SelectedUserIds = ValueArray.Create(self) };
        }
        Sheet = new TranscriberSheet.Create();
        // Started without awaiting. The directory and then the RAG collections load in order, and
        // each records its own failure.
        _ = LoadForCreateAsync();
    }

    private async Task LoadForCreateAsync()
    {
        await LoadDirectoryAsync();
        await LoadRagCollectionsAsync();
    }

    /// <summary>
    /// A new notice replaces the current one and cancels its timer. Danger notices stay 8 seconds
    /// and others 5.
    /// </summary>
    public void Show(string text, MeetingTone tone = MeetingTone.Success)
    {
        if (isDisposed)
        {
            return;
        }
        var shown = new Notice(text, tone);
        notice = shown;
        Touch();
        noticeTimer?.Cancel();
        noticeTimer = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        _ = DismissLaterAsync(shown, noticeTimer.Token);
    }

    private async Task DismissLaterAsync(Notice shown, CancellationToken cancellation)
    {
        try
        {
            await Environment.Sleep(TimeSpan.FromSeconds(shown.Tone == MeetingTone.Danger ? 8 : 5), cancellation);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // The reference check stops a timer that outlives its notice from clearing a newer one.
        if (cancellation.IsCancellationRequested || !ReferenceEquals(notice, shown))
        {
            return;
        }
        notice = null;
        Touch();
    }

    public void DismissNotice()
    {
        noticeTimer?.Cancel();
        Set(ref notice, null);
    }

    /// <summary>
    /// An error goes to the open sheet when there is one, otherwise it appears as a danger notice.
    /// </summary>
    public void Report(string text)
    {
        if (Sheet is not null)
        {
            Set(ref sheetError, text);
            return;
        }
        Show(text, MeetingTone.Danger);
    }

    public void ClearSheetError() => Set(ref sheetError, null);

    public bool IsBusy(string key) => busy.Contains(key);

    /// <summary>
    /// Raises Changed only when the key was actually added or removed.
    /// </summary>
    private void SetBusy(string key, bool isBusy)
    {
        if (isBusy ? busy.Add(key) : busy.Remove(key))
        {
            Touch();
        }
    }

    /// <summary>
    /// Returns true only when the work finished and the model is still alive. A key already busy
    /// returns false without running anything. Cancellation returns false quietly, and other
    /// exceptions are reported through Report, with TranscriberText.Failure wrapping the message
    /// when explainsFailure is set. The busy key is always released in finally.
    /// </summary>
    internal async Task<bool> PerformAsync(
        string key,
        string failure,
        Func<Task> work,
        string? success = null,
        bool explainsFailure = false)
    {
        if (busy.Contains(key) || isDisposed)
        {
            return false;
        }
        SetBusy(key, true);
        Set(ref sheetError, null);
        try
        {
            await work();
            if (isDisposed)
            {
                return false;
            }
            if (success is not null)
            {
                Show(success, MeetingTone.Success);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception)
        {
            Report(explainsFailure ? TranscriberText.Failure(exception, failure) : failure);
            return false;
        }
        finally
        {
            SetBusy(key, false);
        }
    }

    /// <summary>
    /// Replaces a meeting already in the list with its card form and never adds new ones. The full
    /// meeting still goes to the open detail, which decides whether it applies.
    /// </summary>
    internal void Apply(Meeting meeting)
    {
        if (meetings.Any(item => item.Id == meeting.Id))
        {
            Set(ref meetings, ValueArray.ToValueArray(meetings.Select(item => item.Id == meeting.Id ? meeting.AsCard() : item)));
        }
        detail?.Accept(meeting);
    }

    /// <summary>
    /// A blank title or the unchanged title sends no request. On success the sheet closes and the
    /// list is refreshed.
    /// </summary>
    public async Task RenameAsync(Meeting meeting, string title)
    {
        var trimmed = title.Trim();
        if (trimmed.Length == 0 || trimmed == meeting.Title)
        {
            return;
        }
        if (!await PerformAsync("rename", "Не удалось переименовать встречу",
            async () =>
            {
                var renamed = await Services.Meetings.RenameAsync(meeting.Id, trimmed, Lifetime);
                Apply(renamed);
            }))
        {
            return;
        }
        Sheet = null;
        await RefreshMeetingsAsync();
    }

    public async Task EditScheduleAsync(Meeting meeting, EditScheduleForm form)
    {
        // Uses its own busy block instead of PerformAsync so a 409 gets its own message.
        if (!form.CanSave(Now) || busy.Contains("editSchedule") || isDisposed)
        {
            return;
        }
        SetBusy("editSchedule", true);
        Set(ref sheetError, null);
        try
        {
            var saved = await Services.Meetings.EditScheduleAsync(
                meeting.Id,
                form.TrimmedTitle,
                form.TrimmedLink,
                form.EffectiveSchedule,
                Lifetime
            );
            if (isDisposed)
            {
                return;
            }
            // The response must echo the id, title, link and time. The time may be less than a
            // second apart, so 10:00:00.4 against 10:00:00 passes while 10:00:01 does not. Any
            // mismatch is treated as malformed and reported with the generic message.
            if (
                saved.Id != meeting.Id
                || saved.Title != form.TrimmedTitle
                || saved.TelemostUrl != form.TrimmedLink
                || Math.Abs((saved.ScheduledFor - form.EffectiveSchedule).TotalSeconds) >= 1
            )
            {
                throw ApiException.Malformed();
            }
            Apply(saved);
            Sheet = null;
            Show("Встреча обновлена", MeetingTone.Success);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception) when (
            exception is ApiException { Server.Status: 409 }
        )
        {
            Report("Встречу уже нельзя перенести на это время. Проверьте её статус или выберите другое время.");
        }
        catch (Exception)
        {
            Report("Не удалось сохранить встречу. Проверьте дату, время и ссылку и попробуйте ещё раз.");
        }
        finally
        {
            SetBusy("editSchedule", false);
        }
        // The list refreshes after both success and reported errors. The early returns on disposal
        // or cancellation skip this refresh.
        await RefreshMeetingsAsync();
    }

    public async Task DeleteAsync(Meeting meeting)
    {
        if (!await PerformAsync("delete", "Не удалось удалить встречу",
            () => Services.Meetings.DeleteAsync(meeting.Id, Lifetime),
            success: "Встреча удалена", explainsFailure: true))
        {
            return;
        }
        // Removes the meeting locally so it disappears before the refresh completes. If its detail
        // is open, the view goes back to the list.
        Set(ref meetings, ValueArray.ToValueArray(meetings.Where(item => item.Id != meeting.Id)));
        Sheet = null;
        if (detail?.MeetingId == meeting.Id)
        {
            ShowList();
        }
        await RefreshMeetingsAsync();
    }

    /// <summary>
    /// Cancels the meetings one at a time and returns the ids that failed. When busy, given no ids
    /// or disposed, it returns the input unchanged. Cancellation during the loop returns every id,
    /// including ones already cancelled. Given [a, b, c] where b fails, it returns [b], reports an
    /// error and keeps the sheet open.
    /// </summary>
    public async Task<IReadOnlyList<string>> CancelScheduledAsync(IReadOnlyList<string> ids)
    {
        if (busy.Contains("cancelScheduled") || ids.Count == 0 || isDisposed)
        {
            return ids;
        }
        SetBusy("cancelScheduled", true);
        var failed = new List<string>();
        try
        {
            foreach (var id in ids)
            {
                try
                {
                    Apply(await Services.Meetings.CancelAsync(id, Lifetime));
                }
                catch (OperationCanceledException)
                {
                    return ids;
                }
                catch (Exception)
                {
                    failed.Add(id);
                }
            }
        }
        finally
        {
            SetBusy("cancelScheduled", false);
        }
        if (isDisposed)
        {
            return failed;
        }
        if (failed.Count == 0)
        {
            Sheet = null;
            Show("Записи отменены", MeetingTone.Success);
        }
        else
        {
            Report("Не удалось отменить часть записей. Повторите попытку.");
        }
        await RefreshMeetingsAsync();
        return failed;
    }

    public async Task CancelSeriesAsync(MeetingSeries item)
    {
        // The busy key carries the series id, so different series can be cancelled at the same
        // time.
        if (!await PerformAsync("series-" + item.Id, "Не удалось отменить повторы",
            () => Services.Meetings.CancelSeriesAsync(item.Id, Lifetime),
            success: "Будущие повторы отменены"))
        {
            return;
        }
        Set(ref series, ValueArray.ToValueArray(series.Where(known => known.Id != item.Id)));
        await RefreshSeriesAsync();
        await RefreshMeetingsAsync();
        // Any open detail is refreshed, since the series change may affect it whatever the current
        // route.
        if (detail is { } opened)
        {
            await opened.RefreshMeetingAsync(reportingFailure: false);
        }
    }

    public async Task DecideAsync(MeetingAccessRequest request, bool approve)
    {
        // The busy key carries the request id. On success the request leaves the incoming list at
        // once, before the refreshes.
        if (!await PerformAsync("access-" + request.Id, "Не удалось обработать запрос. Попробуйте ещё раз.",
            async () =>
            {
                var updated = await Services.Meetings.DecideAccessAsync(request.MeetingId, request.UserId, approve, Lifetime);
                Apply(updated);
            },
            success: approve ? "Доступ разрешён" : "Запрос отклонён"))
        {
            return;
        }
        Set(ref incomingRequests, ValueArray.ToValueArray(incomingRequests.Where(item => item.Id != request.Id)));
        await RefreshIncomingRequestsAsync();
        await RefreshMeetingsAsync();
    }

    /// <summary>
    /// Forgetting the attempt makes the next submit get a new request id.
    /// </summary>
    public void ResetCreateForm()
    {
        createAttempt = null;
        CreateForm = new CreateMeetingForm(ActorId, Now, Environment.Calendar);
    }

    public void CloseCreate()
    {
        // While a create is in flight the form is kept, because SubmitCreateAsync resets it itself
        // on success. The sheet closes either way.
        if (!isCreating)
        {
            ResetCreateForm();
        }
        Sheet = null;
    }

    public async Task SubmitCreateAsync()
    {
        if (isCreating || isDisposed)
        {
            return;
        }
        // The schedule is checked first, so its specific message wins over the general validity
        // message.
        var scheduleError = createForm.ScheduleError(Now);
        if (scheduleError is not null)
        {
            Set(ref sheetError, scheduleError);
            return;
        }
        if (!createForm.IsValid(HasOrganization, Now))
        {
            Set(ref sheetError, "Проверьте ссылку на Телемост и получателей");
            return;
        }
        // Picker and section flags are cleared before the comparison, so only toggling them keeps
        // the same request id. If a failed submit is retried unchanged, the previous id is sent
        // again, and any edited field gets a new id.
        var form = createForm with { IsPickingRecipients = false, ShowsAdditional = false };
        var attempt = createAttempt?.Form == form
            ? createAttempt.Value.RequestId
            : Environment.MakeRequestId();
        createAttempt = (form, attempt);
        var draft = form.Draft(attempt, Environment.Calendar.TimeZoneIdentifier);
        Set(ref isCreating, true);
        Set(ref sheetError, null);
        try
        {
            var result = await Services.Meetings.CreateAsync(draft, Lifetime);
            if (isDisposed)
            {
                return;
            }
            // The form resets before the sheet closes, so reopening shows a fresh form.
            ResetCreateForm();
            Sheet = null;
            await CreatedAsync(result);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            Set(ref sheetError, TranscriberText.Failure(exception,
                "Не удалось создать встречу. Проверьте ссылку и доступ к сервису записи."));
        }
        finally
        {
            Set(ref isCreating, false);
        }
    }

    /// <summary>
    /// Refreshes the lists first, so the new meeting or request is usually already present before
    /// the result is handled. An approved access request opens the meeting, a rejected one shows a
    /// danger notice, and a pending one names the organizer when known.
    /// </summary>
    private async Task CreatedAsync(MeetingCreateResult result)
    {
        await Task.WhenAll(RefreshMeetingsAsync(), RefreshSeriesAsync(), RefreshAccessRequestsAsync());
        if (isDisposed)
        {
            return;
        }

        Meeting? created = null;
        switch (result)
        {
            case MeetingCreateResult.AccessRequest { Receipt: var receipt }:
                switch (receipt.Status)
                {
                    case AccessRequestStatus.Approved:
                        Show("Доступ к записи разрешён", MeetingTone.Success);
                        OpenMeeting(receipt.MeetingId);
                        break;
                    case AccessRequestStatus.Rejected:
                        Show("Запрос на доступ отклонён", MeetingTone.Danger);
                        break;
                    default:
                        Show("Ожидаем подтверждения создателя записи"
                            + (receipt.OrganizerName is { } name ? ": " + name : ""), MeetingTone.Success);
                        break;
                }
                break;
            case MeetingCreateResult.Created { Meeting: { } meeting }:
                created = meeting;
                break;
        }
        if (created is { } mine)
        {
            if (!meetings.Any(item => item.Id == mine.Id))
            {
                // Prepended only when the refresh did not already bring it in, so the list never
                // holds it twice.
                Set(ref meetings, ValueArray.Create([mine, .. meetings]));
            }
            if (mine.JoinedExisting)
            {
                Show("Запись встречи уже организована. Вы добавлены к получателям записи и транскрипта.",
                    MeetingTone.Success);
            }
            else if (mine.JoinMode == MeetingJoinMode.Now)
            {
                Show("Бот подключается к «" + mine.Title + "»", MeetingTone.Success);
            }
            else
            {
                Show("Встреча «" + mine.Title + "» запланирована", MeetingTone.Success);
            }
            OpenMeeting(mine.Id);
            // OpenMeeting seeds the detail from the list card. The full created meeting is passed
            // afterwards.
            detail?.Accept(mine);
        }
    }

    /// <summary>
    /// Sets the fields directly and raises Changed only once at the end. Every phase is set to
    /// Loaded, the list phase unless one is given. Missing collections become empty, and the create
    /// form resets for the given user.
    /// </summary>
    internal void Seed(
        SessionUser? user,
        IEnumerable<Meeting>? meetings = null,
        LoadPhase? listPhase = null,
        IEnumerable<MeetingSeries>? series = null,
        IEnumerable<MeetingAccessRequest>? accessRequests = null,
        IEnumerable<MeetingAccessRequest>? incomingRequests = null,
        IEnumerable<DirectoryUser>? directory = null,
        IEnumerable<RagCollectionOption>? ragCollections = null,
        IEnumerable<Meeting>? staffMeetings = null)
    {
        this.user = user;
        this.meetings = ValueArray.ToValueArray(meetings ?? []);
        this.listPhase = listPhase ?? LoadPhase.Loaded;
        this.series = ValueArray.ToValueArray(series ?? []);
        seriesPhase = LoadPhase.Loaded;
        this.accessRequests = ValueArray.ToValueArray(accessRequests ?? []);
        accessRequestsPhase = LoadPhase.Loaded;
        this.incomingRequests = ValueArray.ToValueArray(incomingRequests ?? []);
        this.directory = ValueArray.ToValueArray(directory ?? []);
        directoryPhase = LoadPhase.Loaded;
        this.ragCollections = ValueArray.ToValueArray(ragCollections ?? []);
        ragCollectionsPhase = LoadPhase.Loaded;
        this.staffMeetings = ValueArray.ToValueArray(staffMeetings ?? []);
        staffPhase = LoadPhase.Loaded;
        ResetCreateForm();
        Touch();
    }

    internal void SeedSheetError(string? error) => Set(ref sheetError, error);

    /// <summary>
    /// Replaces the filter set instead of adding to it.
    /// </summary>
    internal void SeedFilters(IEnumerable<MeetingFilter> filters)
    {
        statusFilters.Clear();
        statusFilters.UnionWith(filters);
        Touch();
    }
}
