/*
 * Maps each meeting repetition choice to a Russian display title and a series frequency, and lists
 * the three choices in display order. Any value other than None or Daily gets the weekly title,
 * while Frequency returns null for anything but Daily or Weekly.
 */
namespace Zenvivia.Core.Transcriber;

/// <summary>
/// Both methods are extensions on MeetingRepetition, so Daily.Frequency() gives
/// SeriesFrequency.Daily and None.Frequency() gives null.
/// </summary>
public static class MeetingRepetitions
{
    /// <summary>Все варианты повторения встречи.</summary>
    public static IReadOnlyList<MeetingRepetition> All { get; } =
        [MeetingRepetition.None, MeetingRepetition.Daily, MeetingRepetition.Weekly];

    /// <summary>Русское название варианта.</summary>
    public static string Title(this MeetingRepetition repetition) => repetition switch
    {
        MeetingRepetition.None => "Не повторять",
        MeetingRepetition.Daily => "Ежедневно",
        _ => "Еженедельно"
    };

    /// <summary>Частота серии; <c>null</c> для однократной встречи.</summary>
    public static SeriesFrequency? Frequency(this MeetingRepetition repetition) => repetition switch
    {
        MeetingRepetition.Daily => SeriesFrequency.Daily,
        MeetingRepetition.Weekly => SeriesFrequency.Weekly,
        _ => null
    };
}
