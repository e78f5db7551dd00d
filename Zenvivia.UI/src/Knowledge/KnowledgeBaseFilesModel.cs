/*
 * The model behind one knowledge base's file screen. It loads the base's details, keeps the file
 * list and a separate list of upload rows, and rebuilds the search-filtered, date-ordered table
 * rows each time they are read. Uploads, deletes and reloads all end in Apply, which swaps in the
 * base and file list returned by the server. Preview and save download content through one helper
 * that marks the file busy while it runs. All requests share one cancellation source. Once it is
 * cancelled, late results are dropped, and most of them raise no change.
 */
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

/// <summary>
/// Открытая база знаний: её файлы с поиском и порядком по дате, загрузки (загружается → добавляется
/// в базу → готово или ошибка), просмотр, скачивание и удаление файла.
/// </summary>
public sealed class KnowledgeBaseFilesModel : Observable, IDisposable
{
    readonly KnowledgeServices services;
    readonly KnowledgeNoticeCenter notices;
    readonly IReadOnlyList<string> extensions;
    readonly KnowledgeLifetime lifetime;
    readonly Func<IKnowledgeFilePanels?> panels;
    /// <summary>
    /// Cancelled by Dispose, or by the lifetime token it is linked to; each await is followed by a
    /// check on it so that results arriving after close are discarded.
    /// </summary>
    readonly CancellationTokenSource closed;

    /// <summary>
    /// Replaced by Apply from every details response, so Title and Subtitle follow what the server
    /// returns rather than what was passed in.
    /// </summary>
    KnowledgeBase @base;
    LoadPhase phase = LoadPhase.Idle;
    IReadOnlyList<KnowledgeFile> files = [];
    IReadOnlyList<KnowledgeUpload> uploads = [];
    /// <summary>
    /// Ids of files with a download in flight; a failed Add here is what stops a second preview or
    /// save of the same file.
    /// </summary>
    readonly HashSet<string> busyFiles = new(StringComparer.Ordinal);
    string query = "";
    bool newestFirst = true;
    bool isDropTargeted;
    KnowledgeFile? fileToDelete;
    string? deleteError;
    bool isDeleting;
    ConfirmSheet? deleteSheet;

    internal KnowledgeBaseFilesModel(
        KnowledgeBase @base,
        KnowledgeServices services,
        KnowledgeNoticeCenter notices,
        IReadOnlyList<string> extensions,
        KnowledgeLifetime lifetime,
        Func<IKnowledgeFilePanels?> panels)
    {
        this.@base = @base;
        this.services = services;
        this.notices = notices;
        this.extensions = extensions;
        this.lifetime = lifetime;
        this.panels = panels;
        closed = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        RetryCommand = new Command(() => LoadAsync());
        UploadCommand = new Command(() => ChooseFilesAsync());
        ToggleDateOrderCommand = new Command(() =>
        {
            // Only the flag changes; VisibleFiles and TableRows re-sort on their next read.
            newestFirst = !newestFirst;
            Raise("");
        });
    }

    public KnowledgeBase Base => @base;

    /// <summary>Возврат к списку баз; его задаёт список, открывший базу.</summary>
    public Command? BackCommand { get; set; }

    public Command RetryCommand { get; }

    public Command UploadCommand { get; }

    public Command ToggleDateOrderCommand { get; }

    public string Title => @base.Name;

    /// <summary>
    /// An empty description falls back to the file count.
    /// </summary>
    public string Subtitle => @base.Description.Length > 0 ? @base.Description : FileFormat.FilesCount(files.Count);

    public LoadPhase Phase => phase;

    public bool IsLoading => phase.IsWaiting;

    public bool IsFailed => phase.IsFailed;

    public string? FailureText => phase.Message;

    public IReadOnlyList<KnowledgeFile> Files => files;

    public string Query
    {
        get => query;
        set
        {
            // Setting the same text returns early, so no refresh is raised.
            if (query == value) return;
            query = value;
            Raise("");
        }
    }

