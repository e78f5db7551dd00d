using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
namespace Zenvivia.UI.Projects;
/// <summary>
/// The system clipboard. Copying has no command support, so every copy
/// button in the app lands here.
/// </summary>
internal static class Pasteboard
{
    /// <summary>Puts text on the clipboard — best effort, silent on failure.</summary>
    public static async Task CopyAsync(Visual origin, string text)
    {
        // A visual that is not attached to a window has no top level, so the copy is dropped
        // without error.
        IClipboard? clipboard = TopLevel.GetTopLevel(origin)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }
        // Cancellation still reaches the caller; every other clipboard failure is swallowed.
        try
        {
            await ClipboardExtensions.SetTextAsync(clipboard, text);
        }
        catch (Exception _) when (_ is not OperationCanceledException)
        {
            // The clipboard is an optional nicety.
        }
    }
}
