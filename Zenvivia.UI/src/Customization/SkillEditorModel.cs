using System.Text;
using System.Text.RegularExpressions;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

// Состояние редактора скилла: слева дерево файлов, справа выбранный файл.
// SKILL.md входит в дерево и сохраняется через «Сохранить»; любой
// несохранённый уход спрашивает, что делать с черновиком.
//
// Просмотр по расширению файла: .md рендерится, прочие текстовые расширения
// выводятся как текст, изображения — как изображения, прочее — заглушкой.
// Скилл скачивается в .zip, выбранный файл — отдельной загрузкой, каждая
// операция ловит свою ошибку.
internal sealed class SkillEditorModel : Model
{
    public const string MainFile = "SKILL.md";

    public const string TechnicalNameRules =
        "Задаётся полем name в SKILL.md: только маленькие латинские буквы, цифры и дефис, без пробелов, например analiz-otchetov. Название в списке меняется через «Переименовать» и может быть любым.";

    /// <summary>
    /// Ordinal comparison is enough because FileExtension already lowercases.
    /// </summary>
    static readonly HashSet<string> ImageExtensions = new(StringComparer.Ordinal)
        { "png", "jpg", "jpeg", "gif", "webp", "svg", "bmp", "ico" };

    static readonly HashSet<string> TextExtensions = new(StringComparer.Ordinal)
    {
        "md", "txt", "py", "js", "jsx", "ts", "tsx", "json", "xml", "xsd",
        "html", "htm", "yaml", "yml", "sh", "bash", "css", "scss", "sql",
        "toml", "ini", "cfg", "conf", "env", "log", "csv", "tsv", "properties",
        "rst", "gitignore", "dockerignore",
    };

    readonly CustomizationContext context;
    readonly Action? onSaved;
    readonly HashSet<string> expandedFolders = [];
    string title;
    Loadable<SkillContent> content = Loadable<SkillContent>.Idle;
    string draft = "";
    SkillViewMode viewMode;
    string selectedPath = SkillEditorModel.MainFile;
    SkillFileContent fileContent = new SkillFileContent.Text("");
    bool isSaving;
    bool isExporting;
    bool isConfirmingLeave;
    /// <summary>
    /// Held from RequestLeave until a save, a discard or Stay settles it.
    /// </summary>
    Action? pendingLeave;
    /// <summary>
    /// Counts selections. A response applies only while its number is current.
    /// </summary>
    int fileRequest;

    public SkillEditorModel(string skillId, string title, CustomizationContext context, Action? onSaved = null)
    {
        this.context = context;
        this.onSaved = onSaved;
        this.title = title;
        SkillId = skillId;
    }

    public string SkillId { get; }

    public string Title
    {
        get => title;
        private set => Set(ref title, value);
    }

    public Loadable<SkillContent> Content
    {
        get => content;
        private set => Set(ref content, value);
    }

    public string Draft
    {
        get => draft;
        set => Set(ref draft, value);
    }

    public SkillViewMode ViewMode
    {
        get => viewMode;
        set => Set(ref viewMode, value);
    }

    public string SelectedPath
    {
        get => selectedPath;
        private set => Set(ref selectedPath, value);
    }

    public SkillFileContent FileContent
    {
        get => fileContent;
        private set => Set(ref fileContent, value);
    }

    public IReadOnlySet<string> ExpandedFolders => expandedFolders;

    public bool IsSaving
    {
        get => isSaving;
        private set => Set(ref isSaving, value);
    }

    public bool IsExporting
    {
        get => isExporting;
        private set => Set(ref isExporting, value);
    }

    public bool IsConfirmingLeave
    {
        get => isConfirmingLeave;
        private set => Set(ref isConfirmingLeave, value);
    }

    // Открывает скачанный файл во внешнем приложении системы; неудача
    // возвращает false, и модель говорит об этом одной фразой.
    // Подставляется страницей: без неё файл открыть нельзя.
    public Func<ExportedFile, Task<bool>>? OpenFile { get; set; }

    // Техническое имя из поля name в SKILL.md: только маленькие латинские буквы,
    // цифры и дефис; название в списке меняется через «Переименовать» и может
    // быть любым.
    public string TechnicalName => Content.Value?.Name ?? "";
    /// <summary>
    /// Rebuilt on every read from the loaded file list, and empty until then.
    /// </summary>
    public IReadOnlyList<SkillFileNode> Files => SkillFileNode.Tree(Content.Value?.Files ?? []);

    // Основной файл: SKILL.md — тот же текстовый черновик, а у каждого
    // прочего пути режим просмотра задаёт расширение.
    public bool IsMainFile => SelectedPath == SkillEditorModel.MainFile;

    // Только расширение: имя дотфайла вроде `.gitignore` расширением не
    // считается, и такой файл показывается как текст.
    public static string FileExtension(string path)
    {
        // "scripts/Run.PY" gives "py". ".gitignore" and "README" give "", which IsBinary does not
        // count as binary.
        var name = path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[(dot + 1)..].ToLowerInvariant() : "";
    }