    /// <summary>Файлы, подходящие под поиск по имени, в порядке даты загрузки.</summary>
    public IReadOnlyList<KnowledgeFile> VisibleFiles
    {
        get
        {
            // Matching is a substring test on lowercased names, so the query " Report " becomes
            // "report" and matches "Q3_REPORT.pdf".
            var needle = query.Trim().ToLowerInvariant();
            var shown = needle.Length == 0 ? files : files.Where(file => file.Name.ToLowerInvariant().Contains(needle, StringComparison.Ordinal));
            // Files without UploadedAt sort as the oldest, and equal dates fall back to ordinal
            // name order. Reversing for newest-first also reverses that tiebreak: undated A, then
            // B and C with the same date, gives A, B, C ascending and C, B, A newest-first.
            var ordered = shown.OrderBy(file => file.UploadedAt ?? DateTimeOffset.MinValue).ThenBy(file => file.Name, StringComparer.Ordinal).ToList();
            if (newestFirst) ordered.Reverse();
            return ordered;
        }
    }

    /// <summary>Шапка таблицы и строки файлов; пусто, когда ничего не подошло.</summary>
    public IReadOnlyList<object> TableRows
    {
        get
        {
            var visible = VisibleFiles;
            // Returning nothing here keeps a header from showing above zero rows.
            if (visible.Count == 0) return [];
            // The header carries the current order and the toggle command; each row gets its busy
            // flag from busyFiles and a reference back to this model.
            return [new FilesTableHeader(newestFirst ? ColumnOrder.Descending : ColumnOrder.Ascending, ToggleDateOrderCommand),
                .. visible.Select(file => new FileRow(file, busyFiles.Contains(file.Id), this))];
        }
    }

    public bool ShowsTable => phase.IsLoaded && files.Count > 0 && VisibleFiles.Count > 0;

    /// <summary>
    /// Pending upload rows suppress the empty state even while the base still has no files.
    /// </summary>
    public bool ShowsEmpty => phase.IsLoaded && files.Count == 0 && uploads.Count == 0;

    public bool ShowsNothingFound => phase.IsLoaded && files.Count > 0 && VisibleFiles.Count == 0;

    public string NothingFoundText => "По запросу «" + query.Trim() + "» файлов нет";

    public bool ShowsContent => phase.IsLoaded;

    public IReadOnlyList<KnowledgeUpload> Uploads => uploads;

    public IReadOnlyList<UploadRow> UploadRows => [.. uploads.Select(upload => new UploadRow(upload, this))];

    public bool HasUploads => uploads.Count > 0;

    /// <summary>
    /// False while loading, after a failed first load, or once the lifetime is closed.
    /// </summary>
    public bool CanUpload => phase.IsLoaded && !lifetime.IsClosed;

    public bool IsDropTargeted
    {
        get => isDropTargeted;
        set
        {
            if (isDropTargeted == value) return;
            isDropTargeted = value;
            Raise(nameof(IsDropTargeted));
        }
    }

    /// <summary>Файл, удаление которого ждёт подтверждения.</summary>
    public KnowledgeFile? FileToDelete
    {
        get => fileToDelete;
        set
        {
            // Choosing a file clears the previous error and builds a fresh sheet. The sheet reads
            // the error and busy state through lambdas, so it shows current values when refreshed,
            // and its cancel action sets this back to null, which drops the sheet.
            fileToDelete = value;
            deleteError = null;
            deleteSheet = value is null ? null : new ConfirmSheet(
                "Удаление файла",
                "Удалить «" + value.Name + "» из базы знаний?",
                () => deleteError,
                () => isDeleting,
                () => FileToDelete = null,
                () => ConfirmDeleteAsync());
            Raise("");
        }
    }

    /// <summary>Лист подтверждения удаления, пока выбран файл.</summary>
    public ConfirmSheet? DeleteSheet => deleteSheet;

