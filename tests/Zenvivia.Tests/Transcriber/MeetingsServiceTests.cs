/*
 * Drives the transcriber's Core meeting and calendar services through a fresh signed-in session
 * against the stub server in each test. The server's transcriber state reads the time from a
 * delegate that the Clock helper replaces. Tests therefore move a meeting through its lifecycle by
 * passing time rather than waiting. The assertions cover lifecycle statuses, creates repeated with
 * the same request id, schedule edits, weekly series, access requests, summaries and stale-edit
 * refusal, speakers and readers, and calendar events.
 */
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;
using Zenvivia.Tests.Knowledge;

namespace Zenvivia.Tests.Transcriber;

/// <summary>The transcriber's Core services against the stand-in, whose clock the tests move.</summary>
public sealed class MeetingsServiceTests
{
    /// <summary>
    /// The join link given to meetings the tests create; lookups by TelemostUrl compare against it.
    /// </summary>
    private const string Link = "https://telemost.yandex.ru/j/12345678901";

    /// <summary>
    /// xUnit's per-test token, so calls still pending are cancelled when a test run is aborted.
    /// </summary>
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    /// <summary>
    /// Fixed at UTC+3 so that week starts and the series timezone come out the same on every
    /// machine.
    /// </summary>
    private static readonly MeetingCalendar Moscow = MeetingCalendar.Fixed("Europe/Moscow", TimeSpan.FromHours(3));

    /// <summary>
    /// Freezes the server's transcriber clock as soon as it is built and shifts it only on Pass.
    /// Tests read Now to place schedule times relative to the server's time rather than the
    /// machine's.
    /// </summary>
    private sealed class Clock(ApiSession session)
    {
        public DateTimeOffset Now { get; private set; } = Start(session);

        private static DateTimeOffset Start(ApiSession session)
        {
            // The time is read once, and the installed delegate keeps returning that same value,
            // so server time stands still until Pass is called.
            var now = DateTimeOffset.UtcNow;
            session.Stub.State.TranscriberClock = () => now;
            return now;
        }

        public void Pass(TimeSpan time)
        {
            // Now is advanced, and the new value is copied to a local that the delegate captures.
            // Each Pass installs a clock fixed at the time as of that call.
            var now = Now += time;
            session.Stub.State.TranscriberClock = () => now;
        }
    }

    /// <summary>
    /// Every call gets a new GUID request id, so two drafts create two meetings unless a test
    /// reuses the same draft object.
    /// </summary>
    private static MeetingDraft Draft(string url = Link) => new(Guid.NewGuid().ToString(), url) { Title = "Планёрка" };

    /// <summary>
    /// Fails the test if the create gave any other outcome, such as an access request, and
    /// otherwise unwraps the created meeting.
    /// </summary>
    private static Meeting Created(MeetingCreateResult result) => Assert.IsType<MeetingCreateResult.Created>(result).Meeting;

    [Fact]
    public async Task TheBotRecordsAMeetingUntilItsTranscriptAndRecordingArePublished()
    {
        await using var session = await ApiSession.StartAsync();
        var clock = new Clock(session);
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        var meeting = Created(await meetings.CreateAsync(Draft(), Token));
        // Without a schedule, the bot starts joining at once.
        Assert.Equal(MeetingStatus.Joining, meeting.Status);
        clock.Pass(TimeSpan.FromSeconds(5));
        // Five seconds of server time are enough for the bot to move to recording.
        Assert.Equal(MeetingStatus.RecordingStarted, (await meetings.MeetingAsync(meeting.Id, Token)).Status);
        Assert.Equal(MeetingStatus.WaitingForRecordingFile, (await meetings.StopAsync(meeting.Id, Token)).Status);
        // Ten more seconds carry the meeting through transcription to Published. That is why
        // Transcribing is looked for in the history rather than in the current status.
        clock.Pass(TimeSpan.FromSeconds(10));

        meeting = await meetings.MeetingAsync(meeting.Id, Token);
        Assert.Equal(MeetingStatus.Published, meeting.Status);
        Assert.Contains(MeetingStatus.Transcribing, meeting.StatusHistory.Select(step => step.Status));
        // The transcript is parsed with the directory, so speaker labels resolve to people's
        // names.
        var document = TranscriptParser.Document(meeting, await meetings.DirectoryAsync(Token));
        Assert.Equal(4, document.Segments.Count);
        Assert.Contains("Анна Смирнова", document.Speakers.Select(speaker => speaker.Name));
        // A WAV file starts with "RIFF", a PDF with "%PDF", and a DOCX, being a ZIP archive, with
        // "PK". Checking these first bytes confirms each format.
        Assert.Equal("RIFF"u8.ToArray(), (await meetings.RecordingAsync(meeting.Id, Token))[..4]);
        Assert.Equal("%PDF"u8.ToArray(), (await meetings.ExportAsync(meeting.Id, MeetingExportFormat.Pdf, MeetingExportKind.Transcript, Token))[..4]);
        Assert.Equal("PK"u8.ToArray(), (await meetings.ExportAsync(meeting.Id, MeetingExportFormat.Docx, MeetingExportKind.Transcript, Token))[..2]);
    }

