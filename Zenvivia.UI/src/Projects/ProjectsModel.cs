/*
 * Drives the projects panel: ProjectsModel wraps one ProjectsHub, keeps its own stack of screen
 * models for navigation inside the panel, and shows at most one catalog modal at a time. The hub's
 * Navigate delegate points at Go, so navigation the hub requests pushes, pops or clears the stack
 * here and then raises Changed. The catalog is rebuilt on every read from the hub's projects and,
 * only when code is enabled, its workspaces, then filtered by Query. The create, rename and delete
 * submits share IsSubmitting and SheetError: each sets IsSubmitting, calls the services, updates
 * the hub's lists, closes the sheet on success or stores a failure text, and clears IsSubmitting
 * in finally.
 */
namespace Zenvivia.UI.Projects;

using Zenvivia.Core;
using Zenvivia.Core.Projects;

/// <summary>
/// Form fields for a new project; every field defaults to empty, so new CreateDraft() is a blank
/// form. Trimming happens only at submit.
/// </summary>
public sealed record CreateDraft(
    string Name = "",
    string Description = "",
    string Instructions = "");

/// <summary>
/// Closed set of modal kinds as nested records; Id combines the kind with the target id, e.g.
/// Rename of an entry with Id "p1" gives "rename:p1", and any other subtype yields an empty key.
/// </summary>
public abstract record CatalogSheet
{
    /// <summary>Стабильный ключ sheet'а: должен переживать ребилды.</summary>
    public string Id => this switch
    {
        Create => "create",
        Rename r => "rename:" + r.Entry.Id,
        Delete d => "delete:" + d.Entry.Id,
        Share s => "share:" + s.Model.ProjectId,
        _ => ""
    };

    /// <summary>
    /// Carries no data, so every create sheet has the same key "create".
    /// </summary>
    public sealed record Create : CatalogSheet;
    public sealed record Rename(CatalogEntry Entry) : CatalogSheet;
    public sealed record Delete(CatalogEntry Entry) : CatalogSheet;
    /// <summary>
    /// Keyed by the share model's ProjectId, not by a catalog entry.
    /// </summary>
    public sealed record Share(ShareModel Model) : CatalogSheet;
}

/// <summary>
/// Корневая панель списка проектов. «Каталог» — это не вкладка, а корень панели;
/// стек навигации — внутренний.
/// </summary>
public sealed class ProjectsModel : ProjectsObservable, IDisposable
{
    /// <summary>
    /// Top of the stack is the visible screen; empty means the catalog root. Only Go and Jump
    /// change it.
    /// </summary>
    private readonly List<ProjectsObservable> stack = [];
    private string query = "";
    private CreateDraft createDraft = new("", "", "");
    private string renameText = "";
    /// <summary>
    /// At most one modal at a time; null means none is open.
    /// </summary>
    private CatalogSheet? sheet;
    private string? sheetError;
    private bool isSubmitting;

    public ProjectsModel(ProjectsServices services)
        : this(services, new ModelEnvironment()) { }

    public ProjectsModel(ProjectsServices services, ModelEnvironment environment)
    {
        // Wiring Navigate to Go makes navigation started inside the hub land on this model's
        // stack.
        Hub = new ProjectsHub(services, environment);
        Hub.Navigate = Go;
        Root = Hub;
    }

    public ProjectsHub Hub { get; }

    /// <summary>Использовать проект как контекст активного чата.</summary>
    public Action<string> OnOpenChat
    {
        get => Hub.OnOpenChat;
        // A null assignment is replaced with a no-op, so the hub never stores a null callback
        // through this setter.
        set => Hub.OnOpenChat = value ?? (_ => { });
    }

    public Action<ProjectChatContext> OnNewChat
    {
        get => Hub.OnNewChat;
        set => Hub.OnNewChat = value ?? (_ => { });
    }

    /// <summary>Подключённые устройства. Прокидывают из Composition root.</summary>
    public DeviceFolders? DeviceFolders
    {
        get => Hub.DeviceFolders;
        set => Hub.DeviceFolders = value;
    }

