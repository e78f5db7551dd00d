using Zenvivia.UI.Chat;

namespace Zenvivia.UI.Agents;

/// <summary>What the section asks of the desktop: the clipboard, the browser and a file picker.</summary>
public interface IAgentsDesktop
{
    Task CopyAsync(string text);

    void OpenLink(string url);

    /// <summary>The picked file, or <see langword="null"/> when the picker was cancelled.</summary>
    Task<PickedFile?> PickFileAsync();
}