    [Fact]
    public async Task RepeatingACreateWithTheSameRequestIdGivesTheSameMeeting()
    {
        await using var session = await ApiSession.StartAsync();
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        var draft = Draft();
        // The same draft carries the same request id, so the second create gives back the first
        // meeting instead of a new one.
        Assert.Equal(Created(await meetings.CreateAsync(draft, Token)).Id, Created(await meetings.CreateAsync(draft, Token)).Id);
        // The list holds exactly one meeting with this link, which shows the repeat created
        // nothing.
        Assert.Single(await meetings.ListAsync(MeetingScope.Mine, Token), m => m.TelemostUrl == Link);
    }

    [Fact]
    public async Task AScheduledMeetingIsRenamedMovedCancelledAndDeleted()
    {
        await using var session = await ApiSession.StartAsync();
        var clock = new Clock(session);
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        // Scheduled mode with a time two hours after server now gives Scheduled status instead of
        // Joining.
        var meeting = Created(await meetings.CreateAsync(Draft() with { JoinMode = MeetingJoinMode.Scheduled, ScheduledFor = clock.Now.AddHours(2) }, Token));
        Assert.Equal(MeetingStatus.Scheduled, meeting.Status);
        Assert.Equal("Ретро", (await meetings.RenameAsync(meeting.Id, "Ретро", Token)).Title);
        var later = clock.Now.AddDays(1);
        // The times are compared as Unix seconds, so any sub-second part of the clock value cannot
        // fail the check.
        Assert.Equal(later.ToUnixTimeSeconds(), (await meetings.EditScheduleAsync(meeting.Id, "Ретро", Link, later, Token)).ScheduledFor.ToUnixTimeSeconds());
        Assert.Equal(MeetingStatus.Cancelled, (await meetings.CancelAsync(meeting.Id, Token)).Status);
        await meetings.DeleteAsync(meeting.Id, Token);
        // After the delete, the meeting no longer appears in the user's list at all, even though
        // it was cancelled first.
        Assert.DoesNotContain(await meetings.ListAsync(MeetingScope.Mine, Token), m => m.Id == meeting.Id);
    }

    [Fact]
    public async Task AStartedMeetingCannotBeMoved()
    {
        await using var session = await ApiSession.StartAsync();
        var clock = new Clock(session);
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        var meeting = Created(await meetings.CreateAsync(Draft(), Token));
        // The meeting was created without a schedule and is already joining, so moving it is
        // refused.
        var refused = await Assert.ThrowsAsync<ApiException>(() => meetings.EditScheduleAsync(meeting.Id, "Планёрка", Link, clock.Now.AddDays(1), Token));
        // The refusal carries HTTP 409 Conflict from the server.
        Assert.Equal(409, refused.Server!.Status);
    }

    [Fact]
    public async Task AWeeklySeriesIsListedAndItsFutureRepeatsAreCancelled()
    {
        await using var session = await ApiSession.StartAsync();
        var clock = new Clock(session);
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        // The form starts from the user, the server's now and the calendar. Weekly repetition in
        // Scheduled mode makes the created meeting the first of a series.
        var form = new CreateMeetingForm("user-1", clock.Now, Moscow) { Url = Link, JoinMode = MeetingJoinMode.Scheduled, Repetition = MeetingRepetition.Weekly };
        // The draft is given a fresh request id and the calendar's zone identifier, which the
        // series keeps as its timezone.
        var meeting = Created(await meetings.CreateAsync(form.Draft(Guid.NewGuid().ToString(), Moscow.TimeZoneIdentifier), Token));
        var series = Assert.Single(await meetings.SeriesAsync(Token));
        // The only series carries the meeting's SeriesId, weekly frequency and the Moscow zone.
        Assert.Equal((meeting.SeriesId, (SeriesFrequency?)SeriesFrequency.Weekly, "Europe/Moscow"), (series.Id, series.Frequency, series.Timezone));

        // Once a repeat has begun, the next one is scheduled a week later.
        clock.Pass(form.ScheduledAt - clock.Now + TimeSpan.FromMinutes(1));
        var next = Assert.Single(await meetings.SeriesAsync(Token)).NextAt;
        // NextAt must be set once a repeat has begun, and it is compared in whole seconds.
        Assert.Equal(form.ScheduledAt.AddDays(7).ToUnixTimeSeconds(), next!.Value.ToUnixTimeSeconds());

        await meetings.CancelSeriesOfMeetingAsync(meeting.Id, Token);
        Assert.Empty(await meetings.SeriesAsync(Token));
        // Every meeting of the series scheduled after server now must be Cancelled once the series
        // is cancelled.
        Assert.All((await meetings.ListAsync(MeetingScope.Mine, Token)).Where(m => m.SeriesId == series.Id && m.ScheduledFor > clock.Now),
            m => Assert.Equal(MeetingStatus.Cancelled, m.Status));
    }