    /// <summary>Стек внутренней навигации списка. Пуст — корень «Каталог».</summary>
    public IReadOnlyList<ProjectsObservable> Stack => stack;

    /// <summary>
    /// Null exactly when the stack is empty, i.e. when IsCatalog is true.
    /// </summary>
    public ProjectsObservable? Screen => stack.Count > 0 ? stack[^1] : null;

    public bool IsCatalog => stack.Count == 0;

    public string Query { get => query; set => Change(ref query, value); }

    /// <summary>Активная модалка каталога (одна за раз — iOS CatalogSheet). null — закрыта.</summary>
    public CatalogSheet? Sheet { get => sheet; set => Change(ref sheet, value); }

    public CreateDraft CreateDraft { get => createDraft; set => Change(ref createDraft, value); }

    public string RenameText { get => renameText; set => Change(ref renameText, value); }

    /// <summary>Ошибка отправки формы (iOS sheetError.err) — показывается в самом sheet'е.</summary>
    public string? SheetError { get => sheetError; private set => Change(ref sheetError, value); }

    public bool IsSubmitting { get => isSubmitting; private set => Change(ref isSubmitting, value); }

    public void Dispose() => Hub.Close();

    /// <summary>Открыть проект — для deep link.</summary>
    public void ShowProject(string id) => Hub.OpenProject(id);

    /// <summary>iOS ProjectsView.onAppear → hub.onAppear. При первом показе грузит всё; при
    /// каждом возврате на вкладку «Проекты» перезагружает каталог и обновляет раскрытые узлы
    /// дерева рабочих областей.</summary>
    public async Task ActivateAsync()
    {
        // Once loaded, only the catalog is reloaded; Catalog is read after that await, so the tree
        // refresh sees the fresh entries. While the first load is still running, neither branch
        // runs, so no second load starts in parallel.
        if (Hub.HasLoaded)
        {
            await Hub.ReloadCatalogAsync();
            await Hub.Tree.RefreshExpandedAsync(Catalog);
        }
        else if (!Hub.IsLoading)
        {
            await Hub.ReloadAsync();
        }
    }

    /// <summary>iOS ProjectsView.searchItems: проекты для поиска.</summary>
    public static async Task<IReadOnlyList<SearchItem>> SearchItemsAsync(
        ProjectsServices services, CancellationToken cancellation = default)
    {
        // Static and reads straight from the services, so it needs no model or hub; cancellation
        // applies only to the list call, and each summary maps to one item with its id, name,
        // description and update time.
        var projects = await services.Projects.ListAsync(cancellation);
        List<SearchItem> items =
        [
            .. projects.Select(summary => new SearchItem(
                summary.Id,
                summary.Project.Name,
                summary.Project.Description,
                summary.Project.UpdatedAt)),
        ];
        return items;
    }

    /// <summary>iOS hasCatalogItems/workspacesForCatalog: без Code рабочие области не
    /// показываются.</summary>
    public IReadOnlyList<CatalogEntry> Catalog
    {
        get
        {
            // With code disabled an empty workspace list is passed, so Build sees only projects.
            var codeProjects = Hub.IsCodeEnabled
                ? Hub.Workspaces
                : Array.Empty<WorkspaceSummary>();
            return CatalogEntry.Build(Hub.Projects, codeProjects);
        }
    }

    /// <summary>
    /// Rebuilds Catalog and filters it on every access, returning a new list each time.
    /// </summary>
    public IReadOnlyList<CatalogEntry> VisibleCatalog =>
        [.. Catalog.Where(entry => entry.Matches(Query))];