    public async Task LoadAsync()
    {
        // Only a load before the first success shows the Loading phase; a reload keeps the current
        // content on screen.
        if (!phase.IsLoaded)
        {
            phase = LoadPhase.Loading;
            Raise("");
        }
        try
        {
            var details = await services.Bases.DetailsAsync(@base.Id, closed.Token);
            if (closed.IsCancellationRequested) return;
            Apply(details);
        }
        catch (Exception error)
        {
            if (closed.IsCancellationRequested || KnowledgeErrorText.IsCancellation(error)) return;
            var message = KnowledgeErrorText.Describe(error, "Не удалось загрузить файлы базы");
            // After a successful load, a failure becomes a notice and the list stays as it was.
            // Before that, it becomes the Failed phase, which feeds IsFailed, FailureText and
            // RetryCommand.
            if (phase.IsLoaded) notices.Post(KnowledgeNoticeKind.Failure, message);
            else phase = LoadPhase.Failed(message);
            Raise("");
        }
    }

    /// <summary>
    /// Replaces base and files wholesale and marks the phase Loaded, so a successful upload or
    /// delete also ends a Loading or Failed phase.
    /// </summary>
    void Apply(KnowledgeBaseDetails details)
    {
        @base = details.Base;
        files = details.Files;
        phase = LoadPhase.Loaded;
        Raise("");
    }

    /// <summary>Открывает системный выбор файлов и загружает выбранное.</summary>
    public async Task ChooseFilesAsync()
    {
        if (panels() is not { } panel || !CanUpload) return;
        var chosen = await panel.ChooseFilesAsync(extensions);
        if (chosen.Count == 0 || closed.IsCancellationRequested) return;
        await UploadAsync(chosen);
    }

    /// <summary>
    /// Каждый подходящий файл проходит «Загружается…» (файл уходит на сервер) и «Добавляется в базу…»
    /// (сервер индексирует его в базу); удачная строка исчезает, неудачная остаётся с текстом ошибки.
    /// </summary>
    public async Task UploadAsync(IReadOnlyList<LocalItem> items)
    {
        // Rejected items produce one notice, but the accepted ones are still uploaded.
        var selection = new FileSelection(items, extensions);
        if (selection.RejectionMessage(extensions) is { } rejection) notices.Post(KnowledgeNoticeKind.Failure, rejection);
        var added = 0;
        // Items go through one at a time, in order; each gets its row appended before its file is
        // read.
        foreach (var item in selection.Accepted)
        {
            var upload = new KnowledgeUpload(item.Name);
            uploads = [.. uploads, upload];
            Raise("");
            try
            {
                var file = await LocalFile.ReadAsync(item, closed.Token);
                var uploaded = await services.Files.UploadAsync(file, closed.Token);
                // A processing error reported by the server fails this row and skips adding it to
                // the base, then the loop moves to the next item.
                if (uploaded.ProcessingError is { } processing)
                {
                    Replace(upload, upload with { Stage = KnowledgeUploadStage.Failed, Failure = processing });
                    continue;
                }
                Replace(upload, upload with { Stage = KnowledgeUploadStage.Indexing });
                var details = await services.Bases.AddFileAsync(@base.Id, uploaded.Id, closed.Token);
                // Closing mid-loop leaves the remaining items unprocessed and posts no summary.
                if (closed.IsCancellationRequested) return;
                // The row is removed before Apply so the file shows in the table rather than as an
                // upload.
                uploads = [.. uploads.Where(row => row.Id != upload.Id)];
                added++;
                Apply(details);
            }
            catch (Exception error)
            {
                // Cancellation stops the whole loop, while any other error fails only this row and
                // the loop continues.
                if (closed.IsCancellationRequested || KnowledgeErrorText.IsCancellation(error)) return;
                Replace(upload, upload with
                {
                    Stage = KnowledgeUploadStage.Failed,
                    Failure = KnowledgeErrorText.Describe(error, "Не удалось загрузить «" + item.Name + "»"),
                });
            }
        }
        // Counts only items that reached the base; three accepted with one failing gives added = 2
        // and the plural message.
        if (added > 0) notices.Post(KnowledgeNoticeKind.Success, added == 1 ? "Файл добавлен в базу" : "Добавлено: " + FileFormat.FilesCount(added));
    }

    void Replace(KnowledgeUpload upload, KnowledgeUpload next)
    {
        // Rows are matched by Id, which a with-expression keeps, so the original record stays a
        // valid key after each stage change; a row already dismissed is simply not found.
        uploads = [.. uploads.Select(row => row.Id == upload.Id ? next : row)];
        Raise("");
    }

