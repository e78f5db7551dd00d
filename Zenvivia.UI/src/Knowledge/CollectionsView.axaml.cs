using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Linq;
using Zenvivia.UI.Kit;
using AvaloniaControl = Avalonia.Controls.Control;

namespace Zenvivia.UI.Knowledge;

/// <summary>Tree of knowledge collections with their documents and notes, inline rename and file-drop upload.</summary>
public partial class CollectionsView : UserControl
{
    RagCollectionsModel? model;
    string? renamingId;
    CollectionTreeRow? dropTarget;

    public CollectionsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as RagCollectionsModel);
        // Upload drop — the folder row is the target; bubbling sees every child row's pass-through.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => Target(null), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    void Attach(RagCollectionsModel? next)
    {
        // Unsubscribe from the outgoing model first; otherwise its changes keep driving this view
        // after the swap.
        if (model is not null) model.PropertyChanged -= OnModelChanged;
        model = next;
        // Seed from the new model so OnModelChanged reacts only to later transitions of
        // RenamingId.
        renamingId = next?.RenamingId;
        if (model is not null) model.PropertyChanged += OnModelChanged;
        // Posted at Loaded priority so the rename input is laid out and visible before it is
        // searched for; an immediate call would find none.
        if (renamingId is not null) Dispatcher.UIThread.Post(FocusRename, DispatcherPriority.Loaded);
    }

    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change arrives here; only a change of RenamingId matters, and null means
        // renaming ended with nothing to focus.
        if (model is null || model.RenamingId == renamingId) return;
        renamingId = model.RenamingId;
        if (renamingId is not null) Dispatcher.UIThread.Post(FocusRename, DispatcherPriority.Loaded);
    }

    /// Put the caret into the newly mounted rename input — its own row, not some stale one.
    void FocusRename()
    {
        var input = Tree.GetVisualDescendants().OfType<TextInput>()
            .FirstOrDefault(input => input is
            {
                IsEffectivelyVisible: true,
                DataContext: CollectionTreeRow { IsRenaming: true },
            });
        if (input is null) return;
        input.Focus();
        input.SelectAll();
    }

    // Rename keys — Enter commits, Escape reverts; both swallowed so nothing else reacts.
    void OnRenameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not AvaloniaControl { DataContext: CollectionTreeRow row }) return;
        switch (e.Key)
        {
            case Key.Enter: row.CommitRenameCommand.Execute(null); break;
            case Key.Escape: row.CancelRenameCommand.Execute(null); break;
            // Other keys stay unhandled so typing reaches the input.
            default: return;
        }
        e.Handled = true;
    }

    // Collection row ⋯ — opens the row's menu popup.
    void OnMenuClick(object? sender, RoutedEventArgs e)
    {
        if (sender is AvaloniaControl { DataContext: CollectionTreeRow row }) KnowledgeMenus.Show((AvaloniaControl)sender!, row.Menu, false);
    }

    void OnCollectionMenu(object? sender, ContextRequestedEventArgs e)
    {
        // Rows without a menu leave the request unhandled for outer handlers.
        if (sender is not AvaloniaControl { DataContext: CollectionTreeRow row } control || !row.HasMenu) return;
        KnowledgeMenus.Show(control, row.Menu, true);
        e.Handled = true;
    }

    /// The collection row under the pointer — the whole card is the drop target, not just its ⋯ button.
    void Target(CollectionTreeRow? row)
    {
        // DragOver fires repeatedly over the same row, so an unchanged target is a no-op.
        if (ReferenceEquals(dropTarget, row)) return;
        if (dropTarget is not null) dropTarget.IsDropTargeted = false;
        dropTarget = row;
        if (row is not null) row.IsDropTargeted = true;
    }

    /// <summary>
    /// Any child of a row shares the row's DataContext, so dropping anywhere on the card resolves
    /// to it.
    /// </summary>
    static CollectionTreeRow? Accepting(DragEventArgs e) =>
        (e.Source as StyledElement)?.DataContext is CollectionTreeRow { CanUpload: true } r && e.DataTransfer.Contains(DataFormat.File)
            ? r : null;

    void OnDragOver(object? sender, DragEventArgs e)
    {
        var row = Accepting(e);
        // `Copy`, not `None` — Avalonia encodes "reject" as the None effect, so both the drop and
        // Linux's "copy-only" remap key off the target rather than the source effect.
        e.DragEffects = row is null ? DragDropEffects.None : DragDropEffects.Copy;
        Target(row);
        e.Handled = true;
    }

    void OnDrop(object? sender, DragEventArgs e)
    {
        var row = Accepting(e);
        // Clear the highlight before the early return so a rejected drop does not leave a row lit.
        Target(null);
        if (row is null) return;
        row.Drop(StorageFilePanels.Items(e.DataTransfer.TryGetFiles()));
        e.Handled = true;
    }
}
