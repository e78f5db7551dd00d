namespace Zenvivia.Core.Transcriber;

// Where the chosen calendar is kept per user.
public interface ICalendarPreferenceStore
{
    CalendarPreference? Load(string userId);

    void Save(CalendarPreference preference, string userId);
}
