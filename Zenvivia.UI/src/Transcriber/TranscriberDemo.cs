/*
 * Builds a fixed, in-memory set of demo data for the transcriber screens and serves it through
 * stub services, so the UI runs without a backend. Every date goes through one fixed-offset
 * calendar, so the static properties that use it must be initialised after it. Meetings,
 * transcript lines, recipients, events and access requests are built once from small factory
 * helpers. DemoMeetingsService and DemoCalendarService hand these shared instances back, looking
 * meetings up by id in Everything. Calls that would change state leave the data as it is and
 * return the stored meeting or a fixed result. Environment() completes the wiring with a clock
 * frozen at Now and host hooks that do nothing.
 */
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;
using Platform = Zenvivia.UI.Transcriber.Platform;

namespace Zenvivia.UI.Transcriber;

/// <summary>
/// A complete, demo conversation: Anna runs a weekly product sync. The recorder has
/// finished transcription — the transcript exists, matching is under way, speaker 2
/// is not yet identified.
/// </summary>
public static class TranscriberDemo
{
    /// <summary>
    /// Shared meeting link placed on every demo meeting, on the series, and on each calendar event
    /// created with a link.
    /// </summary>
    public const string Telemost = "https://telemost.yandex.ru/j/48151623420000";

    /// <summary>
    /// Fixed zone with a three-hour offset; Date and Now resolve through it, so it has to be
    /// declared before them, because static initialisers run in source order and would otherwise
    /// read null.
    /// </summary>
    public static MeetingCalendar Calendar { get; } = MeetingCalendar.Fixed("Europe/Moscow", TimeSpan.FromHours(3));

    /// The moment the demo happens at — Anna is mid-conversation.
    public static DateTimeOffset Now { get; } = Date(2026, 11, 24, 12, 30);

    /// <summary>
    /// Builds a wall-clock moment in Calendar's zone; hour and minute default to zero, so Date(y,
    /// m, d) means midnight there.
    /// </summary>
    public static DateTimeOffset Date(int year, int month, int day, int hour = 0, int minute = 0) =>
                Calendar.At(year, month, day, hour, minute);

    /// <summary>
    /// Session user returned by the Services user resolver; its id matches the first Directory
    /// entry and the owner id of the meetings it owns.
    /// </summary>
    public static SessionUser User { get; } = new("u-anna", "anna@company.ru", "Анна Смирнова")
    { Role = "user", Organization = new Organization("org-1", "Компания", "Компания") };

    /// <summary>
    /// Order matters: Recipient picks people by position, so index 0 is the session user and index
    /// 3 is the fourth entry; reordering changes who receives which meeting.
    /// </summary>
    public static IReadOnlyList<DirectoryUser> Directory { get; } =
    [
        new("u-anna", "Анна Смирнова", "anna@company.ru"),
        new("u-ivan", "Иван Петров", "ivan@company.ru"),
        new("u-maria", "Мария Иванова", "maria@company.ru"),
        new("u-oleg", "Олег Кузнецов", "oleg@company.ru"),
        new("u-dina", "Дина Ахметова", "dina@company.ru"),
    ];

    /// <summary>
    /// Collection choices returned by RagCollectionsAsync; SetRagTargetAsync does not record the
    /// choice.
    /// </summary>
    public static IReadOnlyList<RagCollectionOption> RagCollections { get; } =
    [
        new("c-1", "Встречи / Продукт"),
        new("c-2", "Встречи / Клиенты"),
    ];

    /// <summary>
    /// Copies id, name and email from the Directory entry at the given position; an index outside
    /// the five entries throws while the static data is being built.
    /// </summary>
    static MeetingRecipient Recipient(int person, PublishState state = PublishState.Published) =>
            new(Directory[person].Id, Directory[person].Name, Directory[person].Email) { PublishState = state };

    /// <summary>
    /// Role, match and matched user default to null, which gives a participant with no directory
    /// match, such as the bot in Recording.
    /// </summary>
    static MeetingParticipant Person(string id, string name, ParticipantSource source, string? role = null,
        ParticipantMatch? match = null, string? user = null) =>
            new(id, name) { Source = source, Role = role, Match = match, MatchedUserId = user };

    /// <summary>
    /// Each line is given a fixed ten-second span, so the line starting at 47 seconds ends at 57
    /// seconds.
    /// </summary>
    static TranscriptLine Line(int index, string speaker, string name, double start, string text) => new(index, text)
    {
        SpeakerId = speaker,
        DisplayName = name,
        StartSeconds = start,
        EndSeconds = start + 10
    };