    public void DismissUpload(Guid id)
    {
        // Dismissing a row whose upload is still running does not stop it; later Replace calls
        // find nothing to change.
        uploads = [.. uploads.Where(row => row.Id != id)];
        Raise("");
    }

    /// <summary>Скачивает файл во временную папку и открывает его приложением по умолчанию.</summary>
    public Task PreviewAsync(KnowledgeFile file) => WithFileAsync(file, "Не удалось открыть файл", async (data, panel) =>
    {
        // A new temp subfolder per preview keeps same-named files apart, and GetFileName strips
        // any directory part from the server-side name.
        var folder = Directory.CreateTempSubdirectory("zenvivia-knowledge-").FullName;
        var path = Path.Combine(folder, Path.GetFileName(file.Name));
        await File.WriteAllBytesAsync(path, data, closed.Token);
        // No success notice is passed for preview, so only a failed open is reported.
        if (!await panel.OpenAsync(path)) notices.Post(KnowledgeNoticeKind.Failure, "Не удалось открыть «" + file.Name + "»");
    }, null);

    /// <summary>Спрашивает, куда сохранить файл, и записывает туда его содержимое.</summary>
    public async Task SaveAsync(KnowledgeFile file)
    {
        if (panels() is not { } panel) return;
        // A null destination means the choice was abandoned, and nothing is downloaded.
        var destination = await panel.ChooseDestinationAsync(file.Name);
        if (destination is null) return;
        await WithFileAsync(file, "Не удалось скачать файл", (data, _) => destination.Write(data, closed.Token), "Файл сохранён");
    }

    async Task WithFileAsync(KnowledgeFile file, string failure, Func<byte[], IKnowledgeFilePanels, Task> use, string? success)
    {
        // Returns without a notice when no panel is available or the file is already busy.
        if (panels() is not { } panel || !busyFiles.Add(file.Id)) return;
        Raise("");
        try
        {
            var data = await services.Files.ContentAsync(file.Id, closed.Token);
            await use(data, panel);
            if (success is not null) notices.Post(KnowledgeNoticeKind.Success, success);
        }
        catch (Exception error)
        {
            if (!closed.IsCancellationRequested && !KnowledgeErrorText.IsCancellation(error))
                notices.Post(KnowledgeNoticeKind.Failure, KnowledgeErrorText.Describe(error, failure));
        }
        finally
        {
            // The busy mark is always released, even after close, but a change is raised only
            // while still open.
            busyFiles.Remove(file.Id);
            if (!closed.IsCancellationRequested) Raise("");
        }
    }

    /// <summary>Убирает файл из базы, затем удаляет сам файл.</summary>
    public async Task ConfirmDeleteAsync()
    {
        // Ignores a second confirm while a delete is running.
        if (fileToDelete is not { } target || isDeleting) return;
        isDeleting = true;
        deleteError = null;
        deleteSheet?.Refresh();
        try
        {
            // The file is removed from the base first and deleted second; the details from the
            // first call are applied only after both succeed.
            var details = await services.Bases.RemoveFileAsync(@base.Id, target.Id, closed.Token);
            await services.Files.DeleteAsync(target.Id, closed.Token);
            if (closed.IsCancellationRequested) return;
            // Cleared before FileToDelete is set to null, so the refresh raised by that setter
            // sees the sheet closed and the model idle.
            isDeleting = false;
            FileToDelete = null;
            notices.Post(KnowledgeNoticeKind.Success, "Файл удалён");
            Apply(details);
        }
        catch (Exception error)
        {
            if (closed.IsCancellationRequested || KnowledgeErrorText.IsCancellation(error)) return;
            isDeleting = false;
            // The sheet stays open with the error text, and the reload that follows shows whether
            // the first step already took effect.
            deleteError = KnowledgeErrorText.Describe(error, "Не удалось удалить файл");
            deleteSheet?.Refresh();
            // A file already gone from the base reads back without it.
            await LoadAsync();
        }
    }

    public void Dispose()
    {
        // A repeated Dispose returns here, so Cancel runs only once.
        if (closed.IsCancellationRequested) return;
        closed.Cancel();
    }
}
