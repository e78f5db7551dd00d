/*
 * Holds the state behind a workspace file browser: a lazily loaded directory tree, one open file
 * read in pages, an edit and save cycle, a bounded project search, and a new-file form. Directory
 * listings are cached per path, with "" as the root, and Rows walks that cache through expanded
 * folders to build flat rows. Opening a file resets its state and reads page 0; editing first
 * needs the whole text, and saving re-reads the file and compares it with Text before writing.
 * Unsaved edits route selecting or closing through an Unsaved sheet that ResolveUnsavedAsync
 * settles. Search walks directories breadth-first, and a generation counter lets ResetSearch or a
 * newer search make an older one quit.
 */
using System.Globalization;
using System.Text;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

public sealed partial class WorkspaceFilesModel : ProjectsObservable
{
    /// <summary>
    /// These bound a single SearchAsync run: directories listed, files inspected and results
    /// collected. Reaching any of them ends the walk and marks the search as not covering every
    /// file.
    /// </summary>
    public const int SearchDirectoryLimit = 50, SearchFileLimit = 300, SearchResultLimit = 100;

    private readonly ProjectsHub hub;
    /// <summary>
    /// Listing state per directory path, with ordinal keys. A missing key means the directory was
    /// never requested, and Rows shows it the same way as Loading.
    /// </summary>
    private readonly Dictionary<string, DirectoryState> directories = new(StringComparer.Ordinal);
    /// <summary>
    /// Folders shown open. This is independent of whether their listing is cached, and RefreshAsync
    /// reloads every folder in it.
    /// </summary>
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);

    private bool isAgentRunning;
    private bool isRefreshing;
    private string? selectedPath;
    private string text = "";
    private bool isBinary;
    private int? totalChars;
    /// <summary>
    /// Offset of the next unread page of the open file. Null means the whole file is in Text
    /// (IsFullyLoaded).
    /// </summary>
    private int? nextOffset;
    private bool isLoadingFile;
    /// <summary>
    /// Path of the file read that currently owns IsLoadingFile, so that a read finishing late does
    /// not clear the flag set by a newer read.
    /// </summary>
    private string? loadingPath;
    private string? fileError;
    private bool isEditing;
    private string editText = "";
    private bool isSaving;
    private string? saveError;
    private string? feedback;
    private bool wrapsLines;
    private string searchQuery = "";
    private bool searchesContent;
    private IReadOnlyList<FileSearchResult>? searchResults;
    private string searchNote = "";
    private bool isSearching;
    private FilesSheet? sheet;
    private string newFilePath = "";
    private string newFileText = "";
    private string? newFileError;
    private bool isCreating;

    public WorkspaceFilesModel(string workspaceId, ProjectsHub hub)
    {
        WorkspaceId = workspaceId;
        this.hub = hub;
        Root = hub;
    }

    public string WorkspaceId { get; }

    public bool IsAgentRunning { get => isAgentRunning; set => Change(ref isAgentRunning, value); }
    public IReadOnlyDictionary<string, DirectoryState> Directories => directories;
    public IReadOnlySet<string> Expanded => expanded;
    public bool IsRefreshing { get => isRefreshing; private set => Change(ref isRefreshing, value); }
    public string? SelectedPath { get => selectedPath; private set => Change(ref selectedPath, value); }
    public string Text { get => text; private set => Change(ref text, value); }
    public bool IsBinary { get => isBinary; private set => Change(ref isBinary, value); }
    public int? TotalChars { get => totalChars; private set => Change(ref totalChars, value); }
    public int? NextOffset { get => nextOffset; private set => Change(ref nextOffset, value); }
    public bool IsLoadingFile { get => isLoadingFile; private set => Change(ref isLoadingFile, value); }
    public string? FileError { get => fileError; private set => Change(ref fileError, value); }
    public bool IsEditing { get => isEditing; private set => Change(ref isEditing, value); }
    public string EditText { get => editText; set => Change(ref editText, value); }
    public bool IsSaving { get => isSaving; private set => Change(ref isSaving, value); }
    public string? SaveError { get => saveError; private set => Change(ref saveError, value); }
    public string? Feedback { get => feedback; private set => Change(ref feedback, value); }
    public bool WrapsLines { get => wrapsLines; set => Change(ref wrapsLines, value); }
    public string SearchQuery { get => searchQuery; set => Change(ref searchQuery, value); }
    public bool SearchesContent { get => searchesContent; set => Change(ref searchesContent, value); }
    public IReadOnlyList<FileSearchResult>? SearchResults { get => searchResults; private set => Change(ref searchResults, value); }
    public string SearchNote { get => searchNote; private set => Change(ref searchNote, value); }
    public bool IsSearching { get => isSearching; private set => Change(ref isSearching, value); }
    public FilesSheet? Sheet { get => sheet; set => Change(ref sheet, value); }
    public string NewFilePath { get => newFilePath; set => Change(ref newFilePath, value); }
    public string NewFileText { get => newFileText; set => Change(ref newFileText, value); }
    public string? NewFileError { get => newFileError; private set => Change(ref newFileError, value); }
    public bool IsCreating { get => isCreating; private set => Change(ref isCreating, value); }

    private INeurocodeApi Code => hub.Services.Code;

    /// <summary>
    /// Rebuilt from scratch on every get by a depth-first walk from the root, so it always mirrors
    /// the current cache and expanded set.
    /// </summary>
    public RowList<TreeRow> Rows
    {
        get
        {
            var result = new List<TreeRow>();
            AppendRows("", 0, result);
            return RowList.Of(result);
        }
    }

    /// <summary>
    /// Emits the rows for one directory at the given depth, and recurses into each open
    /// subdirectory right after that subdirectory's row. Example: root holds "src", "src" is
    /// expanded and its listing holds "src/a.cs", which gives src at level 0 and then src/a.cs at
    /// level 1. A missing or loading listing yields a single note row, and a failure yields a
    /// failure row whose text gets a prefix only at the root.
    /// </summary>
    private void AppendRows(string directory, int level, List<TreeRow> result)
    {
        var state = directories.GetValueOrDefault(directory);
        if (state is null or DirectoryState.Loading)
        {
            result.Add(TreeRow.Note($"note:{directory}", directory, level, "Загружаем…"));
            return;
        }
        if (state is DirectoryState.Failed failed)
        {
            result.Add(TreeRow.Failure(directory, level, level == 0 ? "Дерево недоступно: " + failed.Message : failed.Message));
            return;
        }
        // Any other state kind adds no rows.
        if (state is not DirectoryState.Loaded loaded)
            return;

        var tree = loaded.Tree;
        // An empty listing gets a note: a longer hint at the root and a short one inside folders.
        // It then still reaches the truncation check below.
        if (tree.Entries.Count == 0)
        {
            result.Add(TreeRow.Note(
                "note:" + directory,
                directory,
                level,
                level == 0 ? "Файлов пока нет. Попросите агента создать проект или загрузить репозиторий." : "пусто"));
        }
        foreach (var entry in tree.Entries)
        {
            if (entry.IsDirectory)
            {
                var open = expanded.Contains(entry.Path);
                // The last argument carries WorkspaceRules.IsExpandable for the path. ToggleAsync
                // refuses to open a folder for which it is false.
                result.Add(TreeRow.Directory(entry.Path, level, open, WorkspaceRules.IsExpandable(entry.Path)));
                // An open folder with no cached state recurses into the missing-state branch and
                // shows a loading note under its row.
                if (open)
                    AppendRows(entry.Path, level + 1, result);
            }
            else
            {
                result.Add(TreeRow.File(entry.Path, level, entry.Size));
            }
        }
        // The id prefix "truncated:" keeps this row distinct from the "note:" row the same
        // directory can have.
        if (tree.IsTruncated)
            result.Add(TreeRow.Note("truncated:" + directory, directory, level, "Показаны не все элементы"));
    }

    /// <summary>
    /// Any cached root state, a Failed one included, blocks this call. RefreshAsync is what reloads
    /// the root after it has failed.
    /// </summary>
    public async Task LoadRootAsync()
    {
        if (directories.ContainsKey(""))
            return;
        await LoadAsync("");
    }

    public async Task LoadAsync(string directory)
    {
        // The placeholder is set only for a directory never seen before. On a reload, the previous
        // Loaded or Failed state stays visible until the new result replaces it.
        if (!directories.ContainsKey(directory))
            Put(directory, new DirectoryState.Loading());
        try
        {
            var loadedDirectory = directory;
            var tree = await Code.TreeAsync(WorkspaceId, directory);
            Put(loadedDirectory, new DirectoryState.Loaded(tree));
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            var fallback = directory.Length == 0 ? "машина не отвечает" : "не удалось прочитать каталог";
            Put(directory, new DirectoryState.Failed(ProjectsFailures.FailureText(failure, fallback)));
        }
    }

    /// <summary>
    /// The dictionary does not go through Change, so every state write is followed by an explicit
    /// notification.
    /// </summary>
    private void Put(string directory, DirectoryState state)
    {
        directories[directory] = state;
        Changed();
    }

    /// <summary>
    /// Collapsing keeps the cached listing, so reopening shows it at once. Only a folder never
    /// loaded triggers a request when opened.
    /// </summary>
    public async Task ToggleAsync(string directory)
    {
        if (!WorkspaceRules.IsExpandable(directory))
            return;
        if (expanded.Remove(directory))
        {
            Changed();
            return;
        }
        expanded.Add(directory);
        Changed();
        if (!directories.ContainsKey(directory))
            await LoadAsync(directory);
    }

    /// <summary>
    /// Does nothing before the first load, and a call made while a refresh is running returns at
    /// once. It reloads the root first and then each expanded folder in ordinal order, one after
    /// another, including folders hidden under a collapsed parent.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (IsRefreshing || directories.Count == 0)
            return;
        IsRefreshing = true;
        try
        {
            var folders = new List<string> { "" };
            folders.AddRange(expanded.Order(StringComparer.Ordinal));
            foreach (var folder in folders.ToArray())
                await LoadAsync(folder);
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Compared against Text, which holds the full file once editing has started.
    /// </summary>
    public bool IsDirty => IsEditing && EditText != Text;
    public bool IsFullyLoaded => NextOffset is null;
    public bool CanEdit => SelectedPath is not null && !IsBinary && FileError is null && !IsLoadingFile;

    /// <summary>
    /// Reselecting the open file does nothing. With unsaved edits, the target path goes into the
    /// Unsaved sheet, and ResolveUnsavedAsync opens it after the user decides.
    /// </summary>
    public async Task SelectAsync(string path)
    {
        if (path == SelectedPath)
            return;
        if (IsDirty)
        {
            Sheet = new FilesSheet.Unsaved(path);
            return;
        }
        await OpenAsync(path);
    }

    /// <summary>
    /// Drops every piece of the previous file's state, edits included. SelectAsync, ReloadFileAsync
    /// and ResolveUnsavedAsync check or settle IsDirty before getting here.
    /// </summary>
    private async Task OpenAsync(string path)
    {
        SelectedPath = path;
        Text = "";
        IsBinary = false;
        TotalChars = null;
        NextOffset = null;
        FileError = null;
        SaveError = null;
        Feedback = null;
        IsEditing = false;
        EditText = "";
        await LoadPageAsync(0);
    }

    public async Task ReloadFileAsync()
    {
        var path = SelectedPath;
        // Refused while dirty, so a reload cannot overwrite unsaved edits.
        if (path is null || IsDirty)
            return;
        await OpenAsync(path);
    }

    public async Task LoadMoreAsync()
    {
        if (NextOffset is not { } offset)
            return;
        await LoadPageAsync(offset);
    }

    private async Task LoadPageAsync(int offset)
    {
        var path = SelectedPath;
        // Only one page read of a file runs at a time. A call made while one of the same file is in
        // flight returns without reading.
        if (path is null || IsLoadingFile && loadingPath == path)
            return;
        loadingPath = path;
        IsLoadingFile = true;
        try
        {
            // Reads at most FilePageLimit characters starting at offset.
            var page = await Code.ReadFileAsync(WorkspaceId, path, offset, WorkspaceRules.FilePageLimit);
            // If the user picked another file during the await, this page is dropped. The finally
            // block then leaves the newer read's flag alone.
            if (path != SelectedPath)
                return;
            // The returned offset must match the requested one, and the next offset must move
            // forward. Example: a read at 4000 that reports NextOffset 4000 fails with Range
            // instead of letting LoadMoreAsync request the same page forever. Text keeps what it
            // had before.
            if (page.Offset is { } returnedOffset && returnedOffset != offset)
                throw new FileFailureException(FileFailure.Range);
            if (page.NextOffset is { } regressed && regressed <= offset)
                throw new FileFailureException(FileFailure.Range);
            IsBinary = !page.IsText;
            // Page 0 replaces the text; each later page is appended to what is already shown.
            Text = offset == 0 ? page.Text : Text + page.Text;
            TotalChars = page.TotalChars;
            NextOffset = page.NextOffset;
            FileError = null;
        }
        catch (FileFailureException failure)
        {
            // The exception's message is shown as the file error unchanged.
            FileError = failure.Message!;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            FileError = ProjectsFailures.FailureText(failure, "Не удалось прочитать файл");
        }
        finally
        {
            // A read of another file started meanwhile still holds the flag.
            if (loadingPath == path)
                IsLoadingFile = false;
        }
    }

    /// <summary>
    /// Reads a file page by page from offset 0 until NextOffset is null and returns the joined
    /// text. It fails on a non-text page, a mismatched offset, a total over FileEditLimit, or a
    /// next offset that does not advance. It touches no model state, so StartEditingAsync and
    /// SaveAsync can both use it.
    /// </summary>
    private async Task<string> ReadCompleteAsync(string path)
    {
        var result = new StringBuilder();
        int offset = 0;
        while (true)
        {
            var page = await Code.ReadFileAsync(WorkspaceId, path, offset, WorkspaceRules.FilePageLimit);
            if (!page.IsText)
                throw new FileFailureException(FileFailure.Unavailable);
            if (page.Offset is { } returnedOffset && returnedOffset != offset)
                throw new FileFailureException(FileFailure.Range);
            result.Append(page.Text);
            // The size check runs after each append, so the page that crosses the limit is what
            // causes the rejection.
            if (result.Length > WorkspaceRules.FileEditLimit)
                throw new FileFailureException(FileFailure.TooLarge);
            if (page.NextOffset is not { } next)
                return result.ToString();
            if (next <= offset)
                throw new FileFailureException(FileFailure.Incomplete);
            offset = next;
        }
    }

    /// <summary>
    /// A partly loaded file is fetched in full first, under the loading flag, so LoadPageAsync
    /// calls for the same path return meanwhile. Failures go to SaveError and not FileError, which
    /// keeps the partial view readable.
    /// </summary>
    public async Task StartEditingAsync()
    {
        if (!CanEdit || IsEditing || SelectedPath is not { } path)
            return;
        SaveError = null;
        Feedback = null;
        if (!IsFullyLoaded)
        {
            loadingPath = path;
            IsLoadingFile = true;
            try
            {
                var full = await ReadCompleteAsync(path);
                // The user moved to another file during the read, so editing does not start.
                if (path != SelectedPath)
                    return;
                Text = full;
                NextOffset = null;
            }
            catch (FileFailureException failure)
            {
                SaveError = failure.Message;
                return;
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                SaveError = ProjectsFailures.FailureText(failure, "Не удалось загрузить файл целиком");
                return;
            }
            finally
            {
                if (loadingPath == path)
                    IsLoadingFile = false;
            }
        }
        // The buffer starts as a copy of Text, so IsDirty stays false until the user types.
        EditText = Text;
        IsEditing = true;
    }

    /// <summary>
    /// Text and Feedback are kept, so the last loaded content stays on screen.
    /// </summary>
    public void CancelEditing()
    {
        IsEditing = false;
        EditText = "";
        SaveError = null;
    }

    /// <summary>
    /// Returns true only after a write. It checks that the agent is idle, re-reads the whole file
    /// and requires it to equal Text, the content editing started from, before writing. Example: if
    /// Text is "a" and the file now holds "ab", a Changed failure is raised and the edits stay in
    /// EditText.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        if (!IsEditing || SelectedPath is not { } path || IsSaving)
            return false;
        IsSaving = true;
        SaveError = null;
        Feedback = null;
        try
        {
            var workspace = await Code.WorkspaceAsync(WorkspaceId);
            if (workspace.IsRunning)
            {
                SaveError = "Агент выполняет задачу. Дождитесь завершения перед сохранением.";
                return false;
            }
            var current = await ReadCompleteAsync(path);
            if (current != Text)
                throw new FileFailureException(FileFailure.Changed);
            var edited = EditText;
            await Code.WriteFileAsync(WorkspaceId, path, edited);
            // After the write, Text holds the saved content and TotalChars its length. NextOffset
            // is already null from StartEditingAsync.
            Text = edited;
            TotalChars = edited.Length;
            IsEditing = false;
            EditText = "";
            Feedback = "Сохранено";
            return true;
        }
        catch (FileFailureException failure)
        {
            SaveError = failure.Message;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            SaveError = ProjectsFailures.FailureText(failure, "Не удалось сохранить файл");
        }
        finally
        {
            IsSaving = false;
        }
        return false;
    }

    /// <summary>
    /// A null target in the Unsaved sheet means the file closes once the user resolves the sheet.
    /// </summary>
    public void CloseFile()
    {
        if (IsDirty)
            Sheet = new FilesSheet.Unsaved(null);
        else
            ClearFile();
    }

    private void ClearFile()
    {
        SelectedPath = null;
        Text = "";
        IsEditing = false;
        EditText = "";
        FileError = null;
        SaveError = null;
        Feedback = null;
    }

    /// <summary>
    /// If a save fails, the sheet closes and the current file stays in edit mode with SaveError
    /// set. Discarding cancels the edit first, and then the file opens the next path or closes when
    /// next is null.
    /// </summary>
    public async Task ResolveUnsavedAsync(string? next, bool saving)
    {
        if (saving)
        {
            if (!await SaveAsync())
            {
                Sheet = null;
                return;
            }
        }
        else
        {
            CancelEditing();
        }
        Sheet = null;
        if (next != null)
            await OpenAsync(next);
        else
            ClearFile();
    }

    public void NoteCopied() => Feedback = "Скопировано";

    /// <summary>
    /// Matches file names only among listings already cached, with no requests. Both sides are
    /// folded before an ordinal substring test, and the paths are deduplicated and sorted. It stays
    /// empty in content mode, which needs file reads.
    /// </summary>
    public IReadOnlyList<FileSearchResult> LoadedMatches
    {
        get
        {
            var needle = ProjectsText.Folded(SearchQuery.Trim());
            if (needle.Length == 0 || SearchesContent)
                return [];
            return directories.Values
                .OfType<DirectoryState.Loaded>()
                .SelectMany(state => state.Tree.Entries)
                .Where(entry => entry.IsFile && ProjectsText.Folded(entry.Path).Contains(needle, StringComparison.Ordinal))
                .Select(entry => entry.Path)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .Select(path => new FileSearchResult(path))
                .ToArray();
        }
    }

    /// <summary>
    /// Results of a search that has run take precedence. Otherwise local matches show while the
    /// query is not blank, and a blank query gives null. ResetSearch clears SearchResults to return
    /// to local matches.
    /// </summary>
    public IReadOnlyList<FileSearchResult>? DisplayedResults
    {
        get => SearchResults ?? (SearchQuery.Trim().Length == 0 ? null : LoadedMatches);
    }

    /// <summary>
    /// A search note takes precedence, then the content-mode hint, then a hint that depends on
    /// whether any loaded file matches.
    /// </summary>
    public string SearchHint
    {
        get
        {
            return SearchNote.Length > 0
                ? SearchNote
                : SearchesContent
                    ? "Enter — поиск в тексте файлов"
                    : LoadedMatches.Count == 0
                        ? "Enter — искать во всём проекте"
                        : "Загруженные файлы";
        }
    }

    /// <summary>
    /// Bumped by every ResetSearch and SearchAsync. A running search compares its captured value
    /// after each await and returns silently once it differs, leaving the fields to whichever call
    /// bumped it.
    /// </summary>
    private int searchGeneration;
    /// <summary>
    /// Checked by the search loops. A stopped search still publishes the results found so far.
    /// </summary>
    private bool isStopRequested;

    public void ResetSearch()
    {
        searchGeneration++;
        isStopRequested = false;
        SearchResults = null;
        SearchNote = "";
        IsSearching = false;
    }

    /// <summary>
    /// Only sets the flag. The search notices it at its next check, which can come after a request
    /// in flight completes.
    /// </summary>
    public void CancelSearch() => isStopRequested = true;

    /// <summary>
    /// Walks directories breadth-first from the root. Each listing enqueues its expandable
    /// subfolders, and its files are matched either by name or by the text of their first page. The
    /// counter unfinished gathers every reason the results may miss a file: truncated listings,
    /// skipped files, failed reads and unread remainders.
    /// </summary>
    public async Task SearchAsync()
    {
        var needle = ProjectsText.Folded(SearchQuery.Trim());
        if (needle.Length == 0 || IsSearching)
            return;
        searchGeneration++;
        var generation = searchGeneration;
        isStopRequested = false;
        IsSearching = true;
        SearchResults = [];
        SearchNote = "Поиск…";
        // Starts at the root, and the FIFO order searches shallow folders before deeper ones.
        var queue = new Queue<string>([""]);
        var results = new List<FileSearchResult>();
        int inspectedDirectories = 0, inspectedFiles = 0, unfinished = 0;
        bool failedDirectory = false;

        while (queue.Count > 0 && inspectedDirectories < SearchDirectoryLimit && inspectedFiles < SearchFileLimit && results.Count < SearchResultLimit && !isStopRequested)
        {
            var directory = queue.Dequeue();
            // A listing that comes back null ends the whole search as failed instead of skipping
            // that directory.
            var tree = await Attempt.OrNull(() => Code.TreeAsync(WorkspaceId, directory));
            if (tree is null)
            {
                failedDirectory = true;
                break;
            }
            if (generation != searchGeneration)
                return;
            inspectedDirectories++;
            // A truncated listing may hide files, so it counts as unfinished.
            if (tree.IsTruncated)
                unfinished++;
            foreach (var entry in tree.Entries)
            {
                if (entry.IsDirectory && WorkspaceRules.IsExpandable(entry.Path))
                    queue.Enqueue(entry.Path);
            }
            foreach (var entry in tree.Entries.Where(entry => entry.IsFile))
            {
                // Hitting a limit or a stop request inside a directory leaves its remaining files
                // unread and counts this once as unfinished.
                if (results.Count >= SearchResultLimit || isStopRequested || inspectedFiles >= SearchFileLimit)
                {
                    unfinished++;
                    break;
                }
                inspectedFiles++;
                if (!SearchesContent)
                {
                    if (ProjectsText.Folded(entry.Path).Contains(needle, StringComparison.Ordinal))
                        results.Add(new FileSearchResult(entry.Path));
                    continue;
                }
                // Only the first page is searched. A failed read is counted and skipped, a binary
                // file is skipped silently, and a file with more pages counts as unfinished.
                var page = await Attempt.OrNull(() => Code.ReadFileAsync(WorkspaceId, entry.Path, 0, WorkspaceRules.FilePageLimit));
                if (generation != searchGeneration)
                    return;
                if (page is null)
                {
                    unfinished++;
                    continue;
                }
                if (!page.IsText)
                    continue;
                if (page.NextOffset is not null)
                    unfinished++;
                // Splits on '\n' and keeps each index for 1-based numbering, taking at most five
                // matching lines per file, each cut to 200 characters. Example: a match at index
                // 41 is listed as "42: …".
                var lines = page.Text.Split('\n')
                    .Select((line, index) => (line, index))
                    .Where(item => ProjectsText.Folded(item.line).Contains(needle, StringComparison.Ordinal))
                    .Take(5)
                    .Select(item => string.Create(CultureInfo.InvariantCulture, $"{item.index + 1}: {ProjectsText.Prefix(item.line, 200)}"))
                    .ToList();
                if (lines.Count > 0)
                    results.Add(new FileSearchResult(entry.Path, lines));
            }
            // Progress is shown after each directory.
            SearchNote = string.Create(CultureInfo.InvariantCulture, $"Проверено файлов: {inspectedFiles}");
        }
        // A newer search or a reset took over, so this run publishes nothing.
        if (generation != searchGeneration)
            return;
        SearchResults = results;
        IsSearching = false;
        if (failedDirectory)
        {
            SearchNote = "Поиск не завершён: не удалось прочитать каталог. Повторите запрос.";
            return;
        }
        // The result is incomplete if folders remain queued, anything was counted unfinished, or
        // the result cap was reached. A stop request takes precedence over the incomplete wording,
        // and a running agent is noted because files may be changing.
        var unfinishedSearch = queue.Count > 0 || unfinished > 0 || results.Count >= SearchResultLimit;
        SearchNote = string.Create(CultureInfo.InvariantCulture, $"Найдено: {results.Count}") +
            (isStopRequested ? " · поиск остановлен" : unfinishedSearch ? " · проверены не все файлы" : "") +
            (IsAgentRunning ? " · агент меняет проект" : "");
    }

    /// <summary>
    /// Opens the form empty each time, so earlier input and errors do not carry over.
    /// </summary>
    public void PresentNewFile()
    {
        NewFilePath = "";
        NewFileText = "";
        NewFileError = null;
        Sheet = new FilesSheet.NewFile();
    }

    /// <summary>
    /// Validates the trimmed path, which is also the path CreateFileAsync uses.
    /// </summary>
    public bool CanCreateFile =>
        !IsAgentRunning && !IsCreating && WorkspaceRules.IsNewFilePathValid(NewFilePath.Trim());

    /// <summary>
    /// Checks that the agent is idle, then lists the parent folder to confirm the target is absent,
    /// and writes the text cut to 100,000 characters. A truncated parent listing is refused because
    /// absence cannot be confirmed from it. On success, every ancestor folder is expanded, the tree
    /// is refreshed and the new file is selected.
    /// </summary>
    public async Task CreateFileAsync()
    {
        if (!CanCreateFile)
            return;
        IsCreating = true;
        NewFileError = null;
        var target = NewFilePath.Trim();
        try
        {
            var workspace = await Code.WorkspaceAsync(WorkspaceId);
            if (workspace.IsRunning)
            {
                NewFileError = "Агент выполняет задачу. Дождитесь завершения.";
                return;
            }
            var parent = WorkspaceRules.DirectoryName(target);
            var parentTree = await Code.TreeAsync(WorkspaceId, parent);
            if (parentTree.IsTruncated)
            {
                NewFileError = "Не удалось проверить весь каталог. Выберите другой путь.";
                return;
            }
            if (parentTree.Entries.Any(entry => entry.Path == target))
            {
                NewFileError = "Такой путь уже существует. Откройте файл в редакторе.";
                return;
            }
            await Code.WriteFileAsync(
                WorkspaceId,
                target,
                ProjectsText.Prefix(NewFileText, 100_000));
            Sheet = null;
            var folder = "";
            // Example: parent "src/app" adds "src" and then "src/app" to the expanded set.
            foreach (var component in parent.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.Length == 0 ? component : folder + '/' + component;
                expanded.Add(folder);
            }
            Changed();
            await RefreshAsync();
            // RefreshAsync returns without loading anything if a refresh is already running, so
            // the parent is loaded explicitly to make the new entry appear.
            await LoadAsync(parent);
            // If the current file has unsaved edits, this raises the Unsaved sheet for the new
            // path instead of opening it.
            await SelectAsync(target);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            NewFileError = ProjectsFailures.FailureText(
                failure,
                "Не удалось создать файл. Каталог должен существовать, а среда — поддерживать запись новых файлов.");
        }
        finally
        {
            IsCreating = false;
        }
    }

    /// <summary>
    /// Ignored while a create or save is running, so the sheet that started the operation stays
    /// open.
    /// </summary>
    public void DismissSheet()
    {
        if (IsCreating || IsSaving)
            return;
        Sheet = null;
    }

    /// <summary>
    /// Replaces the model's state directly, with no requests. Every given listing becomes Loaded,
    /// TotalChars takes the text length, and the edit buffer equals the text when editing, so the
    /// seeded state is not dirty. NextOffset is left as it was.
    /// </summary>
    public void Seed(
        IReadOnlyDictionary<string, FileTree> directories,
        IEnumerable<string>? expanded = null,
        string? selectedPath = null,
        string text = "",
        bool isEditing = false,
        IReadOnlyList<FileSearchResult>? searchResults = null,
        string? newFileError = null)
    {
        this.directories.Clear();
        foreach (var (directory, tree) in directories)
            this.directories[directory] = new DirectoryState.Loaded(tree);
        this.expanded.Clear();
        this.expanded.UnionWith(expanded ?? []);
        SelectedPath = selectedPath;
        Text = text;
        TotalChars = text.Length;
        IsEditing = isEditing;
        EditText = isEditing ? text : "";
        SearchResults = searchResults;
        NewFileError = newFileError;
        Changed();
    }

    public void SeedRootFailure(string rootFailure) => Put("", new DirectoryState.Failed(rootFailure));

    /// <summary>
    /// Failure kinds passed to FileFailureException, whose message the catch blocks show as the
    /// file or save error.
    /// </summary>
    private enum FileFailure
    {
        Range,
        Unavailable,
        TooLarge,
        Incomplete,
        Changed,
    }
}