    [Fact]
    public async Task AnotherUsersRecordingNeedsAccessAndIncomingRequestsAreDecided()
    {
        await using var session = await ApiSession.StartAsync();
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        // The seeded data holds exactly one meeting shared with this user.
        var shared = Assert.Single(await meetings.ListAsync(MeetingScope.Shared, Token));
        // Creating with another user's meeting link does not make a meeting. It gives an access
        // request whose receipt names the existing meeting.
        var receipt = Assert.IsType<MeetingCreateResult.AccessRequest>(await meetings.CreateAsync(Draft(shared.TelemostUrl), Token)).Receipt;
        Assert.Equal(shared.Id, receipt.MeetingId);
        // The new request appears among the user's own outgoing requests.
        Assert.Contains(await meetings.AccessRequestsAsync(Token), request => request.MeetingId == shared.Id);

        // The seeded data also holds one incoming request, still Pending.
        var incoming = Assert.Single(await meetings.IncomingAccessRequestsAsync(Token));
        Assert.Equal(AccessRequestStatus.Pending, incoming.Status);
        // Approving adds the requester to the meeting's recipients.
        var decided = await meetings.DecideAccessAsync(incoming.MeetingId, incoming.UserId, true, Token);
        Assert.Contains(decided.Recipients, recipient => recipient.UserId == incoming.UserId);
        // The decided request stays in the incoming list, now marked Approved.
        Assert.Equal(AccessRequestStatus.Approved, Assert.Single(await meetings.IncomingAccessRequestsAsync(Token)).Status);
    }

    [Fact]
    public async Task ASummaryIsBuiltFromTheTranscriptAndAStaleEditIsRefused()
    {
        await using var session = await ApiSession.StartAsync();
        var clock = new Clock(session);
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        // "meeting-weekly" is a published meeting in the server's seeded data.
        var published = (await meetings.ListAsync(MeetingScope.Mine, Token)).Single(m => m.Id == "meeting-weekly");
        Assert.Equal(SummaryStatus.NotRequested, (await meetings.SummaryAsync(published.Id, Token)).Status);
        var model = (await meetings.SummaryModelsAsync(published.Id, Token))[0];
        // Generation with the first offered model answers Pending at once; the summary is built
        // later, as server time passes.
        Assert.Equal(SummaryStatus.Pending, await meetings.GenerateSummaryAsync(published.Id, false, new SummaryModelChoice.Model(model.Id), Token));
        // Two seconds of server time finish the generation.
        clock.Pass(TimeSpan.FromSeconds(2));
        var summary = await meetings.SummaryAsync(published.Id, Token);
        Assert.Equal((SummaryStatus.Ready, model.Id), (summary.Status, summary.ModelId));
        // The text mentions a transcript speaker, which shows it was built from the transcript.
        Assert.Contains("Иван Петров", summary.Text);

        // UpdatedAt acts as the version: the edit succeeds because it names the version that was
        // read.
        var edited = await meetings.EditSummaryAsync(published.Id, "Итоги: релиз готов", summary.UpdatedAt, Token);
        Assert.Equal("Итоги: релиз готов", edited.Text);
        // Repeating the edit with the same, now outdated, UpdatedAt is refused with 409.
        var stale = await Assert.ThrowsAsync<ApiException>(() => meetings.EditSummaryAsync(published.Id, "Другое", summary.UpdatedAt, Token));
        Assert.Equal(409, stale.Server!.Status);
    }

