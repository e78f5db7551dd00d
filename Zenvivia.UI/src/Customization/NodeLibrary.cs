/*
 * Backs the node library tab. It loads library nodes from the workflow service and turns them into
 * tiles, filtered by the chosen tab and the search text. It also runs two separate flows, draft
 * editing (create or update a template) and deletion confirmation. Each flow has a busy flag and
 * an error string, and while it is busy, cancel and update calls are ignored. On success, the flow
 * clears its draft or target and reloads the list.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

// Вкладка «Узлы»: библиотека узлов. Два подраздела: стандартные узлы и кастомные, которые можно создавать,
// править и удалять.

internal static class NodeLibraryTabs
{
    /// <summary>
    /// Any tab other than Standard gets the custom title.
    /// </summary>
    public static string Title(this NodeLibraryTab tab) => tab switch
    {
        NodeLibraryTab.Standard => "Стандартные узлы",
        _ => "Кастомные узлы"
    };
}

// Раскрытый редактор шаблона. Id шаблона при создании ещё не существует на сервере.
internal sealed record NodeLibraryDraft(string? TemplateId, WorkflowNode Node)
{
    /// <summary>
    /// A title of only spaces trims to length 0 and is invalid, so SaveDraftAsync refuses it.
    /// </summary>
    public bool IsValid => Node.Title.Trim().Length > 0;
}

internal sealed class NodeLibraryModel : Model
{
    CustomizationContext context;
    NodeLibraryTab tab;
    string query;
    Loadable<IReadOnlyList<WorkflowLibraryNode>> nodes;
    NodeLibraryDraft? draft;
    bool isSavingDraft;
    string? draftError;
    WorkflowLibraryNode? deletionTarget;
    bool isDeleting;
    string? deletionError;

    public NodeLibraryModel(CustomizationContext context)
    {
        this.context = context;
        query = "";
    }

    public NodeLibraryTab Tab { get => tab; set => Set(ref tab, value); }
    public string Query { get => query; set => Set(ref query, value); }
    public Loadable<IReadOnlyList<WorkflowLibraryNode>> Nodes { get => nodes; private set => Set(ref nodes, value); }
    public NodeLibraryDraft? Draft { get => draft; private set => Set(ref draft, value); }
    public bool IsSavingDraft { get => isSavingDraft; private set => Set(ref isSavingDraft, value); }
    public string? DraftError { get => draftError; private set => Set(ref draftError, value); }
    public WorkflowLibraryNode? DeletionTarget { get => deletionTarget; private set => Set(ref deletionTarget, value); }
    public bool IsDeleting { get => isDeleting; private set => Set(ref isDeleting, value); }
    public string? DeletionError { get => deletionError; private set => Set(ref deletionError, value); }

    public async Task LoadAsync()
    {
        // The state switches to Loading only when no list exists yet, so a reload after a save or
        // delete keeps the old tiles on screen.
        if (Nodes.Value == null) Nodes = Loadable<IReadOnlyList<WorkflowLibraryNode>>.Loading;
        try
        {
            var library = await context.Services.Workflows.LibraryNodesAsync();
            Nodes = Loadable<IReadOnlyList<WorkflowLibraryNode>>.Loaded(library);
        }
        catch (Exception error)
        {
            // A cancellation returns quietly and leaves Nodes as it was.
            if (ServiceErrors.IsCancellation(error)) return;
            // The failure is shown only when nothing was loaded before; a failed reload keeps the
            // stale list.
            if (Nodes.Value == null) Nodes = Loadable<IReadOnlyList<WorkflowLibraryNode>>.Failed("Не удалось загрузить библиотеку узлов.");
        }
    }

    // Проекция на строке, не кеш. Системные/кастомные вкладки; все фильтруются одним полем по названию
    // и описанию. Ветвление едет в строке стандартных как вручную посаженный узел.
    public IReadOnlyList<WorkflowLibraryNode> Tiles
    {
        get
        {
            // Before the first load the source is empty, yet the Standard tab still shows the
            // branch tile.
            var source = Nodes.Value ?? Array.Empty<WorkflowLibraryNode>();
            var scoped = Tab == NodeLibraryTab.Standard
                ? new[] { WorkflowLibraryNode.Branch() }.Concat(source.Where(node => node.IsPreset))
                : source.Where(node => !node.IsPreset);
            // The query and each node's "Title Summary" go through the same SearchKey and are
            // compared as an ordinal substring; an empty key keeps every scoped tile.
            var needle = Format.SearchKey(Query);
            return needle.Length == 0
                ? scoped.ToList()
                : scoped.Where(node => Format.SearchKey($"{node.Title} {node.Summary}").Contains(needle, StringComparison.Ordinal)).ToList();
        }
    }

    public void StartTemplate(WorkflowNode node)
    {
        DraftError = null;
        // A null TemplateId marks a new template, so saving creates instead of updating.
        Draft = new NodeLibraryDraft(null, node);
    }

    public void StartEditing(WorkflowLibraryNode template)
    {
        // Preset nodes cannot be edited, and the call is ignored.
        if (template.IsPreset) return;
        DraftError = null;
        Draft = new NodeLibraryDraft(template.Id, template.MakeNode(template.Id));
    }

    public void UpdateDraft(WorkflowNode node)
    {
        var current = Draft;
        // Edits are dropped while a save is running, so the draft on screen matches what is being
        // sent.
        if (current == null || IsSavingDraft) return;
        Draft = current with { Node = node };
        DraftError = null;
    }

    public void CancelDraft()
    {
        // The editor cannot be closed in the middle of a save.
        if (IsSavingDraft) return;
        Draft = null;
        DraftError = null;
    }

    public async Task SaveDraftAsync()
    {
        var current = Draft;
        // Works on a snapshot of the draft. Invalid drafts and overlapping saves are ignored.
        if (current == null || !current.IsValid || IsSavingDraft) return;
        IsSavingDraft = true;
        DraftError = null;
        var title = current.Node.Title.Trim();
        // The config comes from the node's raw JSON; if it has none, an empty object is sent.
        var config = current.Node.Raw.At("config") ?? new JsonObject();
        try
        {
            if (current.TemplateId is { } id)
                await context.Services.Workflows.UpdateLibraryNodeAsync(id, title, config);
            else
            {
                await context.Services.Workflows.CreateLibraryNodeAsync(current.Node.Kind, title, config);
                // The success notice is shown only on the create path.
                context.Notify(KitTone.Success, "Шаблон сохранён в библиотеку.");
            }
            // LoadAsync catches its own errors, so the catch below covers only the service calls;
            // a failed reload still leaves the draft closed.
            Draft = null;
            await LoadAsync();
        }
        catch (Exception error)
        {
            // On cancellation the draft stays open with no error, and finally still clears the
            // busy flag.
            if (ServiceErrors.IsCancellation(error)) return;
            DraftError = "Не удалось сохранить шаблон. Попробуйте ещё раз.";
        }
        finally
        {
            IsSavingDraft = false;
        }
    }

    public void RequestDeletion(WorkflowLibraryNode template)
    {
        // Presets cannot be deleted, and the request is ignored.
        if (template.IsPreset) return;
        DeletionError = null;
        DeletionTarget = template;
    }

    public void CancelDeletion()
    {
        // The dialog cannot be closed while a delete is running.
        if (IsDeleting) return;
        DeletionTarget = null;
        DeletionError = null;
    }

    public async Task ConfirmDeletionAsync()
    {
        var template = DeletionTarget;
        if (template == null || IsDeleting) return;
        IsDeleting = true;
        DeletionError = null;
        try
        {
            await context.Services.Workflows.DeleteLibraryNodeAsync(template.Id);
            // The target is cleared before the reload, so the confirmation closes even if the
            // reload fails.
            DeletionTarget = null;
            await LoadAsync();
        }
        catch (Exception error)
        {
            // On cancellation the target stays set with no error shown.
            if (ServiceErrors.IsCancellation(error)) return;
            DeletionError = "Не удалось удалить шаблон. Попробуйте ещё раз.";
        }
        finally
        {
            IsDeleting = false;
        }
    }
}
