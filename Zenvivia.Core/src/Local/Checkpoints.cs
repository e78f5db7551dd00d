/*
 * Keeps snapshots of files from before a turn changed them, so that the turn's edits can later be
 * listed or undone. Record stores each turn or call in its own hashed folder. That folder holds a
 * manifest of the paths touched, the bytes each path had before its first change as numbered
 * blobs, and any directories the turn created. Changes compares those blobs with the files as they
 * are now, and Rollback writes the blobs back and deletes files that did not exist before. Record,
 * Turns, Turn, Changes, Rollback and CleanUp all take one lock. Record and CleanUp drop turns
 * older than the retention period, then the oldest turns until the blob bytes fit within the
 * capacity.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

public sealed class Checkpoints
{
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(7);
    /// <summary>
    /// Total blob bytes (512 MiB) that cleanup trims the stored turns down to; manifest files are
    /// not counted.
    /// </summary>
    public const long DefaultCapacity = 512L * 1024 * 1024;
    /// <summary>
    /// Largest prior content Record accepts (50 MiB); Changes also passes it as the limit when it
    /// reads current files.
    /// </summary>
    public const int DefaultFileLimit = 50 * 1024 * 1024;

    private readonly string directory;
    private readonly TimeSpan retention;
    private readonly long capacity;
    public int FileLimit { get; }
    private readonly Lock gate = new();

    /// <summary>
    /// Blob is the name of the numbered blob file, or null when the path did not exist before the
    /// turn; Changes then reports the file as Added and Rollback deletes it.
    /// </summary>
    private sealed record Entry(string Path, string? Blob);

    private sealed record Manifest(CheckpointTurn Turn, List<Entry> Entries, List<string> CreatedDirectories)
    {
        public JsonObject Json => new()
        {
            ["turn"] = Turn.Json,
            ["entries"] = new JsonArray(Entries.Select(entry =>
            {
                var json = new JsonObject { ["path"] = entry.Path };
                if (entry.Blob is not null) json["blob"] = entry.Blob;
                return json;
            }).ToArray()),
            ["created_directories"] = new JsonArray(CreatedDirectories.Select(path => (JsonNode)path).ToArray()),
        };

        /// <summary>
        /// Returns null when the turn or either array is missing, or when any entry path or created
        /// directory does not read as a string; an entry without a blob gets a null Blob.
        /// </summary>
        public static Manifest? FromJson(JsonNode? node)
        {
            var turn = CheckpointTurn.FromJson(Zenvivia.Core.Json.At(node, "turn"));
            if (turn is null || Zenvivia.Core.Json.At(node, "entries") is not JsonArray entriesNode || Zenvivia.Core.Json.At(node, "created_directories") is not JsonArray createdNode)
                return null;
            var entries = new List<Entry>();
            foreach (var entry in entriesNode)
            {
                var path = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(entry, "path"));
                if (path is null) return null;
                entries.Add(new Entry(path, Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(entry, "blob"))));
            }
            if (createdNode.Any(path => Zenvivia.Core.Json.Str(path) is null)) return null;
            return new Manifest(turn, entries, createdNode.Select(path => Zenvivia.Core.Json.Str(path)!).ToList());
        }
    }

    public Checkpoints(string directory, TimeSpan? retention = null, long capacity = DefaultCapacity, int fileLimit = DefaultFileLimit)
    {
        this.directory = directory;
        this.retention = retention ?? DefaultRetention;
        this.capacity = capacity;
        FileLimit = fileLimit;
    }

    /// <summary>
    /// Called before the file at path is changed, with before holding its current bytes or null if
    /// it does not exist. Only the first call for a path in a turn is kept, so two writes to one
    /// file in a turn still restore the bytes from before the first write.
    /// </summary>
    internal void Record(
        string workspaceId,
        string folderPath,
        string? turnId,
        string? callId,
        string path,
        byte[]? before,
        IReadOnlyList<string>? createdDirectories = null,
        DateTimeOffset? now = null)
    {
        // Checked before taking the lock, so an oversized file leaves nothing written.
        if (before is not null && before.Length > FileLimit)
            throw CheckpointException.FileTooLarge(path, FileLimit);
        var moment = now ?? DateTimeOffset.UtcNow;
        // Repeated calls for the same turn or call hash to the same folder and extend one
        // manifest.
        var id = StorageId(workspaceId, turnId, callId);
        lock (gate)
        {
            var manifest = LoadManifest(id) ?? new Manifest(
                new CheckpointTurn
                {
                    Id = id,
                    TurnId = turnId,
                    CallId = callId,
                    WorkspaceId = workspaceId,
                    FolderPath = folderPath,
                    CreatedAt = moment,
                    UpdatedAt = moment,
                },
                [],
                []);
            // Bumped even when the path is already recorded, which keeps an active turn inside the
            // retention period.
            manifest = manifest with { Turn = manifest.Turn with { UpdatedAt = moment } };
            foreach (var created in createdDirectories ?? [])
                if (!manifest.CreatedDirectories.Contains(created)) manifest.CreatedDirectories.Add(created);
            if (!manifest.Entries.Any(entry => entry.Path == path))
            {
                string? blobName = null;
                if (before is not null)
                {
                    // Named after the number of entries so far, zero-padded: a third entry gets
                    // "0002". Entries without blobs also count, so names can skip numbers but
                    // never repeat.
                    var index = manifest.Entries.Count.ToString("D4", CultureInfo.InvariantCulture);
                    // The blob is written before the manifest, so if the blob write fails the
                    // manifest is not saved.
                    try { LocalStorage.Write(before, Path.Combine(TurnDirectory(id), "blobs", index)); }
                    catch (LocalStorageException failure) { throw CheckpointException.Storage(failure.Message); }
                    blobName = index;
                }
                manifest.Entries.Add(new Entry(path, blobName));
                manifest = manifest with { Turn = manifest.Turn with { Files = [.. manifest.Turn.Files, path] } };
            }
            Save(manifest);
            // Passes this turn's id as keeping, so the cleanup never removes the turn it just
            // recorded.
            CleanUpLocked(moment, id);
        }
    }

    public IReadOnlyList<CheckpointTurn> Turns(string? workspaceId = null)
    {
        // Newest activity first.
        lock (gate) return AllManifests().Select(manifest => manifest.Turn).Where(turn => workspaceId is null || turn.WorkspaceId == workspaceId).OrderByDescending(turn => turn.UpdatedAt).ToArray();
    }

    public CheckpointTurn? Turn(string workspaceId, string turnId)
    {
        lock (gate)
        {
            // With a non-null turnId, StorageId ignores callId, so the empty string has no effect;
            // storage errors give null instead of an exception.
            try { return LoadManifest(StorageId(workspaceId, turnId, ""))?.Turn; }
            catch (CheckpointException) { return null; }
        }
    }

    /// <summary>
    /// turn is the hashed storage id. An unusable folder path yields an empty list, and entries
    /// whose current content cannot be read are skipped.
    /// </summary>
    public IReadOnlyList<TurnFileChange> Changes(string turn)
    {
        lock (gate)
        {
            var manifest = LoadManifest(turn) ?? throw CheckpointException.UnknownTurn();
            WorkspaceRoot root;
            try { root = new WorkspaceRoot(manifest.Turn.FolderPath); }
            catch (ActionException) { return []; }
            var changes = new List<TurnFileChange>();
            foreach (var entry in manifest.Entries)
            {
                var before = entry.Blob is null ? null : Blob(entry.Blob, turn);
                var current = FileActions.CurrentContent(root, entry.Path, FileLimit);
                if (!current.IsSuccess) continue;
                var after = current.Value;
                // Unchanged files are skipped; this includes a file that was absent before and is
                // still absent.
                if (Same(before, after)) continue;
                // Prior content null means the file was created (Added); current content null
                // means it is gone (Deleted); otherwise the file is Modified.
                var status = before is null ? TurnFileStatus.Added : after is null ? TurnFileStatus.Deleted : TurnFileStatus.Modified;
                changes.Add(new TurnFileChange(entry.Path, status, before, after));
            }
            return changes;
        }
    }

    private static bool Same(byte[]? first, byte[]? second) =>
        (first is null && second is null) || (first is not null && second is not null && first.AsSpan().SequenceEqual(second));

    public RollbackReport Rollback(string turn)
    {
        lock (gate)
        {
            var manifest = LoadManifest(turn) ?? throw CheckpointException.UnknownTurn();
            WorkspaceRoot root;
            try { root = new WorkspaceRoot(manifest.Turn.FolderPath); }
            catch (ActionException failure) { throw CheckpointException.Storage(failure.Message); }
            var restored = new List<string>();
            var removed = new List<string>();
            var failed = new Dictionary<string, string>();
            // Entries are restored newest first. Only action and checkpoint errors are caught and
            // recorded per path; any other exception leaves the method.
            foreach (var entry in manifest.Entries.AsEnumerable().Reverse())
            {
                try
                {
                    if (entry.Blob is { } blob)
                    {
                        FileActions.Restore(root, entry.Path, Blob(blob, turn));
                        restored.Add(entry.Path);
                    }
                    else if (FileActions.RemoveFile(root, entry.Path))
                        removed.Add(entry.Path);
                }
                catch (Exception failure) when (failure is ActionException or CheckpointException)
                {
                    failed[entry.Path] = failure.Message;
                }
            }
            // Longest paths first, so "a/b" is tried before "a" and a parent can become empty
            // before its turn.
            foreach (var path in manifest.CreatedDirectories.OrderByDescending(path => path.Length))
                FileActions.RemoveDirectoryIfEmpty(root, path);
            // The checkpoint is kept when any path failed, so the rollback can be run again.
            if (failed.Count == 0) Remove(turn);
            return new RollbackReport { Restored = restored, Removed = removed, Failed = failed };
        }
    }

    public void CleanUp(DateTimeOffset? now = null, string? keeping = null)
    {
        lock (gate) CleanUpLocked(now ?? DateTimeOffset.UtcNow, keeping);
    }

    private void CleanUpLocked(DateTimeOffset now, string? keeping)
    {
        // Oldest first, so the capacity pass below removes the oldest turns first.
        var manifests = AllManifests().OrderBy(manifest => manifest.Turn.UpdatedAt).ToList();
        foreach (var manifest in manifests.Where(manifest => now - manifest.Turn.UpdatedAt > retention && manifest.Turn.Id != keeping))
            Remove(manifest.Turn.Id);
        // Drops the same expired turns from the list, so their sizes are not counted below.
        manifests.RemoveAll(manifest => now - manifest.Turn.UpdatedAt > retention && manifest.Turn.Id != keeping);
        var size = manifests.Sum(manifest => Size(manifest.Turn.Id));
        foreach (var manifest in manifests)
        {
            // Once the total fits, every later turn is skipped. Example: capacity 100 and blob
            // sizes 60, 50, 30 (oldest first) give a total of 140; removing the first leaves 80,
            // and the rest are kept.
            if (size <= capacity || manifest.Turn.Id == keeping) continue;
            size -= Size(manifest.Turn.Id);
            Remove(manifest.Turn.Id);
        }
    }

    internal static string StorageId(string workspaceId, string? turnId, string? callId)
    {
        // The "turn" or "call" prefix keeps a turn id and a call id with equal text from sharing a
        // folder.
        var key = turnId is null ? $"call\n{workspaceId}\n{callId}" : $"turn\n{workspaceId}\n{turnId}";
        // The first 16 bytes of SHA-256 give 32 lowercase hex characters, which is what
        // AllManifests accepts as a folder name.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));
    }

    private string TurnDirectory(string id) => Path.Combine(directory, id);

    private Manifest? LoadManifest(string id)
    {
        try { return LocalStorage.Read(Path.Combine(TurnDirectory(id), "manifest.json"), Manifest.FromJson); }
        catch (LocalStorageException failure) { throw CheckpointException.Storage(failure.Message); }
    }

    private void Save(Manifest manifest)
    {
        try { LocalStorage.Write(manifest.Json, Path.Combine(TurnDirectory(manifest.Turn.Id), "manifest.json")); }
        catch (LocalStorageException failure) { throw CheckpointException.Storage(failure.Message); }
    }

    private byte[] Blob(string name, string turn)
    {
        // Allowing only digit names keeps the path inside the blobs folder; an invalid name or an
        // unreadable blob raises a storage error.
        if (name.Length == 0 || !name.All(char.IsAsciiDigit) ||
            LocalStorage.ReadBytes(Path.Combine(TurnDirectory(turn), "blobs", name)) is not { } content)
            throw CheckpointException.Storage("копия файла утрачена");
        return content;
    }

    private List<Manifest> AllManifests()
    {
        var manifests = new List<Manifest>();
        if (!Directory.Exists(directory)) return manifests;
        foreach (var path in Directory.EnumerateDirectories(directory))
        {
            var id = Path.GetFileName(path);
            // Skips folders that are not hex-named; a manifest that cannot be read is also skipped
            // instead of failing the whole listing.
            if (id.Length == 0 || !id.All(char.IsAsciiHexDigit)) continue;
            try { if (LoadManifest(id) is { } manifest) manifests.Add(manifest); }
            catch (CheckpointException) { continue; }
        }
        return manifests;
    }

    /// <summary>
    /// Counts only blob bytes; an I/O or access error counts the turn as 0.
    /// </summary>
    private long Size(string id)
    {
        var folder = Path.Combine(TurnDirectory(id), "blobs");
        if (!Directory.Exists(folder)) return 0;
        try { return new DirectoryInfo(folder).EnumerateFiles().Sum(file => file.Length); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return 0; }
    }

    private void Remove(string id)
    {
        // Deletion errors are ignored, so a turn that could not be deleted stays on disk and is
        // tried again at the next cleanup.
        try { Directory.Delete(TurnDirectory(id), recursive: true); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }
}