    public string SelectedExtension => FileExtension(SelectedPath);
    public bool IsMarkdown => SelectedExtension == "md";
    bool IsImage => !IsMainFile && SkillEditorModel.ImageExtensions.Contains(SelectedExtension);
    bool IsBinary => !IsMainFile && !IsImage
        && SelectedExtension.Length > 0 && !SkillEditorModel.TextExtensions.Contains(SelectedExtension);

    // Текст выбранного файла для просмотра: основной файл идёт из
    // черновика — сохранённое исходное содержимое остаётся в Content.
    public string DisplayedText => IsMainFile ? Draft : (FileContent as SkillFileContent.Text)?.Value ?? "";

    /// <summary>
    /// False until content loads, so leaving before the load never asks.
    /// </summary>
    public bool IsDirty => Content.Value is { } loaded && Draft != loaded.RawMarkdown;
    public bool CanSave => IsDirty && !IsSaving;

    public async Task LoadAsync()
    {
        // Loads only from Idle. Later refreshes go through ReloadAsync.
        if (!Content.IsIdle)
            return;
        await ReloadAsync();
    }

    // Перечитывает скилл с сервера.
    public async Task ReloadAsync()
    {
        Content = Loadable<SkillContent>.Loading;
        try
        {
            var loaded = await context.Services.Skills.ContentAsync(SkillId);
            Content = Loadable<SkillContent>.Loaded(loaded);
            Draft = loaded.RawMarkdown;
            if (loaded.DisplayName.Length > 0)
                Title = loaded.DisplayName;
            // The reloaded SKILL.md text is shown under its own path, and a file load still in
            // flight is outdated.
            ++fileRequest;
            SelectedPath = SkillEditorModel.MainFile;
            FileContent = new SkillFileContent.Text(loaded.RawMarkdown);
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
                return;
            Content = Loadable<SkillContent>.Failed(
                SkillAccessRefusal.Message(error) ?? "Не удалось загрузить скилл");
        }
    }

    public void ToggleFolder(string path)
    {
        if (!expandedFolders.Remove(path))
            expandedFolders.Add(path);
        // The set is changed in place, not through Set, so the change is raised by hand.
        Changed();
    }

    public async Task SelectAsync(string path)
    {
        SelectedPath = path;
        // Taken before the early returns, so selecting SKILL.md or a binary file also outdates any
        // load still in flight, and its late answer is dropped below.
        var request = ++fileRequest;
        if (IsMainFile)
        {
            FileContent = new SkillFileContent.Text(Draft);
            return;
        }
        // A non-main file opens in its natural mode: .md in preview, the rest as code. SKILL.md
        // keeps whatever mode was set.
        ViewMode = IsMarkdown ? SkillViewMode.Preview : SkillViewMode.Code;
        if (IsBinary)
        {
            FileContent = new SkillFileContent.Binary();
            return;
        }
        FileContent = new SkillFileContent.Loading();
        try
        {
            var loaded = IsImage
                ? (SkillFileContent)new SkillFileContent.Image(
                    await context.Services.Skills.FileDataAsync(SkillId, path))
                : new SkillFileContent.Text(
                    await context.Services.Skills.FileTextAsync(SkillId, path));
            // Only the latest selection may write FileContent. A stale one also shows no error.
            if (request == fileRequest)
                FileContent = loaded;
        }
        catch (Exception error)
        {
            if (request != fileRequest || ServiceErrors.IsCancellation(error))
                return;
            FileContent = new SkillFileContent.Failed(
                SkillAccessRefusal.Message(error) ?? "Не удалось загрузить файл");
        }
    }

