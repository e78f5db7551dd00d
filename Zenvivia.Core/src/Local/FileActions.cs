using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>
/// File-side actions of the current space, available to the AI by name: read, write, remove, directory
/// tree. They validate closely: a path outside the project folder and a symbolic link at any level are
/// always rejected, and the ignore list decides what is visible.
/// Every operation opens its target relative to an opened directory, without by-name re-resolution.
/// </summary>
internal static class FileActions
{
    /// <summary>No more entries at once than this, so the model does not drown in a huge tree.</summary>
    public const int TreeEntryLimit = 2000;

    public const int TreeDepthMinimum = 1;
    public const int TreeDepthMaximum = 6;

    /// <summary>How much a file action may write at once.</summary>
    public const int WriteLimit = 5 * 1000 * 1000;

    /// <summary>The largest text file a read action will load.</summary>
    public const int ReadLimit = 50 * 1024 * 1024;

    public const int DefaultReadChunk = 100_000;

    /// <summary>
    /// Heavy auto-generated directories are folded into a single line by their name alone wherever in
    /// the tree they sit. Collapsing drops a large amount of entries at the same tree-entry cost.
    /// </summary>
    public static readonly IReadOnlySet<string> CollapsedDirectories = new HashSet<string>
    {
        ".git", "node_modules", ".venv", "venv", "__pycache__", ".pytest_cache",
        "dist", "build", ".mypy_cache", ".next", "target"
    };

    /// <summary>
    /// The workspace tree below <paramref name="path"/> down to <paramref name="depth"/> levels. Hidden
    /// entries are omitted, specialised files are shown without being opened, links are not followed.
    /// </summary>
    public static JsonObject Tree(WorkspaceRoot root, string path, int depth)
    {
        var target = root.Resolve(path);
        // Example: depth 0 becomes 1 and depth 10 becomes 6, so a request always lists at least
        // the direct children and never goes more than six levels down.
        depth = Math.Clamp(depth, TreeDepthMinimum, TreeDepthMaximum);
        var entries = new JsonArray();
        var truncated = false;

        // For the project root itself the name is null, so the existence and type check below is
        // skipped and the root is walked directly.
        var (parent, name) = OpenParent(root, target);
        if (name is not null)
        {
            // Status returns null for a missing entry and throws for a symbolic link, so a link is
            // never walked or reported as a file.
            var status = Status(name, parent!, root, target)
                ?? throw new ActionException(ActionErrorCode.NotFound, "Нет такого файла или каталога: " + target.Relative + ".");
            if (!status.IsDirectory)
            {
                // A file was asked about: give its own entry back.
                return new JsonObject
                {
                    ["ok"] = true,
                    ["path"] = path,
                    ["entries"] = new JsonArray(Entry(target.Relative, "file", status.Size)),
                    ["truncated"] = false
                };
            }
        }

        var directory = root.OpenDirectory(target.Components, false).Item1;
        // The level starts at 1, so with depth 1 only the entries directly under the target are
        // listed.
        Walk(directory, target.Components.ToList(), 1, depth, root, entries, ref truncated);
        return new JsonObject
        {
            ["ok"] = true,
            ["path"] = path,
            ["entries"] = entries,
            ["truncated"] = truncated
        };
    }

    private static void Walk(Descriptor directory, List<string> names, int level, int depth, WorkspaceRoot root,
        JsonArray entries, ref bool truncated)
    {
        IReadOnlyList<string> listing;
        // An unreadable folder adds nothing instead of failing the whole tree.
        try { listing = directory.EntryNames(); }
        catch (FileFaultException) { return; }

        var items = new List<(string Name, EntryStatus Status)>();
        foreach (var entryName in listing)
        {
            try
            {
                if (directory.Status(entryName) is { } candidate)
                {
                    items.Add((entryName, candidate));
                }
            }
            catch (FileFaultException)
            {
                // Something disappeared mid-walk; the rest of the tree is still worth returning.
            }
        }

        // Directories first, then alphabetically the way a person reads a tree.
        items.Sort((first, second) =>
        {
            // false sorts before true, so negating IsDirectory puts folders ahead of files.
            var order = (!first.Status.IsDirectory).CompareTo(!second.Status.IsDirectory);
            // Lowercasing before an ordinal compare gives a culture-independent, case-insensitive
            // order, so "a.txt" comes before "B.txt".
            return order != 0 ? order : string.CompareOrdinal(first.Name.ToLowerInvariant(), second.Name.ToLowerInvariant());
        });

        foreach (var (name, status) in items)
        {
            var all = names.Append(name).ToList();
            var relative = string.Join("/", all);
            // Hidden entries are filtered before the limit check, so they never use up the limit
            // and never set truncated.
            if (root.Ignore.IsHidden(relative, status.IsDirectory))
            {
                continue; // the ignore list is absolute here too
            }
            // The check comes before the add, so at most TreeEntryLimit entries are returned and
            // truncated is set only when one more visible entry exists.
            if (entries.Count >= TreeEntryLimit)
            {
                truncated = true;
                return;
            }
            // Links are tested before folders, so a link to a folder is listed but never
            // descended.
            if (status.IsSymbolicLink)
            {
                entries.Add(Entry(relative, "symlink", 0));
                continue;
            }
            if (!status.IsDirectory)
            {
                entries.Add(Entry(relative, "file", status.Size));
                continue;
            }
            entries.Add(Entry(relative, "dir", 0));
            // A collapsed folder keeps its own entry and only its contents are skipped, and this
            // applies at any depth.
            if (level >= depth || CollapsedDirectories.Contains(name))
            {
                continue;
            }
            Descriptor child;
            // The folder may vanish between the listing and this open; it keeps its entry without
            // children.
            try { child = directory.Directory(name); }
            catch (FileFaultException) { continue; }
            Walk(child, all, level + 1, depth, root, entries, ref truncated);
            // Truncation found deeper up the tree stops the siblings at every level above it.
            if (truncated)
            {
                return;
            }
        }
    }

