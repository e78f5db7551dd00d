using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Chat;
namespace Zenvivia.UI.Projects;
/// <summary>
/// The native file pickers — save-to-disk for a project file, and the
/// project upload. Neither has a command surface, so file panels anchor
/// through the origin visual's top level.
/// </summary>
internal static class FilePanels
{
    /// <summary>
    /// Lets the user choose where a project file is saved and streams it
    /// there. Returns false when the file could not be written.
    /// </summary>
    public static async Task<bool> SaveAsync(Visual origin, byte[] data, string suggestedName)
    {
        // Only I/O and access failures return false. A missing window or a cancelled picker both
        // return true, so false always means a write was attempted and failed. Other exceptions
        // propagate.
        TopLevel? top = TopLevel.GetTopLevel(origin);
        if (top is null)
        {
            return true; // nothing to save into.
        }
        // For example, "plan.docx" gives "docx". A name with no extension gives an empty string,
        // which becomes a null DefaultExtension so the picker adds none.
        string extension = Path.GetExtension(suggestedName).TrimStart('.');
        try
        {
            IStorageProvider provider = top.StorageProvider;
            FilePickerSaveOptions options = new FilePickerSaveOptions();
            options.SuggestedFileName = suggestedName;
            options.DefaultExtension = extension.Length > 0 ? extension : null;
            options.ShowOverwritePrompt = true;
            using (IStorageFile? file = await provider.SaveFilePickerAsync(options))
            {
                if (file is null)
                {
                    return true; // cancelled — nothing saved.
                }
                await using Stream stream = await file.OpenWriteAsync();
                await stream.WriteAsync(data);
                return true;
            }
        }
        catch (Exception _) when (_ is IOException || _ is UnauthorizedAccessException)
        {
            return false;
        }
    }
    /// <summary>
    /// The native project-file picker, filtered to the upload extensions,
    /// wrapped for the model.
    /// </summary>
    public static async Task<IReadOnlyList<PickedFile>> ChooseProjectFilesAsync(Visual origin)
    {
        TopLevel? top = TopLevel.GetTopLevel(origin);
        if (top is null)
        {
            return Array.Empty<PickedFile>();
        }
        IStorageProvider provider = top.StorageProvider;
        FilePickerOpenOptions options = new FilePickerOpenOptions();
        options.Title = "Загрузить";
        options.AllowMultiple = true;
        FilePickerFileType type = new FilePickerFileType("Документы");
        // Each upload extension becomes a glob, so "pdf" becomes "*.pdf". All of them go into one
        // "Документы" filter.
        type.Patterns = ProjectRules.UploadExtensions.Select((string extension) => "*." + extension).ToList();
        options.FileTypeFilter = [type];
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(options);
        // Nothing is read here. Each file is only wrapped until the model asks for its bytes.
        return files.Select(Picked).ToList();
    }
    private static PickedFile Picked(IStorageFile file)
    {
        // The read is deferred until the model invokes this delegate. The whole file is then
        // buffered in memory, and the storage handle is released after the copy.
        return new PickedFile(file.Name, async () => {
            await using Stream stream = await file.OpenReadAsync();
            using MemoryStream buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            file.Dispose();
            return buffer.ToArray();
        });
    }
    /// <summary>
    /// Opens the link's target — web addresses only; other schemes are ignored.
    /// </summary>
    public static void Open(Visual origin, Uri address)
    {
        if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }
        // The launch is not awaited and its result is ignored. Without a top level, nothing opens.
        TopLevel.GetTopLevel(origin)?.Launcher.LaunchUriAsync(address);
    }
}