    public async Task<bool> SaveAsync()
    {
        if (!CanSave)
            return false;
        IsSaving = true;
        // Captured before the await because Draft can change while the request runs.
        var submitted = Draft;
        try
        {
            await context.Services.Skills.SaveSourceAsync(SkillId, submitted);
            // После сохранения скилл перечитывается, чтобы экран показал
            // сохранённое; если перечитать не удалось, сохранённым считается
            // отправленный черновик.
            var loaded = await FreshContent();
            if (loaded is not null)
            {
                Content = Loadable<SkillContent>.Loaded(loaded);
                // Черновик не затирается, если за время запроса его успели
                // поправить: те правки ждут своего сохранения.
                if (Draft == submitted)
                    Draft = loaded.RawMarkdown;
                if (loaded.DisplayName.Length > 0)
                    Title = loaded.DisplayName;
            }
            else if (Content.Value is { } kept)
            {
                // Marks the sent text as saved, so IsDirty stays true only for edits made after
                // the send.
                Content = Loadable<SkillContent>.Loaded(kept with { RawMarkdown = submitted });
            }
            context.Notify(KitTone.Success, "Скилл сохранён", null);
            onSaved?.Invoke();
            return true;
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
                return false;
            // A refusal message stands alone. Other errors add the server detail.
            var refusal = SkillAccessRefusal.Message(error);
            context.Notify(
                KitTone.Danger,
                refusal ?? "Не удалось сохранить",
                refusal is null ? ServiceErrors.ServerDetailText(error) : null);
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Any error, cancellation included, yields null, because the save itself has already succeeded
    /// by then.
    /// </summary>
    async Task<SkillContent?> FreshContent()
    {
        try
        {
            return await context.Services.Skills.ContentAsync(SkillId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Несохранённые правки спрашиваются перед любым уходом. Без правок
    // действие идёт сразу.
    public void RequestLeave(Action action)
    {
        if (!IsDirty)
        {
            action();
            return;
        }
        pendingLeave = action;
        IsConfirmingLeave = true;
    }

    public async Task SaveAndLeaveAsync()
    {
        // A failed save leaves the confirmation open and the action pending.
        if (!await SaveAsync())
            return;
        FinishLeave();
    }

    public void DiscardAndLeave()
    {
        // Refused during a save, so the pending action never runs while that save is unfinished.
        if (IsSaving)
            return;
        // Resetting to the saved text clears IsDirty. Without loaded content the draft stays as
        // is.
        Draft = Content.Value?.RawMarkdown ?? Draft;
        FinishLeave();
    }

    public void Stay()
    {
        pendingLeave = null;
        IsConfirmingLeave = false;
    }

    void FinishLeave()
    {
        // Cleared before the call, so the action may itself request another leave.
        var action = pendingLeave;
        pendingLeave = null;
        IsConfirmingLeave = false;
        action?.Invoke();
    }

    public Task<ExportedFile?> ExportArchiveAsync() => ExportAsync("Не удалось скачать скилл", async () =>
    {
        // An empty technical name falls back to the id for the archive name.
        var folder = TechnicalName.Length > 0 ? TechnicalName : SkillId;
        return new ExportedFile(
            $"{folder}.zip",
            await context.Services.Skills.ArchiveAsync(SkillId));
    });

    // Файл выгружается с сервера: запись файла — дело View, модель отдаёт
    // имя и байты.
    public Task<ExportedFile?> ExportSelectedFileAsync()
    {
        // The path is fixed at call time, so a later selection does not change what is downloaded.
        var path = SelectedPath;
        return ExportAsync("Не удалось скачать файл", async () =>
        {
            // Last segment only: "scripts/run.py" is saved as "run.py".
            var name = path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? path;
            var data = await context.Services.Skills.FileDataAsync(SkillId, path);
            return new ExportedFile(name, data);
        });
    }

    // Файл скачивается и подаётся приложению системы; нет обработчика или
    // открыть не удалось — явное сообщение.
    public async Task PreviewSelectedFileAsync()
    {
        var file = await ExportSelectedFileAsync();
        if (file is null)
            return;
        // A missing handler counts as a failure to open.
        if (OpenFile is null || !await OpenFile(file))
            context.Notify(KitTone.Danger, "Не удалось открыть файл для просмотра", null);
    }

    async Task<ExportedFile?> ExportAsync(string fallback, Func<Task<ExportedFile?>> load)
    {
        // One export at a time. An overlapping call returns null with no message, like a
        // cancellation.
        if (IsExporting)
            return null;
        IsExporting = true;
        try
        {
            return await load();
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error))
                return null;
            context.Notify(
                KitTone.Danger,
                SkillAccessRefusal.Message(error) ?? fallback,
                null);
            return null;
        }
        finally
        {
            IsExporting = false;
        }
    }

    // Предпросмотр markdown: убирает yaml-frontmatter, а вне
    // markdown-ограждений — HTML-теги, значки вида :material-...: и лишние
    // пустые строки. Код внутри ограждений остаётся как есть.
    public static string PreviewMarkdown(string markdown)
    {
        // Matches only at the very start of the text, after an optional BOM, because ^ has no
        // Multiline. The lazy body stops at the first closing ---.
        var cut = Regex.Replace(markdown, @"^\uFEFF?---[ \t]*\r?\n[\s\S]*?\r?\n---[ \t]*\r?\n?", "");
        var result = new StringBuilder();
        var index = 0;
        // Lazy and non-nested: a fence ends at the next marker of its own kind. An unclosed fence
        // is not matched, so its text gets cleaned like the rest.
        foreach (Match fence in Regex.Matches(cut, @"```[\s\S]*?```|~~~[\s\S]*?~~~"))
        {
            result.Append(Cleaned(cut[index..fence.Index]));
            result.Append(fence.Value);
            index = fence.Index + fence.Length;
        }
        result.Append(Cleaned(cut[index..]));
        return result.ToString();

        // CRLF line breaks do not form \n\n\n, so only LF runs of blank lines are collapsed.
        static string Cleaned(string segment) => segment
            .Replacing(@"</?[a-zA-Z][^>]*>", "")
            .Replacing(@":material-[a-z0-9-]+:", "")
            .Replacing(@"\n{3,}", "\n\n");
    }
}
