using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Zenvivia.UI.Customization;

/// <summary>
/// A dashed zone that takes one file: dropped on it, or picked in the system dialog on click.
/// Only the listed extensions are taken; a file that cannot be read reports a failure.
/// </summary>
internal sealed class FileDropZone : Button
{
    private readonly string[] extensions;
    private readonly Action<string, byte[]> onPicked;
    private readonly Action onFailed;
    private readonly TextBlock title = Ui.Text("", "labelStrong", "Text", wrap: true);

    public FileDropZone(string hint, string[] extensions, Action<string, byte[]> onPicked, Action onFailed)
    {
        this.extensions = extensions;
        this.onPicked = onPicked;
        this.onFailed = onFailed;
        title.TextAlignment = TextAlignment.Center;
        var note = Ui.Text(hint, "caption", "TextSecondary", wrap: true);
        note.TextAlignment = TextAlignment.Center;
        var icon = Ui.Icon("square.and.arrow.up", 22);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        Classes.Add("ghost");
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Padding = new Thickness(0);
        Content = Ui.Res(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 24),
            Background = Brushes.Transparent,
            Child = Ui.Stack(6, icon, title, note),
        }, Border.BorderBrushProperty, "HairlineStrong");
        Click += async (_, _) => await PickAsync();
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, drag) =>
        {
            drag.DragEffects = drag.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
            drag.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, async (_, drop) =>
        {
            if ((drop.DataTransfer.TryGetFiles() ?? []).OfType<IStorageFile>().FirstOrDefault() is not { } file) return;
            drop.Handled = true;
            await TakeAsync(file);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    protected override Type StyleKeyOverride => typeof(Button);

    /// <summary>The zone's main line: what to do, or the chosen file's name.</summary>
    public string Title
    {
        get => title.Text ?? "";
        set => title.Text = value;
    }

    private async Task PickAsync()
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(string.Join(", ", extensions.Select(extension => "." + extension))) { Patterns = [.. extensions.Select(extension => "*." + extension)] }],
        });
        if (files.FirstOrDefault() is { } file) await TakeAsync(file);
    }

    private async Task TakeAsync(IStorageFile file)
    {
        using (file)
        {
            if (!extensions.Any(extension => file.Name.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)))
            {
                onFailed();
                return;
            }
            try
            {
                await using var stream = await file.OpenReadAsync();
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer);
                onPicked(file.Name, buffer.ToArray());
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                onFailed();
            }
        }
    }
}
