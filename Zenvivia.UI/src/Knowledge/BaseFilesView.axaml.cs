/*
 * Lets files be dropped onto a drop area and passes them to the bound model for upload, and opens
 * a context menu for file rows. Drag-over, leave and drop all set the model's IsDropTargeted flag,
 * and a drag is accepted only when the model allows uploads and the data carries files.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Knowledge;

public partial class BaseFilesView : UserControl
{
	public BaseFilesView()
	{
		InitializeComponent();
		// Direct plus Bubble routing lets drags over child elements inside the drop area reach
		// these handlers too.
		DropArea.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
		DropArea.AddHandler(DragDrop.DragLeaveEvent, (_, _) => Target(false), RoutingStrategies.Direct | RoutingStrategies.Bubble);
		DropArea.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
	}

	/// <summary>
	/// Null when there is no data context or it has another type; then Target does nothing and
	/// Accepts returns false.
	/// </summary>
	private KnowledgeBaseFilesModel? Model => DataContext as KnowledgeBaseFilesModel;

	private void Target(bool isTargeted)
	{
		KnowledgeBaseFilesModel? model = Model;
		if (model is not null) model.IsDropTargeted = isTargeted;
	}

	private bool Accepts(DragEventArgs e)
	{
		return Model?.CanUpload == true && e.DataTransfer.Contains(DataFormat.File);
	}

	private void OnDragOver(object? sender, DragEventArgs e)
	{
		bool accepted = Accepts(e);
		e.DragEffects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
		Target(accepted);
		e.Handled = true;
	}

	private void OnDrop(object? sender, DragEventArgs e)
	{
		// The flag is cleared before the check, so a rejected drop still clears it.
		Target(false);
		if (!Accepts(e) || Model is null) return;
		Model.UploadAsync(StorageFilePanels.Items(e.DataTransfer.TryGetFiles()));
		e.Handled = true;
	}

	private void OnRowMenu(object? sender, ContextRequestedEventArgs e)
	{
		// Senders without a FileRow data context get no menu and leave the event unhandled.
		if (sender is not Control anchor || anchor.DataContext is not FileRow row) return;
		KnowledgeMenus.Show(anchor, row.Menu, true);
		e.Handled = true;
	}
}