    [Fact]
    public async Task SpeakersParticipantsReadersAndTheRagFolderAreSet()
    {
        await using var session = await ApiSession.StartAsync();
        var meetings = TranscriberServices.Over(session.Api).Meetings;
        var published = (await meetings.ListAsync(MeetingScope.Mine, Token)).Single(m => m.Id == "meeting-weekly");
        var named = await meetings.NameSpeakerAsync(published.Id, "SPEAKER_02", new SpeakerNameSelection.DisplayName("Мария Иванова"), Token);
        // The diarization label maps to the chosen display name in SpeakerMap.
        Assert.Equal("Мария Иванова", named.SpeakerMap["SPEAKER_02"]);
        // A participant that came from Telemost is used for the role and matching steps.
        var telemost = named.Participants.First(p => p.Source == ParticipantSource.Telemost);
        Assert.Equal("Ведущая", (await meetings.SetParticipantRoleAsync(published.Id, telemost.Id, "Ведущая", Token)).Participants.First(p => p.Id == telemost.Id).Role);
        var matched = await meetings.MatchParticipantAsync(published.Id, telemost.Id, "user-2", Token);
        // Matching to "user-2" by id records an Exact match.
        Assert.Equal(ParticipantMatch.Exact, matched.Participants.First(p => p.Id == telemost.Id).Match);

        var reader = (await meetings.ReaderDirectoryAsync(published.Id, Token))[0];
        // The first reader candidate is granted and then revoked, and the recipients list is
        // checked after each step.
        Assert.Contains((await meetings.GrantReaderAsync(published.Id, reader.Id, Token)).Recipients, r => r.UserId == reader.Id);
        Assert.DoesNotContain((await meetings.RevokeReaderAsync(published.Id, reader.Id, Token)).Recipients, r => r.UserId == reader.Id);
        // Checks that the first recipient is Published after the retry. DefaultIfEmpty lets a
        // meeting with no recipients pass.
        Assert.Equal(PublishState.Published, (await meetings.RetryPublishAsync(published.Id, Token)).Recipients.Select(r => r.PublishState).DefaultIfEmpty(PublishState.Published).First());

        var folder = (await meetings.RagCollectionsAsync(Token))[0];
        // Setting the first RAG collection as the target is echoed back in RagCollectionId.
        Assert.Equal(folder.Id, (await meetings.SetRagTargetAsync(published.Id, folder.Id, Token)).RagCollectionId);
    }

    [Fact]
    public async Task CalendarEventsOfTheWeekAreRecordedLinkedAndCreated()
    {
        await using var session = await ApiSession.StartAsync();
        var clock = new Clock(session);
        var calendar = TranscriberServices.Over(session.Api).Calendar;
        // Exactly one connection must be usable.
        var connection = Assert.Single(await calendar.ConnectionsAsync(Token), c => c.IsUsable);
        var work = (await calendar.CalendarsAsync(connection.Id, Token))[0];
        var week = CalendarRules.StartOfWeek(clock.Now, Moscow);
        // Events are fetched from a week before the current Monday to two weeks after it, so past,
        // current and next-week events are all available.
        var events = await calendar.EventsAsync(connection.Id, work.Id, week.AddDays(-7), week.AddDays(14), Token);

        // The event picked has a link and is still open at server now.
        var withLink = events.First(e => e.TelemostUrl is not null && CalendarRules.IsAvailable(e, clock.Now));
        var recorded = Created(await calendar.RecordAsync(connection.Id, work.Id, withLink.Id, Token));
        // Recording it creates a Scheduled meeting with the event's link.
        Assert.Equal((withLink.TelemostUrl, MeetingStatus.Scheduled), (recorded.TelemostUrl, recorded.Status));

        var ended = events.First(e => e.End <= clock.Now);
        var refusal = await Assert.ThrowsAsync<ApiException>(() => calendar.RecordAsync(connection.Id, work.Id, ended.Id, Token));
        // An event that has already ended is refused with the code "event_ended".
        Assert.Equal("event_ended", refusal.Server!.Code);

        var withoutLink = events.First(e => e.TelemostUrl is null);
        // Adding a link returns the updated event carrying that URL.
        Assert.Equal(Link, (await calendar.AddLinkAsync(connection.Id, work.Id, withoutLink.Id, Link, Token)).TelemostUrl);
        var start = clock.Now.AddDays(1);
        // A one-hour event starting a day after server now, whose link comes from the connection's
        // own integration.
        var draft = new CalendarEventDraft(Guid.NewGuid().ToString(), work.Id, "Демо", start, start.AddHours(1), new CalendarEventLink.Integration(connection.Id));
        var created = await calendar.CreateEventAsync(connection.Id, draft, Token);
        // The integration gave the new event a link that the Telemost URL rule accepts.
        Assert.True(MeetingRules.IsTelemostUrl(created.TelemostUrl));
        // The created event is then listed within the current and next week.
        Assert.Contains(await calendar.EventsAsync(connection.Id, work.Id, week, week.AddDays(14), Token), e => e.Id == created.Id);
    }
}
