/*
 * Exercises the UI-side TranscriberModel and its detail and calendar children over
 * TranscriberServices bound to a stub-server session. Section builds the model with a test
 * environment: a fixed UTC+3 calendar, in-memory calendar preferences, a silent player, and a
 * SaveFile hook that records each file in Saved rather than writing anywhere. Each test activates
 * the model first, then drives it the way the views do. It then checks the model's meeting lists,
 * feed, sheets, notices and the files it saved. Some tests also pin the server's transcriber clock
 * through a captured local and move it by reassigning that local.
 */
using System.Text;
using Xunit;
using Zenvivia.Core.Transcriber;
using Zenvivia.Tests.Knowledge;
using Zenvivia.UI.Transcriber;
using Zenvivia.UI.Transcriber.Platform;

namespace Zenvivia.Tests.Transcriber;

/// <summary>The transcriber's models over TranscriberServices against the stand-in.</summary>
public sealed class TranscriberModelTests
{
    /// <summary>
    /// The join link given to the meetings these tests create.
    /// </summary>
    private const string Link = "https://telemost.yandex.ru/j/55544433322";

    /// <summary>
    /// Keeps the data and name of every save in call order, so tests can check the names, their
    /// order and the content.
    /// </summary>
    private sealed class Saved
    {
        public List<(byte[] Data, string Name)> Files { get; } = [];
    }

    /// <summary>
    /// Returns the model together with its Saved record so a test can inspect exported files.
    /// </summary>
    private static (TranscriberModel Model, Saved Saved) Section(ApiSession session)
    {
        var saved = new Saved();
        var environment = new TranscriberEnvironment
        {
            Calendar = MeetingCalendar.Fixed("Europe/Moscow", TimeSpan.FromHours(3)),
            Preferences = new MemoryCalendarPreferences(),
            MakePlayer = () => new SilentRecordingPlayer(),
            SaveFile = (data, name) =>
            {
                saved.Files.Add((data, name));
                // Reporting true tells the model that every save completed.
                return Task.FromResult(true);
            },
        };
        return (new TranscriberModel(TranscriberServices.Over(session.Api), environment), saved);
    }