    /// <summary>
    /// Must stay above Published, whose initialiser reads it; the two lines spoken by SPEAKER_02
    /// keep the raw speaker id as their display name because that speaker has no match.
    /// </summary>
    public static ValueArray<TranscriptLine> TranscriptLines { get; } = [.. new[]
    {
        Line(0, "SPEAKER_00", "Анна Смирнова", 4, "Коллеги, доброе утро. Сегодня три темы: релиз мобильного приложения, обратная связь от пилотных клиентов и план на следующий спринт."),
        Line(1, "SPEAKER_01", "Иван Петров", 19, "По релизу: сборка прошла проверку, осталось два замечания по экрану входа. Закроем до среды."),
        Line(2, "SPEAKER_00", "Анна Смирнова", 34, "Хорошо. Что с пилотом? Клиенты жаловались на скорость поиска по документам."),
        Line(3, "SPEAKER_02", "SPEAKER_02", 47, "Мы переиндексировали базу в выходные. Время ответа упало с четырёх секунд до одной, два клиента уже подтвердили."),
        Line(4, "SPEAKER_01", "Иван Петров", 68, "Предлагаю добавить в следующий спринт мониторинг очереди индексации, чтобы видеть такие задержки заранее."),
        Line(5, "SPEAKER_00", "Анна Смирнова", 83, "Согласна. Тогда в спринт идут: мониторинг, правки экрана входа и подготовка демо для «Вектора» к пятнице."),
        Line(6, "SPEAKER_02", "SPEAKER_02", 101, "Демо возьму на себя, сценарий пришлю завтра до обеда."),
        Line(7, "SPEAKER_00", "Анна Смирнова", 112, "Договорились. Спасибо всем, следующая планёрка в четверг."),
    }];

    /// <summary>
    /// The fullest meeting: published, with a recording, a pending join request, one recipient
    /// whose publishing failed, and participants listed twice, once per meeting-call source and
    /// once per diarised speaker. SPEAKER_02 has ParticipantMatch.None and maps to its own id in
    /// SpeakerMap, which is the unidentified speaker case.
    /// </summary>
    public static Meeting Published { get; } = new("m-published", "u-anna", "Планёрка продуктовой команды",
                Date(2026, 11, 24, 10, 0), MeetingStatus.Published)
    {
        OrganizationId = "org-1",
        TelemostUrl = Telemost,
        StartedAt = Date(2026, 11, 24, 10, 1),
        EndedAt = Date(2026, 11, 24, 10, 43),
        DurationLabel = "42 мин",
        RecorderJobId = "job-1",
        RecordingAvailable = true,
        CanManage = true,
        CanDelete = true,
        IsShared = true,
        JoinRequests = [new MeetingAccessRequest("m-published", "u-dina", "Дина Ахметова", "dina@company.ru")
        {
            OrganizationId = "org-1"
        }],
        Recipients =
        [
                    Recipient(0, PublishState.Published),
                    Recipient(1, PublishState.Published),
                    Recipient(2, PublishState.Error),
        ],
        Participants =
        [
                    Person("t-1", "Анна Смирнова", ParticipantSource.Telemost, "Продакт-менеджер", ParticipantMatch.Exact, "u-anna"),
                    Person("t-2", "Иван Петров", ParticipantSource.Telemost, "Разработчик", ParticipantMatch.Exact, "u-ivan"),
                    Person("t-3", "Мария Иванова", ParticipantSource.Telemost, null, ParticipantMatch.Exact, "u-maria"),
                    Person("SPEAKER_00", "Анна Смирнова", ParticipantSource.Speaker, null, ParticipantMatch.Exact, "u-anna"),
                    Person("SPEAKER_01", "Иван Петров", ParticipantSource.Speaker, null, ParticipantMatch.Exact, "u-ivan"),
                    Person("SPEAKER_02", "SPEAKER_02", ParticipantSource.Speaker, null, ParticipantMatch.None),
        ],
        SpeakerMap = ValueMap.Of(
                ("SPEAKER_00", "Анна Смирнова"),
                ("SPEAKER_01", "Иван Петров"),
                ("SPEAKER_02", "SPEAKER_02")),
        SpeakerIds = ["SPEAKER_00", "SPEAKER_01", "SPEAKER_02"],
        ParticipantNames = ["Мария Иванова"],
        TranscriptLines = TranscriptLines,
        Transcript = string.Join("\n", TranscriptLines.Select(line => line.DisplayName + ": " + line.Text)),
        TranscriptFileName = "Планёрка продуктовой команды 24.11.2026.docx",
        StatusHistory = [new MeetingStatusEvent(MeetingStatus.Published, Date(2026, 11, 24, 10, 50))],
        CreatedAt = Date(2026, 11, 24, 9, 55),
        UpdatedAt = Date(2026, 11, 24, 10, 50),
    };