    private static JsonObject Entry(string path, string type, long size) =>
        new() { ["path"] = path, ["type"] = type, ["size"] = size };

    public sealed record LoadedFile(long Size, byte[]? Content);

    /// <summary>
    /// One open of the file, so the probe and the read cannot be separated by a swapped file. A specialised
    /// file is reported by size alone, its contents are never taken off the disk.
    /// </summary>
    public static LoadedFile Load(WorkspaceRoot root, WorkspacePath target)
    {
        var missing = new ActionException(ActionErrorCode.NotFound, "Нет такого файла: " + target.Relative + ".");
        var (parent, name) = OpenParent(root, target);
        // A missing entry, the root itself and any non-regular file all give the same NotFound
        // error.
        if (name is null || Status(name, parent!, root, target) is not { IsRegularFile: true })
        {
            throw missing;
        }
        try
        {
            using var guarded = parent!.OpenRead(name);
            var size = guarded.Length;
            // The second argument tells IsText whether the 8192-byte probe already covers the
            // whole file.
            var probe = guarded.ReadPrefix(FileContent.ProbeLength);
            // The text test runs before the size limit, so a large binary file reports its size
            // instead of failing as too big.
            if (!FileContent.IsText(probe, size <= probe.Length))
            {
                return new LoadedFile(size, null); // not text: reported by size alone
            }
            // The limit is 50 MiB, which is 52,428,800 bytes.
            if (size > ReadLimit)
            {
                throw new FileFaultException(FileFault.TooBig, "файл слишком большой");
            }
            // ReadAll is given the limit again because the file can grow after Length was read.
            return new LoadedFile(size, guarded.ReadAll(ReadLimit));
        }
        catch (FileFaultException fault)
        {
            throw new ActionException(Failure(fault, root, target, parent!, name));
        }
    }

    /// <summary>
    /// Builds the result of reading out of a file got with <see cref="Load"/>. The chunk is cut by
    /// characters, not bytes, so a surrogate pair is never split in half.
    /// </summary>
    public static JsonObject ReadResponse(LoadedFile file, string path, long offset, long limit)
    {
        // A non-text file returns its size with empty text and no next offset.
        if (file.Content is not { } bytes)
        {
            return new JsonObject
            {
                ["ok"] = true,
                ["path"] = path,
                ["is_text"] = false,
                ["size"] = file.Size,
                ["text"] = "",
                ["offset"] = 0,
                ["returned"] = 0,
                ["next_offset"] = null,
                ["truncated"] = false
            };
        }
        var text = Encoding.UTF8.GetString(bytes);
        var length = UnicodeText.Count(text);
        // The offset is clamped to [0, length], so an offset past the end returns an empty chunk
        // with no next offset.
        var start = Math.Min(Math.Max(0, offset), length);
        // A zero or negative limit still returns one character.
        var take = Math.Max(1, limit);
        var from = UnicodeText.IndexAfter(text, 0, start);
        var to = UnicodeText.IndexAfter(text, from, take);
        var chunk = text[from..to];
        var returned = UnicodeText.Count(chunk);
        // Example: with 10 characters, offset 4 and limit 3, three are returned and next_offset is
        // 7. With offset 8 and limit 5, two are returned, next is 10, and next_offset is null.
        var next = start + returned;
        return new JsonObject
        {
            ["ok"] = true,
            ["path"] = path,
            ["is_text"] = true,
            ["size"] = bytes.Length,
            ["text"] = chunk,
            ["total_chars"] = length,
            ["offset"] = start,
            ["returned"] = returned,
            ["next_offset"] = next < length ? next : null,
            ["truncated"] = next < length
        };
    }

