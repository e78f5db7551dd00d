/*
 * Confines a command with integrity labels: each run gets its own low-labelled temporary
 * directory, package caches are redirected into a low-labelled service directory, and the
 * workspace is opened for low writing while ignored entries and read-guarded paths are sealed.
 * Labels are tracked per path in shared, reference-counted grants under one lock, so overlapping
 * runs reuse them and only the last holder's release restores the original label. Before any label
 * changes, the path and its original label are written to a journal file, which Recover replays to
 * undo labels left behind by runs that never closed. Each run's Lease gives its grants back; idle
 * grants then linger before being revoked, unless Release asked for revocation.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>песочница на метках целостности: запись — только то, что помечено</summary>
/// <param name="linger">держать доступ после окончания запуска (<c>null</c> — пять минут)</param>
internal sealed class LowIntegritySandbox(
    IIntegrityLabeler labeler, IPathPinner pinner, string journalPath, TimeSpan? linger = null) : ISandbox
{
    /// <summary>
    /// Used when the constructor gets null for linger; a zero or negative Linger makes CloseLocked
    /// revoke at once instead of waiting.
    /// </summary>
    public static readonly TimeSpan DefaultLinger = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Pairs each package-manager cache variable with its subfolder of the writable service
    /// directory, so those tools write their caches where the low-labelled process is allowed to
    /// write.
    /// </summary>
    private static readonly (string Variable, string Folder)[] CacheVariables =
    [
        ("npm_config_cache", "npm"),
        ("YARN_CACHE_FOLDER", "yarn"),
        ("PIP_CACHE_DIR", "pip"),
        ("NUGET_PACKAGES", "nuget-packages"),
        ("NUGET_HTTP_CACHE_PATH", "nuget-http"),
        ("GOCACHE", "go-build"),
        ("GOMODCACHE", "go-mod")
    ];

    /// <summary>доступ держится после окончания запуска</summary>
    public TimeSpan Linger { get; } = linger ?? DefaultLinger;

    /// <summary>
    /// Serialises every use of grants and of the journal: Confine, Release, Recover, lease closing
    /// and delayed revokes all take it.
    /// </summary>
    private readonly Lock gate = new();

    /// <summary>
    /// Keys are paths as passed in; on Windows they compare without case, so "C:\Work" and
    /// "c:\work" share one grant.
    /// </summary>
    private readonly Dictionary<string, Grant> grants =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public SandboxFacts Facts => SandboxFacts.LowIntegrity;

    /// <summary>
    /// Prepares one run: run directory, environment and grants. On any caught failure, everything
    /// acquired so far is handed back before the error leaves, so a failed call leaves no counted
    /// grant, pin or run directory behind.
    /// </summary>
    public SandboxedCommand Confine(SandboxConfiguration configuration, CommandSpec command)
    {
        lock (gate)
        {
            var acquired = new List<Grant>();
            var pins = new List<IDisposable>();
            string? run = null;
            try
            {
                // Only the first temporary directory is used; an empty list fails before anything
                // is created.
                var tmp = configuration.TemporaryDirectories.FirstOrDefault()
                    ?? throw new SandboxException("не задан временный каталог песочницы");

                // у каждого запуска свой временный каталог: бегущему детачед процессу нечем затереть вывод следующего
                var runDirectory = Path.Combine(tmp, "run-" + Guid.NewGuid().ToString("N"));
                run = runDirectory;
                Directory.CreateDirectory(runDirectory);
                // Both the parent and the run directory get the Low label, so the confined process
                // can write its temporary files there.
                Ensure(tmp, IntegrityLabel.Low, isDirectory: true);
                Ensure(runDirectory, IntegrityLabel.Low, isDirectory: true);

                // The copy compares keys case-insensitively, so an existing "Temp" or "tmp" is
                // overwritten rather than kept alongside.
                var environment = new Dictionary<string, string?>(command.Environment, StringComparer.OrdinalIgnoreCase)
                {
                    ["TEMP"] = runDirectory,
                    ["TMP"] = runDirectory,
                    ["PSModuleAnalysisCachePath"] = Path.Combine(runDirectory, "ps-module-cache")
                };
                // Only the first service directory is used; with none, the cache variables keep
                // whatever the command's environment already set.
                var service = configuration.WritableServiceDirectories.FirstOrDefault();
                if (service is not null)
                {
                    Directory.CreateDirectory(service);
                    Ensure(service, IntegrityLabel.Low, isDirectory: true);
                    foreach (var (variable, folder) in CacheVariables)
                        environment[variable] = Path.Combine(service, folder);
                }

                // Without an explicit HiddenRoot, the workspace itself is taken unless some
                // temporary directory lies inside it. For example, workspace C:\w with temp
                // C:\w\.tmp gives null, and no workspace grant is taken.
                var hidden = configuration.HiddenRoot
                    ?? (configuration.TemporaryDirectories.Any(each => PathTools.IsInside(configuration.Workspace, each))
                        ? null : configuration.Workspace);
                if (hidden is not null)
                {
                    // Write access is granted only when the hidden root is the workspace itself; a
                    // different root only gets its ignored entries sealed.
                    var whole = PathTools.SamePath(hidden, configuration.Workspace);
                    // An empty rule set is treated as none, so Acquire skips the walk and the
                    // journal write it would otherwise trigger.
                    var ignore = configuration.Ignore is { IsEmpty: false } ignored ? ignored : null;
                    acquired.Add(Acquire(hidden, false, whole, ignore, pins));
                }
                // Paths that don't exist are skipped; existing ones are sealed whole as guards.
                foreach (var path in configuration.ReadGuardedPaths)
                    if (Directory.Exists(path) || File.Exists(path))
                        acquired.Add(Acquire(path, true, false, null, pins));

                // The lease carries this run's grants, pins and run directory; disposing it gives
                // this run's share back.
                return new SandboxedCommand(
                    command with { Environment = environment, LowIntegrity = true },
                    new Lease(this, acquired, pins, run));
            }
            catch (Exception exception) when (exception is IntegrityLabelException or IOException or UnauthorizedAccessException or LocalStorageException)
            {
                // Undoes whatever was acquired before the failure, then reports label, file system
                // and storage errors as a SandboxException carrying the original message.
                CloseLocked(acquired, pins, run);
                throw new SandboxException("песочница не подготовлена: " + exception.Message);
            }
            catch (SandboxException)
            {
                CloseLocked(acquired, pins, run);
                throw;
            }
        }
    }

    /// <summary>
    /// With no workspace, every grant is released; with a workspace, only the non-guard grant for
    /// that same path. Grants still held by a run are only marked, and CloseLocked revokes them
    /// without lingering once their count reaches zero.
    /// </summary>
    public void Release(string? workspace = null)
    {
        lock (gate)
        {
            var workspaceOnly = workspace is null;
            // The values are copied first because Revoke removes entries from grants inside the
            // loop.
            foreach (var grant in grants.Values.ToList())
            {
                if (!workspaceOnly && grant.IsGuard)
                    continue;
                if (!workspaceOnly && !PathTools.SamePath(grant.Path, workspace))
                    continue;
                if (grant.Count == 0)
                    Revoke(grant);
                else
                    grant.RevokeWhenIdle = true;
            }
        }
    }

    /// <summary>
    /// Restores every journalled path unless a live grant currently has its labels applied. The
    /// journal is then rewritten from the live grants, which drops the restored entries.
    /// </summary>
    public void Recover()
    {
        lock (gate)
        {
            foreach (var (path, original) in ReadJournal())
            {
                if (grants.TryGetValue(path, out var grant) && grant.Applied)
                    continue;
                Restore(path, original);
            }
            TryWriteJournal();
        }
    }

    /// <summary>
    /// Same as Release with no workspace: every grant is released.
    /// </summary>
    public void Dispose() => Release();

    /// <summary>
    /// Takes one reference on the grant for path, creating the grant from the path's current label.
    /// A guard seals the whole tree. A writable grant labels the root Low and walks the tree.
    /// Ignore rules seal hidden entries. Work an earlier holder already did is not repeated.
    /// </summary>
    private Grant Acquire(string path, bool isGuard, bool writable, IgnoreRules? ignore, List<IDisposable> pins)
    {
        // путь ещё открыт на запись прошлым запуском, а теперь нужен без записи: сперва снять его метки
        if (grants.TryGetValue(path, out var already) && !writable && already is { Writable: true, Count: 0 })
            Revoke(already);
        // A path carrying a label outside the sandbox's own set is refused before any grant is
        // recorded.
        if (!grants.TryGetValue(path, out var grant))
        {
            var current = labeler.Get(path);
            if (current == IntegrityLabel.Other)
                throw new SandboxException($"у «{path}» своя метка целостности, песочница её не меняет");
            grant = grants[path] = new Grant { Path = path, IsGuard = isGuard, Original = current };
        }
        grant.Count++;
        // Bumping Version cancels any delayed revoke that CloseLocked scheduled for this grant,
        // because RevokeIfIdle compares against the version it captured.
        grant.Version++;
        try
        {
            var newlyWritable = writable && !grant.Writable;
            var newlyGuarded = isGuard && !grant.Applied;
            // Applied is set and the journal written before any label changes, so a crash partway
            // through still leaves the original label on record for Recover. Ignore-only
            // acquisitions journal too, because sealing changes labels.
            if (!grant.Applied && (newlyWritable || newlyGuarded || ignore is not null))
            {
                grant.Applied = true;
                WriteJournal();
            }
            // Writable only accumulates until a revoke. This is why Acquire first revokes an idle
            // writable grant when a read-only one is wanted.
            grant.Writable |= writable;
            // Guards return here and never receive Low labels or a walk.
            if (isGuard)
            {
                if (newlyGuarded)
                    Seal(path, Directory.Exists(path));
                return grant;
            }
            if (newlyWritable)
                Ensure(path, IntegrityLabel.Low, isDirectory: true);
            // For example, a second writable run on the same workspace with no ignore rules does
            // no walk and only adds to the count; with rules, the walk reruns to seal and pin for
            // this run.
            if (newlyWritable || ignore is not null)
                Walk(path, [], newlyWritable, ignore, pins);
            return grant;
        }
        catch
        {
            // Drops this call's reference; if it was the only holder, the labels are restored and
            // the grant is removed.
            grant.Count--;
            if (grant.Count == 0)
                Revoke(grant);
            throw;
        }
    }

    /// <summary>
    /// Called by Lease.Dispose, which runs outside the lock.
    /// </summary>
    private void Close(List<Grant> acquired, List<IDisposable> pins, string? runDirectory)
    {
        lock (gate) CloseLocked(acquired, pins, runDirectory);
    }

    /// <summary>
    /// Pins are disposed before any labels are restored. The run directory is deleted on a
    /// best-effort basis: a locked file leaves it in place. Each grant loses one reference; at zero
    /// it is revoked now if it was flagged or Linger is not positive, and otherwise a delayed
    /// revoke is scheduled.
    /// </summary>
    private void CloseLocked(List<Grant> acquired, List<IDisposable> pins, string? runDirectory)
    {
        foreach (var pin in pins)
            pin.Dispose();
        pins.Clear();

        if (runDirectory is not null)
            try { Directory.Delete(runDirectory, recursive: true); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        foreach (var grant in acquired)
        {
            grant.Count--;
            if (grant.Count > 0)
                continue;
            if (grant.RevokeWhenIdle || Linger <= TimeSpan.Zero)
            {
                Revoke(grant);
                continue;
            }
            // Marks this scheduled revoke. For example, closing moves Version from 3 to 4 and the
            // delay captures 4; a new run then makes it 5, so RevokeIfIdle(grant, 4) does nothing.
            var version = ++grant.Version;
            _ = Task.Delay(Linger).ContinueWith(_ => RevokeIfIdle(grant, version), TaskScheduler.Default);
        }
        acquired.Clear();
    }

    /// <summary>
    /// The path must also still map to this very object, since after a revoke and re-acquire a new
    /// Grant may hold the path.
    /// </summary>
    private void RevokeIfIdle(Grant grant, int version)
    {
        lock (gate)
        {
            if (grant.Count == 0 && grant.Version == version
                && grants.TryGetValue(grant.Path, out var current) && ReferenceEquals(current, grant))
                Revoke(grant);
        }
    }

    /// <summary>защищённая песочницей метка уходит только с пометки песочницы</summary>
    private void Revoke(Grant grant)
    {
        // Restores only when labels were applied; otherwise this grant changed nothing on disk.
        if (grant.Applied)
            Restore(grant.Path, grant.Original);
        grant.Applied = false;
        grant.Writable = false;
        grant.RevokeWhenIdle = false;
        grants.Remove(grant.Path);
        // A failed write is ignored here, which leaves the old entry in the journal for a later
        // Recover.
        TryWriteJournal();
    }

    /// <summary>обход дерева: можно писать низко, «.zenviviaignore»-правила заперты, сам файл правил — прочитан</summary>
    private void Walk(string directory, List<string> names, bool labelLow, IgnoreRules? ignore, List<IDisposable> pins)
    {
        // names holds the path segments below the walk root; joined with "/", ["src","bin"]
        // becomes "src/bin" for rule matching.
        foreach (var entry in Entries(directory))
        {
            var isDirectory = entry.Attributes.HasFlag(FileAttributes.Directory);
            var relative = names.Append(entry.Name).ToList();
            // A hidden entry is sealed together with everything below it and pinned, and the walk
            // does not descend into it.
            if (ignore?.IsHidden(string.Join("/", relative), isDirectory) is true)
            {
                Seal(entry.FullName, isDirectory);
                pins.Add(pinner.Pin(entry.FullName, isDirectory));
                continue;
            }
            // Only the rules file at the walk root, matched after IgnoreRules.Fold, is labelled
            // Guarded and pinned; deeper files with that name are treated as ordinary entries.
            if (names.Count == 0 && IgnoreRules.Fold(entry.Name) == ".zenviviaignore")
            {
                Ensure(entry.FullName, IntegrityLabel.Guarded, isDirectory);
                pins.Add(pinner.Pin(entry.FullName, isDirectory));
                continue;
            }
            if (labelLow)
                try { Ensure(entry.FullName, IntegrityLabel.Low, isDirectory); } catch (IntegrityLabelException) { }
            if (isDirectory)
                Walk(entry.FullName, relative, labelLow, ignore, pins);
        }
    }

    /// <summary>
    /// Labels the path Sealed and, for a directory, everything below it, depth first.
    /// </summary>
    private void Seal(string path, bool isDirectory)
    {
        Ensure(path, IntegrityLabel.Sealed, isDirectory);
        if (!isDirectory)
            return;
        foreach (var entry in Entries(path))
            Seal(entry.FullName, entry.Attributes.HasFlag(FileAttributes.Directory));
    }

    /// <summary>
    /// Reading first avoids rewriting a label that already matches.
    /// </summary>
    private void Ensure(string path, IntegrityLabel wanted, bool isDirectory)
    {
        if (labeler.Get(path) != wanted)
            labeler.Set(path, wanted, isDirectory);
    }

    /// <summary>
    /// Missing paths are skipped, and a current Other label is left alone. A sandbox label is set
    /// back; any other original clears the label. Errors on the path itself are ignored, so the
    /// tree below is still cleaned.
    /// </summary>
    private void Restore(string path, IntegrityLabel original)
    {
        var isDirectory = Directory.Exists(path);
        if (!isDirectory && !File.Exists(path))
            return;
        try
        {
            var current = labeler.Get(path);
            if (current != original && current != IntegrityLabel.Other)
            {
                if (original is IntegrityLabel.Low or IntegrityLabel.Guarded or IntegrityLabel.Sealed)
                    labeler.Set(path, original, isDirectory);
                else
                    labeler.Clear(path);
            }
        }
        catch (IntegrityLabelException) { }

        if (isDirectory)
            ClearInside(path, original);
    }

    /// <summary>снимает внутри дерева метки песочницы, отличные от унаследованной</summary>
    private void ClearInside(string directory, IntegrityLabel inherited)
    {
        foreach (var entry in Entries(directory))
        {
            try
            {
                var current = labeler.Get(entry.FullName);
                // For example, with an inherited None, every Low, Guarded or Sealed label below is
                // cleared; labels equal to the inherited one stay.
                if (current != inherited && current is IntegrityLabel.Low or IntegrityLabel.Guarded or IntegrityLabel.Sealed)
                    labeler.Clear(entry.FullName);
            }
            catch (IntegrityLabelException) { }
            if (entry.Attributes.HasFlag(FileAttributes.Directory))
                ClearInside(entry.FullName, inherited);
        }
    }

    /// <summary>
    /// Reparse points are left out, so walks, seals and clears stay inside the tree; an unreadable
    /// directory yields an empty list instead of an error.
    /// </summary>
    private static List<FileSystemInfo> Entries(string directory)
    {
        try
        {
            return new DirectoryInfo(directory).EnumerateFileSystemInfos()
                .Where(entry => !entry.Attributes.HasFlag(FileAttributes.ReparsePoint)).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    // --- журнал открытых меток: после аварийного закрытия их надо найти и снять ---

    private static string Name(IntegrityLabel label) => label switch
    {
        IntegrityLabel.Low => "low",
        IntegrityLabel.Guarded => "guarded",
        IntegrityLabel.Sealed => "sealed",
        IntegrityLabel.Other => "other",
        _ => "none"
    };

    /// <summary>
    /// The inverse of Name. Anything unknown or missing reads as None, which Restore turns into
    /// clearing the label.
    /// </summary>
    private static IntegrityLabel Parse(string? name) => name switch
    {
        "low" => IntegrityLabel.Low,
        "guarded" => IntegrityLabel.Guarded,
        "sealed" => IntegrityLabel.Sealed,
        "other" => IntegrityLabel.Other,
        _ => IntegrityLabel.None
    };

    /// <summary>
    /// Entries without a path are dropped; a missing "entries" array or a storage error gives an
    /// empty list.
    /// </summary>
    private List<(string Path, IntegrityLabel Original)> ReadJournal()
    {
        try
        {
            var array = LocalStorage.Read(journalPath, node => Json.At(node, "entries") as JsonArray) ?? [];
            return array
                .Where(entry => Json.Str(Json.At(entry, "path")) is not null)
                .Select(entry => (Json.Str(Json.At(entry, "path"))!, Parse(Json.Str(Json.At(entry, "original")))))
                .ToList();
        }
        catch (LocalStorageException)
        {
            return [];
        }
    }

    /// <summary>
    /// Records only applied grants and replaces the whole journal. Errors propagate, so Acquire
    /// fails before touching any label when the journal cannot be written.
    /// </summary>
    private void WriteJournal()
    {
        var entries = grants.Values.Where(grant => grant.Applied)
            .Select(grant => (JsonNode)new JsonObject { ["path"] = grant.Path, ["original"] = Name(grant.Original) });
        var document = new JsonObject { ["entries"] = new JsonArray([.. entries]) };
        LocalStorage.Write(document, journalPath);
    }

    private void TryWriteJournal()
    {
        try { WriteJournal(); } catch (LocalStorageException) { }
    }

    /// <summary>метка пути, пока ей пользуются запуски</summary>
    private sealed class Grant
    {
        public required string Path { get; init; }
        public required bool IsGuard { get; init; }
        public required IntegrityLabel Original { get; init; }
        /// <summary>
        /// Number of runs currently holding this grant.
        /// </summary>
        public int Count;
        /// <summary>
        /// Changes on each acquire and on each scheduled linger; it identifies which delayed revoke
        /// is still valid.
        /// </summary>
        public int Version;
        /// <summary>
        /// Labels may have changed and the path is journalled with its original label.
        /// </summary>
        public bool Applied;
        public bool Writable;
        /// <summary>
        /// Set by Release while the grant is held, so the last close revokes it instead of
        /// lingering.
        /// </summary>
        public bool RevokeWhenIdle;
    }

    /// <summary>владеет открытыми метками запуска и отдаёт их при закрытии</summary>
    private sealed class Lease(LowIntegritySandbox owner, List<Grant> grants, List<IDisposable> pins, string? runDirectory) : IDisposable
    {
        private int closed;

        public void Dispose()
        {
            // closed flips from 0 to 1 only once, so repeated or concurrent disposal gives the
            // grants back a single time.
            if (Interlocked.Exchange(ref closed, 1) == 0)
                owner.Close(grants, pins, runDirectory);
        }
    }
}