    /// <summary>
    /// In-progress meeting with a start time and no end, one pending recipient and an unmatched bot
    /// participant.
    /// </summary>
    public static Meeting Recording { get; } = new("m-recording", "u-anna", "Синк с подрядчиком",
                Date(2026, 11, 24, 12, 0), MeetingStatus.RecordingStarted)
    {
        OrganizationId = "org-1",
        TelemostUrl = Telemost,
        StartedAt = Date(2026, 11, 24, 12, 1),
        RecorderJobId = "job-2",
        CanManage = true,
        CanDelete = false,
        Recipients = [Recipient(0, PublishState.Pending)],
        Participants = [Person("t-10", "Анна Смирнова", ParticipantSource.Telemost, null, ParticipantMatch.Exact, "u-anna"), Person("t-11", "Bot Talrizo", ParticipantSource.Telemost)],
        StatusHistory = [new MeetingStatusEvent(MeetingStatus.RecordingStarted, Date(2026, 11, 24, 12, 1))],
    };

    /// <summary>
    /// No organisation, participants or transcript; the only data besides the recording flag and
    /// duration label are two pending recipients, indexes 0 and 3.
    /// </summary>
    public static Meeting Transcribing { get; } = new("m-transcribing", "u-anna", "Демо для клиента",
                Date(2026, 11, 23, 16, 0), MeetingStatus.Transcribing)
    {
        TelemostUrl = Telemost,
        DurationLabel = "1 ч 5 мин",
        RecorderJobId = "job-3",
        RecordingAvailable = true,
        CanManage = true,
        CanDelete = false,
        Recipients = [Recipient(0, PublishState.Pending), Recipient(3, PublishState.Pending)],
    };

    /// <summary>
    /// Failed meeting whose ErrorText gives the failure message the UI shows.
    /// </summary>
    public static Meeting Failed { get; } = new("m-failed", "u-anna", "Ретро спринта 14",
                Date(2026, 11, 20, 15, 30), MeetingStatus.Failed)
    {
        TelemostUrl = Telemost,
        CanManage = true,
        CanDelete = true,
        ErrorText = "Не удалось подключить бота к встрече",
        Recipients = [Recipient(0, PublishState.Pending)],
    };

    /// <summary>
    /// Linked to the series with id s-1 in Series through SeriesId; CreateAsync and RecordAsync
    /// return this same instance.
    /// </summary>
    public static Meeting Scheduled { get; } = new("m-scheduled", "u-anna", "Еженедельный статус",
                Date(2026, 11, 25, 11, 0), MeetingStatus.Scheduled)
    {
        OrganizationId = "org-1",
        TelemostUrl = Telemost,
        JoinMode = MeetingJoinMode.Auto,
        CanManage = true,
        CanDelete = true,
        Recipients = [Recipient(0, PublishState.Pending), Recipient(1, PublishState.Pending)],
        SeriesId = "s-1",
        SeriesActive = true,
        StatusHistory = [new MeetingStatusEvent(MeetingStatus.Scheduled, Date(2026, 11, 18, 11, 0), "Встреча запланирована")],
    };

    /// <summary>
    /// Second scheduled meeting, with no organisation, series or status history.
    /// </summary>
    public static Meeting ScheduledLater { get; } = new("m-scheduled-2", "u-anna", "Обзор дорожной карты",
    Date(2026, 11, 27, 15, 0), MeetingStatus.Scheduled)
    {
        TelemostUrl = Telemost,
        JoinMode = MeetingJoinMode.Auto,
        CanManage = true,
        CanDelete = true,
        Recipients = [Recipient(0, PublishState.Pending)],
    };