    /// <summary>
    /// The current contents of a file the AI is rewriting, for the rollback snapshot. The bytes are
    /// taken off an actually opened descriptor, so there is no window to swap something else in between.
    /// </summary>
    public static ActionOutcome<byte[]?> CurrentContent(WorkspaceRoot root, WorkspacePath target, int limit)
    {
        try
        {
            // A missing parent folder means the file did not exist, so the snapshot is null rather
            // than a failure.
            var (parent, name) = OpenParent(root, target, missingIsNull: true);
            if (parent is null || name is null)
            {
                return ActionOutcome<byte[]?>.Success(null);
            }
            if (Status(name, parent, root, target) is not { } status)
            {
                return ActionOutcome<byte[]?>.Success(null);
            }
            // A folder or special file is a failure instead of null, so it is never recorded as
            // absent and later overwritten on rollback.
            if (!status.IsRegularFile)
            {
                return ActionOutcome<byte[]?>.Failure(new ActionError(ActionErrorCode.PathInvalid,
                    "Это не обычный файл: " + target.Relative + ".", null));
            }
            try
            {
                using var guarded = parent.OpenRead(name);
                return ActionOutcome<byte[]?>.Success(guarded.ReadAll(limit));
            }
            catch (FileFaultException fault)
            {
                return ActionOutcome<byte[]?>.Failure(Failure(fault, root, target, parent, name));
            }
        }
        catch (ActionException error)
        {
            // Errors from path checks, including a symbolic link, come back as a failed outcome
            // instead of an exception.
            return ActionOutcome<byte[]?>.Failure(error.Error);
        }
    }

    /// <summary>String-path overload for the roll-back code, which holds only the relative path.</summary>
    public static ActionOutcome<byte[]?> CurrentContent(WorkspaceRoot root, string path, int limit)
    {
        try
        {
            var target = root.Resolve(path);
            return CurrentContent(root, target, limit);
        }
        catch (ActionException error)
        {
            return ActionOutcome<byte[]?>.Failure(error.Error);
        }
    }

    /// <summary>
    /// Writes the file, creating missing parent folders, returning the created parent folders in order.
    /// </summary>
    public static IReadOnlyList<string> Write(WorkspaceRoot root, WorkspacePath target, byte[] data)
    {
        // No components means the project root itself.
        if (target.Components.Count == 0)
        {
            throw new ActionException(ActionErrorCode.PathInvalid, "Нельзя записать файл на место самой папки: укажите имя файла.");
        }
        var name = target.Components[^1];
        // Passing true creates any missing parent folders; their names are returned at the end.
        var (directory, created) = root.OpenDirectory(target.Components.SkipLast(1).ToList(), true);
        // There is no write mode that leaves an existing file untouched: turning it into a folder or a
        // link would leave the next access in a broken state, so an unexpected type is refused up front.
        if (Status(name, directory, root, target) is { } existing && !existing.IsRegularFile)
        {
            throw new ActionException(ActionErrorCode.PathInvalid,
                "На месте файла каталог или особый файл: " + target.Relative + ".");
        }
        try
        {
            using var file = directory.OpenWrite(name);
            // A successful open is not enough: the open flags do not reject a directory, and a swap
            // between the name check and the open may have put one or a link in its place.
            if (!file.IsRegularFile)
            {
                throw new FileFaultException(FileFault.Invalid, "это не обычный файл");
            }
            // Truncation happens only after the type check, so a non-regular target is never
            // emptied. It also means shorter data leaves no old tail behind.
            file.Truncate();
            file.WriteAll(data);
        }
        catch (FileFaultException fault)
        {
            throw new ActionException(Failure(fault, root, target, directory, name));
        }
        // Each created folder is a list of names, joined here into a "/" path.
        return created.Select(names => string.Join("/", names)).ToList();
    }

    /// <summary>Puts a file's contents back where they were; the rollback content is a verbatim byte snapshot.</summary>
    public static void Restore(WorkspaceRoot root, string path, byte[] content)
    {
        var target = root.Resolve(path);
        Write(root, target, content);
    }

    /// <summary>Removes a file; <see langword="false"/> if it has already gone away.</summary>
    public static bool RemoveFile(WorkspaceRoot root, string path)
    {
        var target = root.Resolve(path);
        var (parent, name) = OpenParent(root, target, missingIsNull: true);
        // A missing parent folder or entry counts as already removed.
        if (parent is null || name is null || Status(name, parent, root, target) is not { } status)
        {
            return false;
        }
        if (!status.IsRegularFile)
        {
            throw new ActionException(ActionErrorCode.PathInvalid,
                "На месте файла теперь каталог или ссылка: " + target.Relative + ".");
        }
        try
        {
            parent.Remove(name, asDirectory: false);
        }
        catch (FileFaultException fault)
        {
            throw new ActionException(Failure(fault, root, target, parent, name));
        }
        return true;
    }

