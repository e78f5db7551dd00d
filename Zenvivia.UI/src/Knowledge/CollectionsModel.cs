/*
 * Supplies the row objects for a knowledge-base tree. An immutable TreeRowState holds what one row
 * shows, and the subclasses of TreeRow (collection, document, and loading or failed note) turn it
 * into bindable properties. Update swaps in a new state and raises a notification only when record
 * equality finds a difference. Commands are created once in each constructor, but they read State
 * when they run, so they follow later updates. The actual work of toggling, uploading, renaming,
 * deleting and loading is passed on to the owning RagCollectionsModel.
 */
using Zenvivia.Core.Knowledge;

namespace Zenvivia.UI.Knowledge;

/// <summary>
/// Being a record, its equality compares Kind, Depth and every init property. Node, Collection and
/// Document are compared with their own Equals, and Update relies on this comparison.
/// </summary>
internal sealed record TreeRowState(
    TreeRowKind Kind,
    int Depth)
{
    public RagTreeNode? Node { get; init; }

    public RagCollection? Collection { get; init; }

    public RagDocument? Document { get; init; }

    public string Title { get; init; } = "";

    public string Detail { get; init; } = "";

    public bool CanExpand { get; init; }

    public bool IsExpanded { get; init; }

    public bool IsRenaming { get; init; }

    public bool IsBusy { get; init; }

    public bool IsUploading { get; init; }

    public string Draft { get; init; } = "";
}

/// <summary>
/// Один ряд дерева «Базы знаний». Уже показанный ряд получает новое состояние через
/// <see cref="Update(TreeRowState)" /> и сообщает об изменении, только если состояние действительно другое.
/// Команды рядов лежат здесь, а моделью остаются только вызовы.
/// </summary>
public abstract class TreeRow : Design.Observable
{
    private protected TreeRow(RagCollectionsModel owner, TreeRowState state) =>
        (Owner, State) = (owner, state);

    private protected RagCollectionsModel Owner { get; }

    internal TreeRowState State { get; private set; }

    /// <summary>Иерархия только в коллекциях; вложенный документ просто чуть отступает.</summary>
    private protected virtual double Inset => State.Depth * RagCollectionsModel.Indent + 20d;

    /// <summary>
    /// For a document row at depth d, the left padding is 16 + d·Indent + 20. A collection row
    /// overrides Inset and drops the 20, giving 16 + d·Indent.
    /// </summary>
    public Avalonia.Thickness Padding => new(16d + Inset, 0d, 12d, 0d);

    internal void Update(TreeRowState state)
    {
        // An equal state makes no notification, so rebuilding the tree with unchanged rows leaves
        // their bindings quiet.
        if (State == state)
            return;

        State = state;
        // State is assigned before Raise, so handlers read the new values.
        Raise("");
    }
}

public sealed class CollectionTreeRow : TreeRow
{
    private bool isDropTargeted;

    internal CollectionTreeRow(RagCollectionsModel owner, TreeRowState state)
        : base(owner, state)
    {
        // The check runs at execution time, so a row being renamed, one that cannot expand, or one
        // with no Node does nothing.
        ToggleCommand = new Design.Command(() =>
        {
            if (IsToggleable && State.Node is { } node)
                Owner.Toggle(node);
        });
        AttachCommand = new Design.Command(() => Owner.ChooseFilesAsync(Collection));
        CommitRenameCommand = new Design.Command(() => Owner.CommitRenameAsync());
        CancelRenameCommand = new Design.Command(Owner.CancelRename);
    }

    private protected override double Inset => State.Depth * RagCollectionsModel.Indent;

    /// <summary>
    /// Collection rows require State.Collection to be set; the properties below dereference it
    /// without a check.
    /// </summary>
    public RagCollection Collection => State.Collection!;

    public string Title => State.Title;

    /// <summary>
    /// Falls back to the name when the description is empty.
    /// </summary>
    public string Tooltip => Collection.Description.Length > 0 ? Collection.Description : Collection.Name;

    public string Summary => State.Detail;

    public bool CanExpand => State.CanExpand;

