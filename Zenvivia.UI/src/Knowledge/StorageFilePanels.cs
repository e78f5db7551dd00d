/*
 * Connects knowledge file actions to the storage pickers and launcher of the window returned by
 * the given function. Each method asks for that window at call time. When there is none, it
 * returns an empty list, null or false without showing anything. Picked files come back as
 * LocalItem or LocalDestination values, and their read or write runs only when the returned
 * delegate is later invoked.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Zenvivia.Core.Knowledge;

namespace Zenvivia.UI.Knowledge;

public sealed class StorageFilePanels(Func<TopLevel?> window) : IKnowledgeFilePanels
{
    public async Task<IReadOnlyList<LocalItem>> ChooseFilesAsync(IReadOnlyList<string> extensions)
    {
        TopLevel? owner = window();
        if (owner is null)
        {
            return [];
        }

        var options = new FilePickerOpenOptions
        {
            Title = "Загрузить",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Подходят файлы " + FileFormat.ExtensionsList(extensions))
                {
                    Patterns = FileFormat.Patterns(extensions)
                }
            ]
        };
        IReadOnlyList<IStorageFile> items = await owner.StorageProvider.OpenFilePickerAsync(options);
        return Items(items);
    }

    public async Task<LocalDestination?> ChooseDestinationAsync(string fileName)
    {
        TopLevel? owner = window();
        if (owner is null)
        {
            return null;
        }

        var options = new FilePickerSaveOptions
        {
            SuggestedFileName = fileName,
            ShowOverwritePrompt = true
        };
        IStorageFile? file = await owner.StorageProvider.SaveFilePickerAsync(options);
        if (file is null)
        {
            return null;
        }

        // The reported name is the one chosen in the picker. When invoked, the delegate writes the
        // whole buffer to that file in one call.
        return new LocalDestination(file.Name, async (data, cancellation) =>
        {
            await using System.IO.Stream output = await file.OpenWriteAsync();
            await output.WriteAsync(data, cancellation);
            file.Dispose();
        });
    }

    public async Task<bool> OpenAsync(string path)
    {
        TopLevel? owner = window();
        // False when there is no window; otherwise the launcher's own result.
        return owner is not null
            && await owner.Launcher.LaunchFileInfoAsync(new System.IO.FileInfo(path));
    }

    public static IReadOnlyList<LocalItem> Items(IEnumerable<IStorageItem> items)
    {
        var result = new List<LocalItem>();
        // A null sequence counts as empty. Items that are not files become LocalItem.Folder
        // entries carrying only their name.
        result.AddRange((items ?? Array.Empty<IStorageItem>()).Select(item =>
            item is IStorageFile file
                ? new LocalItem(file.Name, async cancellation =>
                {
                    // Each reader copies the whole file into memory and returns it as one byte
                    // array.
                    await using System.IO.Stream input = await file.OpenReadAsync();
                    using var buffer = new System.IO.MemoryStream();
                    await input.CopyToAsync(buffer, cancellation);
                    file.Dispose();
                    return buffer.ToArray();
                })
                : LocalItem.Folder(item.Name)));
        return result;
    }
}