    private void Go(Destination destination)
    {
        // Back on an empty stack does nothing, but Changed is still raised. Each Project,
        // Workspace, Machines, Services or Service destination pushes a new screen model, so
        // navigating to the same target twice stacks two screens. A destination not matched here
        // only raises Changed.
        switch (destination)
        {
            case Destination.Back: if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); break;
            case Destination.Catalog: stack.Clear(); break;
            case Destination.Project project:
                stack.Add(new ProjectScreenModel(project.Id, Hub) { Tab = project.Tab });
                break;
            case Destination.Workspace workspaceDestination:
                stack.Add(new WorkspaceScreenModel(workspaceDestination.Id, Hub, workspaceDestination.Tab));
                break;
            case Destination.Machines:
                stack.Add(new MachinesModel(Hub));
                break;
            case Destination.Services:
                stack.Add(new ServicesBoardModel(Hub));
                break;
            case Destination.Service service:
                stack.Add(new ServiceDetailModel(service.Group, service.ServiceName, Hub));
                break;
        }
        Changed();
    }

    /// <summary>Навигация из верхнего тулбара. Рабочая область может отменить уход
    /// (RequestLeave) — тогда false.</summary>
    public bool Jump(Destination destination)
    {
        // Only a workspace on top is asked to confirm leaving; on refusal the stack is left
        // untouched and false is returned.
        if (Screen is WorkspaceScreenModel workspace && !workspace.RequestLeave())
        {
            return false;
        }
        // After the clear, Catalog leaves the stack empty, Back leaves it empty too, and any
        // destination Go pushes ends as a single screen.
        stack.Clear();
        if (destination is Destination.Catalog)
        {
            Changed();
            return true;
        }
        Go(destination);
        return true;
    }

    public void OpenEntry(CatalogEntry entry)
    {
        // Projects and workspaces open through different hub methods, chosen by the entry's
        // reference kind.
        if (entry.Reference.IsProject)
        {
            Hub.OpenProject(entry.Reference.Id);
        }
        else
        {
            Hub.OpenWorkspace(entry.Reference.Id);
        }
    }

    // ================= Модалки каталога =================

    /// <summary>FAB «создать проект» → модалка формы (iOS FAB + → sheet .create).</summary>
    public void PresentCreate()
    {
        // Resetting the draft and error before showing keeps an earlier form's text or failure
        // from reappearing.
        CreateDraft = new CreateDraft();
        SheetError = null;
        Sheet = new CatalogSheet.Create();
    }

    /// <summary>Меню строки → переименовать.</summary>
    public void PresentRename(CatalogEntry entry)
    {
        // Pre-fills the field with the current name, so an untouched submit sends the same name.
        RenameText = entry.Name;
        SheetError = null;
        Sheet = new CatalogSheet.Rename(entry);
    }

    /// <summary>Меню строки → удалить.</summary>
    public void PresentDelete(CatalogEntry entry)
    {
        SheetError = null;
        Sheet = new CatalogSheet.Delete(entry);
    }

    /// <summary>Меню строки → поделиться. Только для проектов.</summary>
    public void PresentShare(CatalogEntry entry)
    {
        // Workspace entries are ignored and no sheet opens.
        if (!entry.Reference.IsProject)
        {
            return;
        }

        Sheet = new CatalogSheet.Share(new ShareModel(entry.Reference.Id, entry.Name, Hub));
    }

    /// <summary>Пустая область / клавиша Escape. Пока идёт отправка — закрытие запрещено.</summary>
    public void DismissSheet()
    {
        // Blocking dismissal while submitting keeps the sheet open, so the pending request's error
        // can still be shown in it.
        if (IsSubmitting)
        {
            return;
        }
        Sheet = null;
        SheetError = null;
    }

    /// <summary>
    /// A whitespace-only name such as "  " trims to length 0 and cannot be submitted; the same rule
    /// holds for rename.
    /// </summary>
    public bool CanSubmitCreate => CreateDraft.Name.Trim().Length > 0 && !IsSubmitting;
    public bool CanSubmitRename => RenameText.Trim().Length > 0 && !IsSubmitting;

    /// <summary>CreateSheet.submit: POST → insert(created) → закрыть sheet → открыть новый.</summary>
    public async Task SubmitCreateAsync()
    {
        if (!CanSubmitCreate)
        {
            return;
        }
        IsSubmitting = true;
        SheetError = null;
        try
        {
            // All three fields are trimmed; the hub's list gets the server's returned project, not
            // the draft.
            var project = await Hub.Services.Projects.CreateAsync(
                CreateDraft.Name.Trim(),
                CreateDraft.Description.Trim(),
                CreateDraft.Instructions.Trim());
            // On success the new project is inserted, the sheet closed, the draft reset and the
            // project opened before the catalog reload; on failure the sheet and draft stay as
            // they were and the error shows in the sheet.
            Hub.Insert(project);
            Sheet = null;
            CreateDraft = new CreateDraft();
            Hub.OpenProject(project.Id);
            await Hub.ReloadCatalogAsync();
        }
        catch (Exception error)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось создать проект");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>RenameSheet.submit: патч только имени, ответ — replace.</summary>
    public async Task SubmitRenameAsync(CatalogEntry entry)
    {
        if (!CanSubmitRename)
        {
            return;
        }
        IsSubmitting = true;
        SheetError = null;
        // Trimmed once up front; only the name is patched, and the hub replaces its copy with the
        // server response.
        var name = RenameText.Trim();
        try
        {
            // Projects go through the projects service, workspaces through the code service.
            if (entry.Reference.IsProject)
            {
                var project = await Hub.Services.Projects.UpdateAsync(
                    entry.Reference.Id,
                    new ProjectPatch { Name = name });
                Hub.Replace(project);
            }
            else
            {
                var workspace = await Hub.Services.Code.UpdateWorkspaceAsync(
                    entry.Reference.Id,
                    new WorkspacePatch { Name = name });
                Hub.Replace(workspace);
            }
            Sheet = null;
        }
        catch (Exception error)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось сохранить изменения. Попробуйте ещё раз.");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>DeleteSheet.remove: DELETE → remove → закрыть sheet + тост. Для рабочей области
    /// сначала GET workspace — идущая задача блокирует удаление.</summary>
    public async Task SubmitDeleteAsync(CatalogEntry entry)
    {
        // Пока отправка в полёте, повторный клик игнорируется.
        if (IsSubmitting)
        {
            return;
        }
        IsSubmitting = true;
        SheetError = null;
        try
        {
            var id = entry.Reference.Id;
            if (entry.Reference.IsProject)
            {
                await Hub.Services.Projects.DeleteAsync(id);
                Hub.RemoveProject(id);
            }
            else
            {
                // The workspace is fetched fresh, so a task started since the catalog loaded still
                // blocks deletion.
                var workspace = await Hub.Services.Code.WorkspaceAsync(id);
                if (workspace.IsTaskRunning)
                {
                    SheetError = "Дождитесь завершения задачи проекта, чтобы удалить его.";
                    // Returning here still runs finally, clearing IsSubmitting, and leaves the
                    // sheet open with the message.
                    return;
                }
                await Hub.Services.Code.DeleteWorkspaceAsync(id);
                Hub.RemoveWorkspace(id);
            }
            Sheet = null;
            // The notice is shown only after the delete and the local removal have both succeeded.
            Hub.Show(new Notice("Проект удалён", StatusTone.Info));
        }
        catch (Exception error)
        {
            SheetError = ProjectsFailures.FailureText(error, "Не удалось сохранить изменения. Попробуйте ещё раз.");
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Wording differs only in where the chats remain: project chats stay in the shared list,
    /// workspace chats in the chat archive.
    /// </summary>
    public static string DeleteMessage(CatalogEntry entry) => entry.IsProject
        ? $"«{entry.Name}»: файлы проекта будут удалены, а чаты останутся в общем списке."
        : $"«{entry.Name}»: файлы будут удалены, а чаты останутся в архиве чатов.";

    /// <summary>Только для превью: открыть окно уже с содержимым sheet'а.</summary>
    public void Seed(string? sheetError) => SheetError = sheetError;
}