    /// <summary>
    /// Scheduled meeting set much later than the others.
    /// </summary>
    public static Meeting Beyond { get; } = new("m-beyond", "u-anna", "Квартальное планирование",
    Date(2027, 1, 18, 10, 0), MeetingStatus.Scheduled)
    {
        TelemostUrl = Telemost,
        JoinMode = MeetingJoinMode.Auto,
        CanManage = true,
        CanDelete = true,
        Recipients = [Recipient(0, PublishState.Pending)],
    };

    /// <summary>
    /// Owned by another directory user, so CanManage and CanDelete are off while the session user
    /// is a published recipient.
    /// </summary>
    public static Meeting SharedWithMe { get; } = new("m-shared", "u-oleg", "Обсуждение договора поставки",
    Date(2026, 11, 19, 14, 0), MeetingStatus.Published)
    {
        TelemostUrl = Telemost,
        DurationLabel = "28 мин",
        RecorderJobId = "job-6",
        CanManage = false,
        CanDelete = false,
        IsShared = true,
        Recipients = [Recipient(0, PublishState.Published)],
    };

    /// <summary>
    /// Expression-bodied, so each read builds a new list by projecting each of the eight meetings
    /// in Everything through AsCard, keeping Everything's order.
    /// </summary>
    public static IReadOnlyList<Meeting> Meetings =>
                [.. Everything.Select(meeting => meeting.AsCard())];

    /// <summary>
    /// The only series; NextAt falls exactly one week after the Scheduled meeting's time, at the
    /// same hour.
    /// </summary>
    public static IReadOnlyList<MeetingSeries> Series { get; } =
                [
                    new("s-1", "Еженедельный статус")
                            {
                                TelemostUrl = Telemost,
                                Frequency = SeriesFrequency.Weekly,
                                Timezone = "Europe/Moscow",
                                NextAt = Date(2026, 12, 2, 11, 0),
                            },
                ];

    /// <summary>
    /// Builds a request made by the session user for another meeting, stamped at 09:00 on the given
    /// day of the same month.
    /// </summary>
    static MeetingAccessRequest Own(string meeting, AccessRequestStatus status, int day, string? organizer) => new(
                meeting, "u-anna", "Анна Смирнова", "anna@company.ru")
    {
        Status = status,
        CreatedAt = Date(2026, 11, day, 9),
        OrganizerName = organizer,
    };

    /// <summary>
    /// One request for each status; the rejected one has no organizer name, which covers the null
    /// case.
    /// </summary>
    public static IReadOnlyList<MeetingAccessRequest> AccessRequests { get; } =
                [
                    Own("m-x", AccessRequestStatus.Pending, 23, "Олег Кузнецов"),
                    Own("m-y", AccessRequestStatus.Approved, 19, "Мария Иванова"),
                    Own("m-z", AccessRequestStatus.Rejected, 12, null),
                ];

    /// <summary>
    /// Describes the same request as Published.JoinRequests but is a separate instance that also
    /// carries MeetingTitle.
    /// </summary>
    public static IReadOnlyList<MeetingAccessRequest> Incoming { get; } =
                [
                    new("m-published", "u-dina", "Дина Ахметова", "dina@company.ru")
                    {
                        OrganizationId = "org-1",
                        MeetingTitle = "Планёрка продуктовой команды",
                    },
                ];

    /// <summary>
    /// Ready summary in Markdown with headings, a bulleted list, a numbered list and a table, so
    /// the renderer meets each form; its ModelId matches the first entry in SummaryModels.
    /// </summary>
    public static MeetingSummary Summary { get; } = new(SummaryStatus.Ready)
    {
        Text = "## Итоги\n\n" +
                    "- Релиз мобильного приложения выходит в **среду**: осталось два замечания по экрану входа.\n" +
                    "- Поиск по документам ускорен с 4 секунд до 1 — пилотные клиенты подтвердили.\n\n" +
                    "## Задачи\n\n" +
                    "1. Иван — мониторинг очереди индексации в следующем спринте.\n" +
                    "2. Подготовить демо для «Вектора» к пятнице, сценарий — завтра до обеда.\n\n" +
                    "| Кто | Что | Срок |\n| --- | --- | --- |\n| Иван | Правки экрана входа | среда |\n| Анна | План спринта | четверг |",
        UpdatedAt = 1795000000,
        ModelId = "deepseek/deepseek-v3.2",
    };

