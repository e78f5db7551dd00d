/*
 * Keeps a map from chat id to workspace id in a JSON file inside the given directory. The
 * constructor loads it once, and Set rewrites the whole file after each change. Each entry carries
 * a timestamp, and once the map holds more than Capacity entries the oldest are dropped. Read and
 * Save swallow file errors, and Read also swallows JSON errors, so a bad file loads as empty and a
 * failed write leaves memory ahead of disk.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.UI.Local;

/// Remembers which folder each chat belongs to without changing the Codex
/// thread metadata or the on–disk format.
public sealed class ChatFolderStore
{
    public const string FileName = "chat-folders.json";
    public const int Capacity = 300;

    /// <summary>
    /// At is Unix time in seconds with a millisecond fraction, so 1500 ms becomes 1.5.
    /// </summary>
    private readonly record struct Entry(string WorkspaceId, double At);

    private readonly string filePath;
    private readonly Dictionary<string, Entry> entries;

    public ChatFolderStore(string directory)
    {
        filePath = Path.Combine(directory, FileName);
        entries = Read(filePath);
    }

    public IReadOnlyDictionary<string, string> Folders =>
        entries.ToDictionary(pair => pair.Key, pair => pair.Value.WorkspaceId);

    public void Set(string workspaceId, string chatId, DateTimeOffset? now = null)
    {
        // Setting the same workspace again returns here, so its timestamp is not refreshed and
        // nothing is written. Passing null for a chat with no entry also returns here.
        if ((entries.TryGetValue(chatId, out var current) ? current.WorkspaceId : null) == workspaceId)
            return;
        if (workspaceId is null)
            entries.Remove(chatId);
        else
            entries[chatId] = new Entry(
                workspaceId, (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 1000.0);
        // With 301 entries, the one with the smallest At is removed. ToList copies the list first
        // because a dictionary cannot change while it is being enumerated.
        if (entries.Count > Capacity)
            foreach (var old in entries.OrderBy(pair => pair.Value.At).Take(entries.Count - Capacity).ToList())
                entries.Remove(old.Key);
        Save();
    }

    private static Dictionary<string, Entry> Read(string path)
    {
        var result = new Dictionary<string, Entry>();
        try
        {
            if (!File.Exists(path)) return result;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root) return result;
            // An item without a string workspace_id or a numeric at is skipped, and the rest of
            // the file still loads.
            foreach (var (chatId, value) in root)
                if (value is JsonObject item
                    && item["workspace_id"] is JsonValue id && id.TryGetValue<string>(out var workspace)
                    && item["at"] is JsonValue at && at.TryGetValue<double>(out var moment))
                    result[chatId] = new Entry(workspace, moment);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // Clearing drops any entries read before the failure, so an error always yields an
            // empty map.
            result.Clear();
        }
        return result;
    }

    private void Save()
    {
        var root = new JsonObject();
        // Sorting keys ordinally makes the same entries produce the same file text every time.
        foreach (var (chatId, entry) in entries.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            root[chatId] = new JsonObject
            {
                ["at"] = entry.At,
                ["workspace_id"] = entry.WorkspaceId,
            };
        var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
                Restrict(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // Writing a temporary file and then moving it over the target means a partial write
            // never replaces the existing file.
            var temporary = filePath + ".tmp";
            File.WriteAllText(temporary, root.ToJsonString(options));
            File.Move(temporary, filePath, true);
            Restrict(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void Restrict(string path, UnixFileMode mode)
    {
        // Owner-only modes are set only on non-Windows systems, because Unix file modes do not
        // apply on Windows.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, mode);
    }
}
