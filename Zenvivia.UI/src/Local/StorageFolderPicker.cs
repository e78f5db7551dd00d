using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Zenvivia.UI.Local;

/// <summary>
/// Системный выбор папки — <see cref="IStorageProvider.OpenFolderPickerAsync"/>
/// через TopLevel главного окна. Живёт в Zenvivia.UI, чтобы Avalonia-типы не попадали в ядро.
/// </summary>
public sealed class StorageFolderPicker : IFolderPicker
{
    private readonly Func<TopLevel?> window;

    public StorageFolderPicker(Func<TopLevel?> window)
    {
        this.window = window;
    }

    public async Task<string?> PickFolderAsync(string message)
    {
        // With no window there is no dialog; the caller gets null, the same as on cancel.
        if (window() is not { } top) return null;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = message,
            AllowMultiple = false,
        });
        // Cancelling gives an empty list. A chosen folder with no local path also yields null.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