    /// <summary>
    /// Two model options, the first matching Summary.ModelId; the numeric strings are passed
    /// through as they stand.
    /// </summary>
    public static IReadOnlyList<MeetingSummaryModel> SummaryModels { get; } =
                [
                    new("deepseek/deepseek-v3.2", "DeepSeek v3.2", "146.875", "235"),
                    new("deepseek/deepseek-v4-pro", "DeepSeek V4 Pro", "158.625", "646.25"),
                ];

    /// <summary>
    /// Three connections, one per kind; only the third sets Status, to needs_auth, and the others
    /// keep the default.
    /// </summary>
    public static IReadOnlyList<CalendarConnection> Connections { get; } =
                [
                    new("g-1", CalendarConnectionKind.GoogleWorkspace, "Google Workspace"),
                    new("y-1", CalendarConnectionKind.Yandex360, "Яндекс 360"),
                    new("g-2", CalendarConnectionKind.GoogleNative, "Личный Google") { Status = "needs_auth" },
                ];

    /// <summary>
    /// A single calendar option, returned for any integration id.
    /// </summary>
    public static IReadOnlyList<CalendarOption> Calendars { get; } =
                [new("primary", "anna@company.ru")];

    /// <summary>
    /// With hasLink false the link is null and the link count is 0, otherwise they are the shared
    /// link and 1; start and end are (hour, minute) pairs on the given day of the same month, so
    /// (14, 0) to (15, 30) is a 90-minute event.
    /// </summary>
    static CalendarEvent Event(string id, string title, int day, (int hour, int minute) start, (int hour, int minute) end,
                bool hasLink = true, bool canEdit = false, string? reason = null) => new(id, title)
                {
                    Start = Date(2026, 11, day, start.hour, start.minute),
                    End = Date(2026, 11, day, end.hour, end.minute),
                    TelemostUrl = hasLink ? Telemost : null,
                    TelemostLinkCount = hasLink ? 1 : 0,
                    CanEdit = canEdit,
                    UnavailableReason = reason,
                };

    /// <summary>
    /// Covers editable events, two without a link, one read-only event with an unavailable reason,
    /// and e-5 and e-6, which overlap from 11:30 to 12:30 on the same day.
    /// </summary>
    public static IReadOnlyList<CalendarEvent> Events { get; } =
                [
                    Event("e-1", "Планёрка продуктовой команды", 23, (10, 0), (11, 0), canEdit: true),
                    Event("e-2", "Синк с подрядчиком", 24, (12, 0), (13, 0), canEdit: true),
                    Event("e-3", "Демо для «Вектора»", 27, (14, 0), (15, 30), canEdit: true),
                    Event("e-4", "Один на один с Иваном", 25, (15, 0), (15, 30), hasLink: false, canEdit: true),
                    Event("e-5", "Обзор дорожной карты", 26, (11, 0), (12, 30)),
                    Event("e-6", "Собеседование", 26, (11, 30), (12, 30)),
                    Event("e-7", "Вебинар партнёра", 28, (16, 0), (17, 0), hasLink: false, reason: "Событие отменено"),
                ];

    /// <summary>
    /// Wires both demo services with a user resolver that ignores its argument and always yields
    /// User.
    /// </summary>
    public static TranscriberServices Services { get; } = new(new DemoMeetingsService(), new DemoCalendarService(),
        _ => Task.FromResult(User));

    /// <summary>
    /// Linear search of Everything by id; an unknown id does not throw at the call but returns a
    /// faulted task carrying ApiException with a 404 ServerError, so the failure appears when the
    /// caller awaits.
    /// </summary>
    static Task<Meeting> Find(string id) => Everything.FirstOrDefault(meeting => meeting.Id == id) is { } found
        ? Task.FromResult(found)
        : Task.FromException<Meeting>(new ApiException(new ServerError(404, "meeting not found")));

    /// <summary>
    /// A new environment, and a new in-memory preference store, on each call. Now is frozen, Sleep
    /// only finishes when its token is cancelled (the task ends cancelled), the player is silent,
    /// SaveFile reports false, and OpenLink does nothing.
    /// </summary>
    public static TranscriberEnvironment Environment() => new()
    {
        Now = () => Now,
        Calendar = Calendar,
        Preferences = new MemoryCalendarPreferences(),
        Sleep = (_, cancellation) => Task.Delay(Timeout.InfiniteTimeSpan, cancellation),
        MakePlayer = () => new Platform.SilentRecordingPlayer(),
        SaveFile = (_, _) => Task.FromResult(false),
        OpenLink = _ => { },
    };

