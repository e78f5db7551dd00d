using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Zenvivia.UI.Customization;

/// <summary>Exported files leaving the app: saved where the user picks, or opened in the system's app for them.</summary>
internal static class FileExport
{
    /// <summary>Asks where to save and writes the file there; false only when the save fails
    /// (a dismissed dialog is no failure).</summary>
    public static async Task<bool> SaveAsync(Visual origin, ExportedFile file)
    {
        if (TopLevel.GetTopLevel(origin) is not { } top) return false;
        try
        {
            var target = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = file.Name,
                ShowOverwritePrompt = true,
            });
            if (target is null) return true;
            using (target)
            {
                await using var stream = await target.OpenWriteAsync();
                await stream.WriteAsync(file.Data);
            }
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Writes the file to a temporary folder and opens it with the system's app for it.</summary>
    public static async Task<bool> OpenAsync(Visual origin, ExportedFile file)
    {
        if (TopLevel.GetTopLevel(origin) is not { } top) return false;
        try
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("zenvivia-").FullName, Path.GetFileName(file.Name));
            await File.WriteAllBytesAsync(path, file.Data);
            return await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
