/*
 * Describes what the transcriber pane can show: a closed set of sheet cases, each with a string
 * Id, and a feed that groups meeting days into four lists. Sheet cases that target one meeting or
 * speaker carry it, and the others carry nothing. The feed is immutable after construction.
 */
using Zenvivia.Core.Transcriber;

namespace Zenvivia.UI.Transcriber;

public abstract record TranscriberSheet
{
    /// <summary>
    /// Cases with a payload put its Id into the result, so sheets for different meetings get
    /// different Ids, e.g. Rename of meeting 7 gives "rename-7". Cases without a payload, including
    /// MeetingRecipients, fall back to the runtime type name, e.g. "Create".
    /// </summary>
    public string Id => this switch
    {
        Rename { Meeting: var renamed } => $"rename-{renamed.Id}",
        EditSchedule { Meeting: var edited } => $"edit-{edited.Id}",
        Delete { Meeting: var deleted } => $"delete-{deleted.Id}",
        Recipients { Meeting: var shared } => $"recipients-{shared.Id}",
        Participant { Speaker: var speaker } => $"participant-{speaker.Id}",
        _ => GetType().Name,
    };

    public sealed record Create : TranscriberSheet;

    public sealed record Requests : TranscriberSheet;

    public sealed record ManageScheduled : TranscriberSheet;

    public sealed record Rename(Meeting Meeting) : TranscriberSheet;

    public sealed record EditSchedule(Meeting Meeting) : TranscriberSheet;

    public sealed record Delete(Meeting Meeting) : TranscriberSheet;

    public sealed record Recipients(Meeting Meeting) : TranscriberSheet;

    public sealed record MeetingRecipients : TranscriberSheet;

    public sealed record Participant(MeetingSpeaker Speaker) : TranscriberSheet;

    public sealed record SummaryGenerate : TranscriberSheet;

    public sealed record CalendarEvent : TranscriberSheet;
}

public sealed record MeetingFeed
{
    /// <summary>
    /// Each list is set here from ValueArray.Create, and this value stays in place whenever an
    /// initializer leaves the property out.
    /// </summary>
    private readonly ValueArray<MeetingDay> _upcomingDays = ValueArray.Create<MeetingDay>();
    private readonly ValueArray<MeetingDay> _beyondCalendar = ValueArray.Create<MeetingDay>();
    private readonly ValueArray<MeetingDay> _sharedWithMe = ValueArray.Create<MeetingDay>();
    private readonly ValueArray<MeetingDay> _history = ValueArray.Create<MeetingDay>();

    /// <summary>
    /// The setter is init-only, so a changed feed has to be a new instance, made through an
    /// initializer or a with expression.
    /// </summary>
    public ValueArray<MeetingDay> UpcomingDays
    {
        get => _upcomingDays;
        init => _upcomingDays = value;
    }

    public ValueArray<MeetingDay> BeyondCalendar
    {
        get => _beyondCalendar;
        init => _beyondCalendar = value;
    }

    public ValueArray<MeetingDay> SharedWithMe
    {
        get => _sharedWithMe;
        init => _sharedWithMe = value;
    }

    public ValueArray<MeetingDay> History
    {
        get => _history;
        init => _history = value;
    }
}
