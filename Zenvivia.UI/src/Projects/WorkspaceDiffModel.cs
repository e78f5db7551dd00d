/*
 * Holds the diff tab state for one workspace. LoadAsync fetches the diff through the hub's code
 * service, and Seed accepts a diff captured elsewhere; both hand it to Apply, which parses it into
 * sections and prunes the collapse set. An IsLoading guard prevents overlapping fetches. The
 * single Error value is shown in one of two places depending on whether any sections exist:
 * BlockingError when there are none, RefreshError when there are some. The search filter,
 * whitespace mode and collapse set only shape what is shown and never trigger a reload.
 */
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// Состояние вкладки «Дифф»: вид рабочего каталога относительно коммита, файлы разделами, свёртка и режимы просмотра.
public sealed class WorkspaceDiffModel : ProjectsObservable
{
    private readonly ProjectsHub hub;
    /// <summary>
    /// Ids of collapsed sections, compared ordinally, so ids that differ only in case count as
    /// separate sections.
    /// </summary>
    private readonly HashSet<string> collapsed = new(StringComparer.Ordinal);
    private IReadOnlyList<DiffSection> sections = [];
    private bool hasGit = true;
    private bool hasLoaded;
    private bool isLoading;
    private string? error;
    private bool isSplit;
    private bool ignoresWhitespace;
    private bool wrapsLines;
    private string fileQuery = "";

    public WorkspaceDiffModel(string workspaceId, ProjectsHub hub)
    {
        WorkspaceId = workspaceId;
        this.hub = hub;
        Root = hub;
    }

    public string WorkspaceId { get; }

    public IReadOnlyList<DiffSection> Sections
    {
        get => sections;
        private set => Change(ref sections, value);
    }

    public bool HasGit
    {
        get => hasGit;
        private set => Change(ref hasGit, value);
    }

    public bool HasLoaded
    {
        get => hasLoaded;
        private set => Change(ref hasLoaded, value);
    }

    public bool IsLoading
    {
        get => isLoading;
        private set => Change(ref isLoading, value);
    }

    public string? Error
    {
        get => error;
        private set => Change(ref error, value);
    }

    public bool IsSplit
    {
        get => isSplit;
        set => Change(ref isSplit, value);
    }

    public bool IgnoresWhitespace
    {
        get => ignoresWhitespace;
        set => Change(ref ignoresWhitespace, value);
    }

    public bool WrapsLines
    {
        get => wrapsLines;
        set => Change(ref wrapsLines, value);
    }

    public string FileQuery
    {
        get => fileQuery;
        set => Change(ref fileQuery, value);
    }

    public IReadOnlySet<string> Collapsed => collapsed;

    /// Разделы по поисковому фильтру по пути.
    public IReadOnlyList<DiffSection> VisibleSections
    {
        get
        {
            // The query and each path are both folded before an ordinal substring match; a blank
            // or whitespace-only query returns Sections itself, without copying it.
            var needle = ProjectsText.Folded(FileQuery.Trim());
            return needle.Length == 0 ? Sections : Sections.Where(section =>
                ProjectsText.Folded(section.Path ?? "").Contains(needle, StringComparison.Ordinal)).ToList();
        }
    }

    /// Число файловых разделов.
    public int FileCount => Sections.Count(section => section.Path is not null);

    /// Ошибка запрета на пустом экране, баннером — только при уже открывшемся списке.
    public string? BlockingError => Sections.Count == 0 ? Error : null;

    /// <summary>
    /// The counterpart of BlockingError: for example, a failed refresh while 3 sections are shown
    /// sets RefreshError, and BlockingError stays null.
    /// </summary>
    public string? RefreshError => Sections.Count == 0 ? null : Error;

    /// Заглушка пустого состояния; `null`, когда есть файлы или сначала должна появиться ошибка.
    public string? EmptyText
    {
        get
        {
            // Returns nothing before the first load attempt finishes or while an error exists, so
            // the error is not covered by an empty-state message.
            if (!HasLoaded || Error is not null || Sections.Count > 0) return null;
            return HasGit
                ? "Изменений нет"
                : "Git ещё не настроен. Попросите агента создать или загрузить репозиторий, чтобы отслеживать изменения.";
        }
    }

    /// Строки раздела с учётом режима «скрыть изменения пробелов».
    public IReadOnlyList<DiffRow> Rows(DiffSection section) => IgnoresWhitespace
        ? DiffParser.IgnoringWhitespace(section.ContentRows)
        : section.ContentRows;

    public bool IsCollapsed(DiffSection section) => collapsed.Contains(section.Id);

    public void Toggle(DiffSection section)
    {
        // Remove returns false when the id is absent, so a single call flips the state in either
        // direction.
        if (!collapsed.Remove(section.Id)) collapsed.Add(section.Id);
        // The collapse set changes without going through a property setter, so the change is
        // raised explicitly.
        Changed();
    }

    public void CollapseAll()
    {
        collapsed.Clear();
        // Replaces the set with the id of every current section rather than adding to what is
        // already there.
        collapsed.UnionWith(Sections.Select(section => section.Id));
        Changed();
    }

    public void ExpandAll()
    {
        collapsed.Clear();
        Changed();
    }

    /// Первичная загрузка; уже открывшийся список остаётся при фоновой ошибке.
    public async Task LoadIfNeededAsync()
    {
        if (HasLoaded) return;
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        // A second call made during a load returns at once and does not wait for the running load.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var diff = await hub.Services.Code.DiffAsync(WorkspaceId);
            // Error is cleared only after Apply succeeds; on failure the previous Sections stay,
            // so an open list keeps showing and the error moves to RefreshError.
            Apply(diff);
            Error = null;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Cancellation is not caught; it leaves through finally before HasLoaded is set, so a
            // later LoadIfNeededAsync will fetch again.
            Error = "Дифф недоступен: " + ProjectsFailures.FailureText(failure, "машина не отвечает");
        }
        finally
        {
            IsLoading = false;
        }
        HasLoaded = true;
    }

    private void Apply(WorkspaceDiff diff)
    {
        HasGit = diff.HasGit;
        // Without git the sections are emptied, which makes EmptyText show the setup hint instead
        // of "no changes".
        Sections = diff.HasGit ? DiffParser.Sections(diff.Diff, diff.Files) : [];
        // Drops the ids of sections that are gone, while sections that still exist keep their
        // collapsed state across reloads.
        collapsed.IntersectWith(Sections.Select(section => section.Id));
        Changed();
    }

    /// Снимок снаружи окна: секунды до ответа машины не ждут.
    public void Seed(WorkspaceDiff? diff, string? error = null)
    {
        // A null diff keeps the current sections and only replaces the error; because HasLoaded is
        // set, a later LoadIfNeededAsync skips the fetch.
        if (diff is not null) Apply(diff);
        Error = error;
        HasLoaded = true;
    }
}