    /// <summary>
    /// Expression-bodied, so it reads the static properties when called rather than at type
    /// initialisation; Find and Meetings both depend on this order and contents.
    /// </summary>
    static IReadOnlyList<Meeting> Everything =>
                [Recording, Published, Transcribing, Failed, Scheduled, ScheduledLater, Beyond, SharedWithMe];

    /// <summary>
    /// Answers every meetings call from the static data; nothing is stored between calls.
    /// </summary>
    sealed class DemoMeetingsService : IMeetingsService
    {
        /// <summary>
        /// Only MeetingScope.Mine returns meetings, all eight cards, including SharedWithMe; any
        /// other scope returns an empty list.
        /// </summary>
        public Task<IReadOnlyList<Meeting>> ListAsync(MeetingScope scope, CancellationToken cancellation = default) =>
            Task.FromResult<IReadOnlyList<Meeting>>(scope == MeetingScope.Mine ? Meetings : Array.Empty<Meeting>());

        /// <summary>
        /// Resolves through Find, so an unknown id yields the 404 fault.
        /// </summary>
        public Task<Meeting> MeetingAsync(string id, CancellationToken cancellation = default) => Find(id);
        /// <summary>
        /// Ignores the draft and always reports the Scheduled meeting as created.
        /// </summary>
        public Task<MeetingCreateResult> CreateAsync(MeetingDraft draft, CancellationToken cancellation = default) =>
            Task.FromResult<MeetingCreateResult>(new MeetingCreateResult.Created(Scheduled));
        /// <summary>
        /// This method and the ones below that return Task&lt;Meeting&gt; ignore every argument
        /// except the meeting id and return the stored meeting unchanged, or the 404 fault from
        /// Find.
        /// </summary>
        public Task<Meeting> RenameAsync(string id, string title, CancellationToken cancellation = default) => Find(id);
        public Task<Meeting> EditScheduleAsync(string id, string title, string telemostUrl, DateTimeOffset scheduledFor, CancellationToken cancellation = default) => Find(id);
        /// <summary>
        /// Completes at once and leaves the meeting in Everything.
        /// </summary>
        public Task DeleteAsync(string id, CancellationToken cancellation = default) => Task.CompletedTask;
        public Task<Meeting> CancelAsync(string id, CancellationToken cancellation = default) => Find(id);
        public Task<Meeting> StopAsync(string id, CancellationToken cancellation = default) => Find(id);
        public Task<Meeting> RetryPublishAsync(string id, CancellationToken cancellation = default) => Find(id);
        public Task<Meeting> MatchParticipantAsync(string meetingId, string participantId, string? userId, CancellationToken cancellation = default) => Find(meetingId);
        public Task<Meeting> NameSpeakerAsync(string meetingId, string speakerId, SpeakerNameSelection selection, CancellationToken cancellation = default) => Find(meetingId);
        public Task<Meeting> SetParticipantRoleAsync(string meetingId, string participantId, string role, CancellationToken cancellation = default) => Find(meetingId);
        public Task<Meeting> SetRagTargetAsync(string meetingId, string collectionId, CancellationToken cancellation = default) => Find(meetingId);

        /// <summary>
        /// Both access-request lists are the fixed static lists.
        /// </summary>
        public Task<IReadOnlyList<MeetingAccessRequest>> AccessRequestsAsync(CancellationToken cancellation = default) => Task.FromResult(AccessRequests);
        public Task<IReadOnlyList<MeetingAccessRequest>> IncomingAccessRequestsAsync(CancellationToken cancellation = default) => Task.FromResult(Incoming);
        /// <summary>
        /// The decision is not stored; the meeting comes back as it was.
        /// </summary>
        public Task<Meeting> DecideAccessAsync(string meetingId, string userId, bool approve, CancellationToken cancellation = default) => Find(meetingId);

        /// <summary>
        /// Lists come from the static data; the two cancel calls complete at once and Series keeps
        /// its entry.
        /// </summary>
        public Task<IReadOnlyList<RagCollectionOption>> RagCollectionsAsync(CancellationToken cancellation = default) => Task.FromResult(RagCollections);
        public Task<IReadOnlyList<MeetingSeries>> SeriesAsync(CancellationToken cancellation = default) => Task.FromResult(Series);
        public Task CancelSeriesAsync(string id, CancellationToken cancellation = default) => Task.CompletedTask;
        public Task CancelSeriesOfMeetingAsync(string meetingId, CancellationToken cancellation = default) => Task.CompletedTask;

