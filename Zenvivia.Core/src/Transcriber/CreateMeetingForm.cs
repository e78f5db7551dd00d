/*
 * Holds the state of a form that connects a bot to a meeting, either right away or at a scheduled
 * time. The init properties are meant to be changed through with-copies. Computed members turn the
 * raw input into validation messages and a parsed list of names. Draft maps everything into one
 * MeetingDraft. It sets ScheduledFor only in Scheduled mode. It sets a recurrence only when that
 * mode is combined with a repetition that has a frequency.
 */
namespace Zenvivia.Core.Transcriber;

/// Форма подключения бота к встрече: сейчас или по расписанию. Все её состояния сводятся
/// к одному <see cref="MeetingDraft"/>.
public sealed record CreateMeetingForm
{
    public CreateMeetingForm(string accountId, DateTimeOffset now, MeetingCalendar calendar)
    {
        // A null accountId is not put into the initial recipient selection.
        SelectedUserIds = accountId is null
            ? ValueArray.Create<string>(default)
            : ValueArray.Create(accountId);
        // The default join time is 10:00 wall-clock time on the next day in the calendar's zone.
        // For example, Monday 23:30 gives Tuesday 10:00, which calendar.Moment turns back into a
        // moment.
        ScheduledAt = calendar.Moment(calendar.Wall(now).Date.AddDays(1).AddHours(10));
    }

    public string Url { get; init; } = "";
    public string Title { get; init; } = "";
    public MeetingJoinMode JoinMode { get; init; } = MeetingJoinMode.Now;
    public DateTimeOffset ScheduledAt { get; init; }
    public MeetingRecipientMode RecipientMode { get; init; } = MeetingRecipientMode.Me;
    public ValueArray<string> SelectedUserIds { get; init; } = ValueArray.Create<string>(default);
    public bool IncludeOrganizer { get; init; } = true;
    public string? RagCollectionId { get; init; }
    public string ParticipantNames { get; init; } = "";
    public MeetingRepetition Repetition { get; init; } = MeetingRepetition.None;
    public bool IsPickingRecipients { get; init; }
    public bool ShowsAdditional { get; init; }

    public string TrimmedUrl => Url.Trim();
    public bool IsUrlValid => MeetingRules.IsTelemostUrl(Url);
    /// <summary>
    /// An empty URL gives no error message, so the field is not flagged before any input, but
    /// IsValid still fails.
    /// </summary>
    public string? UrlError => TrimmedUrl.Length is not 0 && IsUrlValid is false
        ? "Нужна ссылка вида https://telemost.yandex.ru/j/…"
        : null;

    public string? ScheduleError(DateTimeOffset now)
        => JoinMode is MeetingJoinMode.Scheduled && ScheduledAt <= now
            ? "Дата и время подключения должны быть в будущем"
            : null;

    /// <summary>
    /// The selected users count only in Manual recipient mode, and there at least one is required.
    /// </summary>
    public bool IsValid(bool hasOrganization, DateTimeOffset now)
        => hasOrganization
           && IsUrlValid
           && ScheduleError(now) is null
           && (RecipientMode is not MeetingRecipientMode.Manual || SelectedUserIds.Count > 0);

    /// <summary>
    /// Any join mode other than Now shows the scheduling label.
    /// </summary>
    public string SubmitTitle => JoinMode is not MeetingJoinMode.Now ? "Запланировать" : "Подключить бота";

    /// <summary>
    /// The text is split on semicolons, then trimmed, and empty entries are dropped, so " Ann ;
    /// ;Bob" gives Ann and Bob.
    /// </summary>
    public ValueArray<string> ParsedParticipantNames => ValueArray.Create(ParticipantNames
        .Split(';')
        .Select(name => name.Trim())
        .Where(name => name.Length > 0)
        .ToArray());

    /// Итоговый черновик создания встречи.
    public MeetingDraft Draft(string requestId, string timezone) => new(requestId, Url)
    {
        Title = Title,
        JoinMode = JoinMode,
        ScheduledFor = JoinMode is MeetingJoinMode.Scheduled ? ScheduledAt : null,
        RecipientMode = RecipientMode,
        RecipientUserIds = SelectedUserIds,
        IncludeOrganizer = IncludeOrganizer,
        RagCollectionId = RagCollectionId,
        ParticipantNames = ParsedParticipantNames,
        Recurrence = JoinMode is MeetingJoinMode.Scheduled &&
                     MeetingRepetitions.Frequency(Repetition) is { } frequency
            ? new MeetingRecurrence(frequency, timezone)
            : null,
    };
}
