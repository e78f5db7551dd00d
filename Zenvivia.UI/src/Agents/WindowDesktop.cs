/*
 * Carries out the desktop operations (clipboard copy, opening web links, picking one file) through
 * the Avalonia window that holds the given visual. The window is looked up on every call, so while
 * the visual is detached, each operation does nothing or returns null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.Agents;

internal sealed class WindowDesktop : IAgentsDesktop
{
    private Visual Anchor;

    public WindowDesktop(Visual anchor)
    {
        Anchor = anchor;
    }

    private TopLevel? Window => TopLevel.GetTopLevel(Anchor);

    public async Task CopyAsync(string text)
    {
        var clipboard = Window?.Clipboard;
        if (clipboard is null)
        {
            return;
        }
        // Clipboard errors are swallowed, so copying never throws to the caller.
        try
        {
            await clipboard.SetTextAsync(text);
        }
        catch (Exception)
        {
        }
    }

    public void OpenLink(string url)
    {
        // Uri lowercases the scheme, so only absolute http and https addresses are launched, and
        // the launch is not awaited.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return;
        }
        _ = Window?.Launcher.LaunchUriAsync(uri);
    }

    public async Task<PickedFile?> PickFileAsync()
    {
        var window = Window;
        if (window is null)
        {
            return null;
        }
        var storage = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Выбрать файл",
            AllowMultiple = false,
        };
        var found = await storage.OpenFilePickerAsync(options);
        // Cancelling the dialog gives an empty list and a null result.
        if (found.Count == 0)
        {
            return null;
        }
        var file = found[0];
        // The bytes are read only when the returned delegate runs, not at pick time.
        return new PickedFile(file.Name, async () =>
        {
            await using var stream = await file.OpenReadAsync();
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            file.Dispose();
            return buffer.ToArray();
        });
    }
}