    public bool IsExpanded => State.IsExpanded;

    /// <summary>
    /// An opacity of zero hides the chevron but keeps its layout space.
    /// </summary>
    public double ChevronOpacity => State.CanExpand ? 1 : 0;

    public bool IsRenaming => State.IsRenaming;

    public bool ShowsTitle => !State.IsRenaming;

    public bool IsToggleable => State.CanExpand && !State.IsRenaming;

    public bool IsRenameEnabled => !State.IsBusy;

    /// <summary>
    /// The draft lives on the owner, so every collection row reads and writes the same text.
    /// </summary>
    public string RenameDraft
    {
        get => Owner.RenameDraft;
        set => Owner.RenameDraft = value;
    }

    public string RenameLabel =>
        $"Название коллекции {Collection.Name}";

    public bool IsReadOnly => Collection.IsReadOnly;

    /// <summary>
    /// Only Leaf collections with the Contribute capability accept files. Both IsUploading and
    /// ShowsAttach are false for all other collections.
    /// </summary>
    public bool CanUpload =>
        Collection.Kind == RagCollectionKind.Leaf &&
        Collection.Capabilities.Contribute;

    public bool IsUploading => CanUpload && State.IsUploading;

    public bool ShowsAttach => CanUpload && !State.IsUploading;

    public bool HasMenu => Collection.Capabilities.Contribute || Collection.Capabilities.Manage;

    public string MenuHelp => $"Действия с коллекцией {Collection.Name}";

    /// <summary>
    /// Built anew from the owner on each read, and empty when neither Contribute nor Manage is
    /// granted.
    /// </summary>
    public IReadOnlyList<KnowledgeMenuItem> Menu =>
        HasMenu ? Owner.Menu(Collection) : [];

    public bool IsDropTargeted
    {
        get => isDropTargeted;
        // Combined with CanUpload, so a row that cannot upload never stays marked as a drop
        // target.
        set => Set(ref isDropTargeted, value && CanUpload);
    }

    public Design.Command ToggleCommand { get; }

    public Design.Command AttachCommand { get; }

    public Design.Command CommitRenameCommand { get; }

    public Design.Command CancelRenameCommand { get; }

    public void Drop(IReadOnlyList<LocalItem> items)
    {
        // The highlight is cleared first, even when nothing is uploaded. The upload call is not
        // awaited.
        IsDropTargeted = false;
        if (CanUpload && items.Count > 0)
            Owner.UploadAsync(items, Collection);
    }
}

public sealed class DocumentTreeRow : TreeRow
{
    internal DocumentTreeRow(RagCollectionsModel owner, TreeRowState state)
        : base(owner, state)
    {
        // Only assigns a DeleteDocument sheet for this row's collection and document on the owner;
        // no deletion happens here.
        DeleteCommand = new Design.Command(() =>
        {
            if (CanDelete)
                Owner.Sheet = new CollectionsSheet.DeleteDocument(State.Collection!, Document);
        });
    }

    public RagDocument Document => State.Document!;

    public string Title => State.Title;

    public string Label => State.Detail;

    public string Symbol => KnowledgeIcons.ForExtension(Document.FileExtension);

    /// <summary>
    /// Taken from the parent collection's Manage capability, so document rows also need
    /// State.Collection to be set.
    /// </summary>
    public bool CanDelete => State.Collection!.Capabilities.Manage;

    public Design.Command DeleteCommand { get; }
}

public sealed class NoteTreeRow : TreeRow
{
    internal NoteTreeRow(RagCollectionsModel owner, TreeRowState state)
        : base(owner, state)
    {
        // Reloads documents for this row's collection alone.
        RetryCommand = new Design.Command(() =>
            Owner.LoadDocumentsAsync([State.Collection!.Id]));
    }

    /// <summary>
    /// Any kind other than Failed shows the loading text.
    /// </summary>
    public bool IsFailed => State.Kind == TreeRowKind.Failed;

    public string Text =>
        IsFailed ? "Не удалось загрузить документы." : "Загружаю документы...";

    public Design.Command RetryCommand { get; }
}