    [Fact]
    public async Task TheFeedShowsHistorySharedMeetingsCountersAndFilters()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        // Activation loads the feed, the meetings, the series and the requests that the assertions
        // below read.
        await model.ActivateAsync();
        Assert.Contains(model.Feed.History.SelectMany(day => day.Meetings), m => m.Title == "Итоги недели");
        Assert.Contains(model.Feed.SharedWithMe.SelectMany(day => day.Meetings), m => m.Title == "Планирование релиза");
        // A null filter counts every meeting.
        Assert.Equal(model.Meetings.Count, model.Count(null));
        model.Toggle(MeetingFilter.Ready);
        Assert.All(model.FilteredMeetings, m => Assert.Equal(MeetingStatus.Published, m.Status));
        // The query is combined with the Ready filter, and lower-case "итоги" still finds "Итоги
        // недели".
        model.Query = "итоги";
        Assert.Equal("Итоги недели", Assert.Single(model.FilteredMeetings).Title);
        Assert.True(model.IsMaster);
        // Activation also marks the user as master in the stub data and loads the staff list.
        Assert.True(model.StaffPhase.IsLoaded);
    }

    [Fact]
    public async Task AScheduledWeeklyMeetingIsCreatedRenamedListedInItsSeriesAndCancelled()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        await model.ActivateAsync();
        model.OpenCreate();
        model.CreateForm = model.CreateForm with { Url = Link, Title = "Планёрка", JoinMode = MeetingJoinMode.Scheduled, Repetition = MeetingRepetition.Weekly };
        await model.SubmitCreateAsync();
        // A successful submit closes the create sheet.
        Assert.Null(model.Sheet);
        var created = model.Meetings.Single(m => m.Title == "Планёрка");
        // The weekly meeting is scheduled ahead, so it shows among the upcoming days.
        Assert.Contains(model.Feed.UpcomingDays.SelectMany(day => day.Meetings), m => m.Id == created.Id);

        await model.RenameAsync(created, "Планёрка команды");
        Assert.Equal("Планёрка команды", model.Meetings.Single(m => m.Id == created.Id).Title);
        var series = Assert.Single(model.Series);
        // Cancelling the series removes it from the model and marks its meeting Cancelled.
        await model.CancelSeriesAsync(series);
        Assert.Empty(model.Series);
        Assert.Equal(MeetingStatus.Cancelled, model.Meetings.Single(m => m.Id == created.Id).Status);
        await model.DeleteAsync(model.Meetings.Single(m => m.Id == created.Id));
        Assert.DoesNotContain(model.Meetings, m => m.Id == created.Id);
    }

    [Fact]
    public async Task LivePollingFollowsARecordingMeetingEveryThirdTick()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        var clock = DateTimeOffset.UtcNow;
        // The delegate captures the local variable itself, so reassigning clock below moves server
        // time.
        session.Stub.State.TranscriberClock = () => clock;
        await model.ActivateAsync();
        model.CreateForm = model.CreateForm with { Url = Link, Title = "Созвон" };
        // No JoinMode is set, so the meeting starts joining at once.
        await model.SubmitCreateAsync();
        MeetingStatus Status() => model.Meetings.Single(m => m.Title == "Созвон").Status;
        Assert.Equal(MeetingStatus.Joining, Status());
        Assert.Equal("Бот подключается к «Созвон»", model.Notice!.Text);

        clock = clock.AddSeconds(10);
        // Ten seconds have passed on the server, but tick 1 does not refresh the meeting, so its
        // cached status is still Joining.
        await model.PollAsync(1);
        Assert.Equal(MeetingStatus.Joining, Status());
        // Tick 3 fetches the live meeting and picks up the new status.
        await model.PollAsync(3);
        Assert.Equal(MeetingStatus.RecordingStarted, Status());
    }

    [Fact]
    public async Task AnIncomingAccessRequestIsApproved()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        await model.ActivateAsync();
        // The seeded data holds exactly one pending incoming request.
        var request = Assert.Single(model.IncomingRequests, r => r.Status == AccessRequestStatus.Pending);
        await model.DecideAsync(request, approve: true);
        Assert.DoesNotContain(model.IncomingRequests, r => r.Status == AccessRequestStatus.Pending);
        // The model's own copy of the meeting now lists the requester as a recipient, without a
        // separate reload.
        Assert.Contains(model.Meetings.Single(m => m.Id == request.MeetingId).Recipients, r => r.UserId == request.UserId);
    }

    [Fact]
    public async Task AMeetingOpensWithItsTranscriptSearchSeekAndExports()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, saved) = Section(session);
        await model.ActivateAsync();
        var published = model.Meetings.First(m => m.Status == MeetingStatus.Published && m.Title == "Итоги недели");
        model.OpenMeeting(published.Id);
        // OpenMeeting creates the detail model, and it loads nothing until it is activated.
        var detail = model.Detail!;
        await detail.ActivateAsync();
        Assert.Equal(4, detail.VisibleSegments.Count);
        detail.TranscriptQuery = "документацию";
        // The transcript query narrows VisibleSegments to the one segment that mentions the word.
        var segment = Assert.Single(detail.VisibleSegments, s => s.Text.Contains("Мария"));

        detail.Select(segment);
        // Selecting a segment asks for a seek one second before the segment's start.
        Assert.Equal(segment.StartSeconds - 1, detail.SeekRequest!.Seconds);
        // The seek starts the download; the recording becomes a local file the player opens.
        for (var wait = 0; wait < 100 && detail.Recording is not RecordingState.Ready; wait++) await Task.Delay(50, TestContext.Current.CancellationToken);
        // The loop above waits at most 100 × 50 ms, or 5 seconds, so the test fails here if the
        // download has not finished by then.
        Assert.IsType<RecordingState.Ready>(detail.Recording);

        await detail.ExportAsync(MeetingExportFormat.Txt, MeetingExportKind.Transcript);
        await detail.ExportAsync(MeetingExportFormat.Pdf, MeetingExportKind.Transcript);
        await detail.DownloadRecordingAsync();
        // Each file is named after the meeting title with the format's extension, and the
        // recording is saved as .wav. The names appear in the order of the calls.
        Assert.Equal(["Итоги недели.txt", "Итоги недели.pdf", "Итоги недели.wav"], saved.Files.Select(file => file.Name));
    }

    [Fact]
    public async Task ASummaryIsGeneratedWithTheChosenModelAndEditedOnItsVersion()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, saved) = Section(session);
        var clock = DateTimeOffset.UtcNow;
        session.Stub.State.TranscriberClock = () => clock;
        await model.ActivateAsync();
        model.OpenMeeting(model.Meetings.First(m => m.Title == "Итоги недели").Id);
        var detail = model.Detail!;
        await detail.ActivateAsync();
        await detail.RequestGenerationAsync();
        // Asking to generate only opens the model-choice sheet; nothing is sent yet.
        Assert.IsType<TranscriberSheet.SummaryGenerate>(model.Sheet);
        detail.SelectedSummaryModel = detail.SummaryModels[1].Id;
        await detail.ConfirmGenerationAsync();
        // Confirming with the second model starts generation, which stays pending until server
        // time moves.
        Assert.True(detail.IsSummaryGenerating);

        clock = clock.AddSeconds(2);
        await detail.RefreshSummaryAsync();
        // After two seconds of server time, the refreshed summary names the model that was chosen.
        Assert.Equal(detail.SummaryModels[1].Id, detail.Summary!.ModelId);
        Assert.Contains("Анна Смирнова", detail.Summary.Text);
        detail.StartEditingSummary();
        detail.SummaryDraft = detail.SummaryDraft! with { Text = "Релиз готов" };
        await detail.SaveSummaryAsync();
        // Saving the edited draft replaces the summary text shown in the detail.
        Assert.Equal("Релиз готов", detail.Summary!.Text);

        await detail.ExportAsync(MeetingExportFormat.Txt, MeetingExportKind.Summary);
        var (data, name) = Assert.Single(saved.Files);
        // A summary export adds "-саммари" to the title, and its UTF-8 text is the saved edit.
        Assert.Equal(("Итоги недели-саммари.txt", "Релиз готов"), (name, Encoding.UTF8.GetString(data)));
    }

    [Fact]
    public async Task AMeetingThatIsGoneShowsAsMissing()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        await model.ActivateAsync();
        model.OpenMeeting("no-such-meeting");
        await model.Detail!.ActivateAsync();
        // An unknown meeting id leaves the detail marked as missing after activation.
        Assert.True(model.Detail.IsMissing);
    }

    /// <summary>The stand-in's calendar service with every events request held until Release.</summary>
    private sealed class HeldEvents(IMeetingCalendarService inner) : IMeetingCalendarService
    {
        /// <summary>
        /// Every EventsAsync call waits on this task until the test calls SetResult.
        /// </summary>
        public TaskCompletionSource Release { get; } = new();
        /// <summary>
        /// Every member except EventsAsync passes straight through to the wrapped service.
        /// </summary>
        public Task<IReadOnlyList<CalendarConnection>> ConnectionsAsync(CancellationToken cancellation = default) => inner.ConnectionsAsync(cancellation);
        public Task<IReadOnlyList<CalendarOption>> CalendarsAsync(string integrationId, CancellationToken cancellation = default) => inner.CalendarsAsync(integrationId, cancellation);
        public async Task<IReadOnlyList<CalendarEvent>> EventsAsync(string integrationId, string calendarId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellation = default)
        {
            await Release.Task;
            return await inner.EventsAsync(integrationId, calendarId, from, to, cancellation);
        }
        public Task<MeetingCreateResult> RecordAsync(string integrationId, string calendarId, string eventId, CancellationToken cancellation = default) => inner.RecordAsync(integrationId, calendarId, eventId, cancellation);
        public Task<CalendarEvent> AddLinkAsync(string integrationId, string calendarId, string eventId, string telemostUrl, CancellationToken cancellation = default) => inner.AddLinkAsync(integrationId, calendarId, eventId, telemostUrl, cancellation);
        public Task<CalendarEvent> CreateLinkAsync(string integrationId, string calendarId, string eventId, string telemostIntegrationId, CancellationToken cancellation = default) => inner.CreateLinkAsync(integrationId, calendarId, eventId, telemostIntegrationId, cancellation);
        public Task<CalendarEvent> CreateEventAsync(string integrationId, CalendarEventDraft draft, CancellationToken cancellation = default) => inner.CreateEventAsync(integrationId, draft, cancellation);
    }

    [Fact]
    public async Task EventsArrivingAfterTheIntegrationChangedAreDropped()
    {
        await using var session = await ApiSession.StartAsync();
        var (section, _) = Section(session);
        var held = new HeldEvents(section.Services.Calendar);
        // The services record is copied with only Calendar replaced, and the environment is
        // reused, so everything else stays as Section built it.
        var model = new TranscriberModel(section.Services with { Calendar = held }, section.Environment);
        await model.ActivateAsync();
        model.OpenCalendar();
        var calendar = model.Calendar!;
        await calendar.ActivateAsync();
        await calendar.SelectIntegrationAsync("int-yandex");
        // Loading the work calendar's events starts here but is held at Release.
        var loading = calendar.SelectCalendarAsync("cal-work");
        // Switching the integration before the held events arrive makes that earlier load
        // outdated.
        await calendar.SelectIntegrationAsync("int-google");
        held.Release.SetResult();
        await loading;
        Assert.True(calendar.EventsPhase.IsIdle);
        // Once released, the late events are dropped: the phase is idle and no events are shown.
        Assert.Empty(calendar.Events);
    }

    [Fact]
    public async Task CalendarEventsOfTheWeekAreRecordedAndTheChoiceIsRemembered()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        await model.ActivateAsync();
        model.OpenCalendar();
        var calendar = model.Calendar!;
        await calendar.ActivateAsync();
        await calendar.SelectIntegrationAsync("int-yandex");
        await calendar.SelectCalendarAsync("cal-work");
        // An event is open if it has a link and is still available at the model's now.
        bool Open(CalendarEvent e) => e.TelemostUrl is not null && CalendarRules.IsAvailable(e, model.Now);
        // The event two hours ahead may fall into next week late on a Sunday.
        if (!calendar.Events.Any(Open)) await calendar.MoveWeekAsync(1);
        var open = calendar.Events.First(Open);
        // Selecting the event and recording it creates a meeting from the event's link.
        calendar.SetSelected(open.Id, true);
        await calendar.RecordAsync();
        Assert.Contains(model.Meetings, m => m.TelemostUrl == open.TelemostUrl);
        // Recording also stores the chosen integration and calendar under the actor's id.
        Assert.Equal(new CalendarPreference("int-yandex", "cal-work"), model.Environment.Preferences.Load(model.ActorId!));

        // Opened again for the same user, the calendar comes back chosen.
        var again = new TranscriberModel(model.Services, model.Environment);
        // The second model shares the same Services and Environment, and so the same in-memory
        // preferences the first model wrote to.
        await again.ActivateAsync();
        again.OpenCalendar();
        await again.Calendar!.ActivateAsync();
        Assert.Equal(("int-yandex", "cal-work"), (again.Calendar.IntegrationId, again.Calendar.CalendarId));
    }
}