        /// <summary>
        /// Both directory calls return the full five-person Directory, whatever meeting id is
        /// passed.
        /// </summary>
        public Task<IReadOnlyList<DirectoryUser>> DirectoryAsync(CancellationToken cancellation = default) => Task.FromResult(Directory);
        public Task<IReadOnlyList<DirectoryUser>> ReaderDirectoryAsync(string meetingId, CancellationToken cancellation = default) => Task.FromResult(Directory);
        public Task<Meeting> GrantReaderAsync(string meetingId, string userId, CancellationToken cancellation = default) => Find(meetingId);
        public Task<Meeting> RevokeReaderAsync(string meetingId, string userId, CancellationToken cancellation = default) => Find(meetingId);

        /// <summary>
        /// Summary calls share one instance: SummaryAsync and EditSummaryAsync return it whatever
        /// text or expected timestamp is passed.
        /// </summary>
        public Task<MeetingSummary> SummaryAsync(string meetingId, CancellationToken cancellation = default) => Task.FromResult(Summary);
        public Task<IReadOnlyList<MeetingSummaryModel>> SummaryModelsAsync(string meetingId, CancellationToken cancellation = default) => Task.FromResult(SummaryModels);
        /// <summary>
        /// Always returns Pending, while SummaryAsync keeps returning the Ready summary.
        /// </summary>
        public Task<SummaryStatus> GenerateSummaryAsync(string meetingId, bool regenerate, SummaryModelChoice model, CancellationToken cancellation = default) => Task.FromResult(SummaryStatus.Pending);
        public Task<MeetingSummary> EditSummaryAsync(string meetingId, string text, long expectedUpdatedAt, CancellationToken cancellation = default) => Task.FromResult(Summary);

        /// <summary>
        /// Returns an empty byte array for every format and kind.
        /// </summary>
        public Task<byte[]> ExportAsync(string meetingId, MeetingExportFormat format, MeetingExportKind kind, CancellationToken cancellation = default) =>
            Task.FromResult(Array.Empty<byte>());
        /// <summary>
        /// Empty bytes, matching the silent player that Environment supplies.
        /// </summary>
        public Task<byte[]> RecordingAsync(string meetingId, CancellationToken cancellation = default) => Task.FromResult(Array.Empty<byte>());
    }

    /// <summary>
    /// Serves the calendar screens from the static connections, calendars and events.
    /// </summary>
    sealed class DemoCalendarService : IMeetingCalendarService
    {
        /// <summary>
        /// The same connection list on every call.
        /// </summary>
        public Task<IReadOnlyList<CalendarConnection>> ConnectionsAsync(CancellationToken cancellation = default) => Task.FromResult(Connections);
        public Task<IReadOnlyList<CalendarOption>> CalendarsAsync(string integrationId, CancellationToken cancellation = default) => Task.FromResult(Calendars);
        /// <summary>
        /// Ignores integration, calendar and the time range, and returns all seven events.
        /// </summary>
        public Task<IReadOnlyList<CalendarEvent>> EventsAsync(string integrationId, string calendarId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellation = default) =>
            Task.FromResult(Events);
        /// <summary>
        /// Like CreateAsync, always reports the Scheduled meeting as created.
        /// </summary>
        public Task<MeetingCreateResult> RecordAsync(string integrationId, string calendarId, string eventId, CancellationToken cancellation = default) =>
            Task.FromResult<MeetingCreateResult>(new MeetingCreateResult.Created(Scheduled));
        /// <summary>
        /// These three link and event calls ignore their inputs and return the first event, e-1.
        /// </summary>
        public Task<CalendarEvent> AddLinkAsync(string integrationId, string calendarId, string eventId, string telemostUrl, CancellationToken cancellation = default) => Task.FromResult(Events[0]);
        public Task<CalendarEvent> CreateLinkAsync(string integrationId, string calendarId, string eventId, string? telemostIntegrationId, CancellationToken cancellation = default) => Task.FromResult(Events[0]);
        public Task<CalendarEvent> CreateEventAsync(string integrationId, CalendarEventDraft draft, CancellationToken cancellation = default) => Task.FromResult(Events[0]);
    }
}