    /// <summary>Removes a folder the action itself created, if it is still there and still empty.</summary>
    public static void RemoveDirectoryIfEmpty(WorkspaceRoot root, string path)
    {
        // Any path or file-system error is swallowed, so tidying never fails the caller.
        try
        {
            var target = root.Resolve(path);
            var (parent, name) = OpenParent(root, target, missingIsNull: true);
            if (parent is null || name is null)
            {
                return;
            }
            // Here a link or a non-folder is skipped quietly, not refused as the Status helper
            // would.
            if (parent.Status(name) is not { IsDirectory: true })
            {
                return;
            }
            parent.Remove(name, asDirectory: true);
        }
        catch (Exception error) when (error is ActionException or FileFaultException)
        {
            // Nothing to tidy right now; the file operation itself has already succeeded.
        }
    }

    /// <summary>Total size of the project folder's regular files, for the space disk-usage report.</summary>
    public static long DiskUsage(WorkspaceRoot root)
    {
        long total = 0;
        Measure(root.OpenRoot(), ref total);
        return total;
    }

    private static void Measure(Descriptor directory, ref long total)
    {
        IReadOnlyList<string> listing;
        try { listing = directory.EntryNames(); }
        catch (FileFaultException) { return; }
        foreach (var name in listing)
        {
            try
            {
                if (directory.Status(name) is not { } status)
                {
                    continue;
                }
                // Only regular files add size; links and special files add nothing and are not
                // followed.
                if (status.IsRegularFile)
                {
                    total += status.Size;
                }
                else if (status.IsDirectory)
                {
                    // If the folder cannot be opened, the fault is caught below and that subtree
                    // is left out of the total.
                    Measure(directory.Directory(name), ref total); // links are not followed
                }
            }
            catch (FileFaultException)
            {
                // A file that went away while the size was being totalled is simply not counted.
            }
        }
    }

    /// <summary>The opened parent folder of the target and its last name; the root itself has no name.</summary>
    private static (Descriptor? Parent, string? Name) OpenParent(WorkspaceRoot root, WorkspacePath target)
    {
        if (target.Components.Count == 0)
        {
            return (root.OpenRoot(), null);
        }
        // Passing false means a missing parent folder raises an error and nothing is created.
        var parent = root.OpenDirectory(target.Components.SkipLast(1).ToList(), false).Item1;
        return (parent, target.Components[^1]);
    }

    /// <summary>As above, but a missing parent folder gives two nulls when <paramref name="missingIsNull"/> is set.</summary>
    private static (Descriptor? Parent, string? Name) OpenParent(WorkspaceRoot root, WorkspacePath target, bool missingIsNull)
    {
        try
        {
            return OpenParent(root, target);
        }
        catch (ActionException error) when (missingIsNull && error.Code == ActionErrorCode.NotFound)
        {
            // Only NotFound is turned into nulls; every other error still propagates.
            return (null, null);
        }
    }

    /// <summary>The status of an entry in its parent folder; a symbolic link in its place is refused.</summary>
    private static EntryStatus? Status(string name, Descriptor parent, WorkspaceRoot root, WorkspacePath target)
    {
        EntryStatus? status;
        try
        {
            status = parent.Status(name);
        }
        catch (FileFaultException fault)
        {
            throw new ActionException(root.Failure(fault, target.Components, parent, name));
        }
        // Status is taken without following links, so a link in the final position is caught here
        // even when it points inside the folder.
        if (status is { IsSymbolicLink: true })
        {
            throw new ActionException(ActionErrorCode.PathInvalid,
                "Путь проходит через символическую ссылку: " + target.Relative + ".");
        }
        return status;
    }

    private static ActionError Failure(FileFaultException error, WorkspaceRoot root, WorkspacePath target,
        Descriptor parent, string name)
    {
        // Only these two faults are named per file; the rest are mapped by the root from the full
        // path.
        switch (error.Fault)
        {
            case FileFault.TooBig:
                return new ActionError(ActionErrorCode.FileTooLarge, "Файл слишком большой: " + target.Relative + ".", null);
            case FileFault.IsDirectory:
                return new ActionError(ActionErrorCode.PathInvalid, "Это каталог, а не файл: " + target.Relative + ".", null);
            default:
                return root.Failure(error, target.Components, parent, name);
        }
    }
}
