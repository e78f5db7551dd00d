namespace Zenvivia.Core.Screen;

/// <summary>
/// Записи журнала по идентификатору вызова. Каждая операция вызова
/// перезаписывает запись под тем же ключом. Хранит до 256 записей и
/// выбрасывает старейшую, когда хранилище переполняется.
/// </summary>
public sealed class ScreenJournalCatcher : IScreenJournaling
{
    private readonly Lock gate = new();

    private readonly Dictionary<string, ScreenJournalEntry> entries = [];

    public Task RecordAsync(ScreenJournalEntry entry)
    {
        lock (gate)
        {
            entries[entry.CallId] = entry;
            // Overwriting an existing call id leaves the count unchanged. Past 256 entries, the
            // entry with the earliest At is dropped, found by a scan of every entry.
            if (entries.Count > 256)
                entries.Remove(entries.MinBy(pair => pair.Value.At).Key);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Забирает запись вызова и удаляет её из журнала.
    /// </summary>
    public ScreenJournalEntry? Take(string callId)
    {
        // The entry is removed, so a second Take for the same call returns null.
        lock (gate)
            return entries.Remove(callId, out var entry) ? entry : null;
    }
}
