/*
 * Opens a folder in the system file manager through the launcher of a top-level window. A
 * do-nothing fallback covers both folder picking and revealing.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Zenvivia.UI.Local;

/// <summary>
/// «Показать в проводнике» — через <see cref="ILauncher"/> TopLevel.
/// Открывается только существующая папка.
/// </summary>
public sealed class LauncherFolderRevealer : IFolderRevealer
{
    private readonly Func<TopLevel?> window;

    public LauncherFolderRevealer(Func<TopLevel?> window)
    {
        this.window = window;
    }

    public void Reveal(string directory)
    {
        // The window is fetched on every call, so a missing window simply skips the reveal.
        if (window() is not { } top) return;
        var info = new DirectoryInfo(directory);
        if (info.Exists) top.Launcher.LaunchDirectoryInfoAsync(info);
    }
}

internal sealed class NoPlatform : IFolderPicker, IFolderRevealer
{
    public static NoPlatform Instance { get; } = new();
    /// <summary>
    /// Always returns null, the same result the picker gives when no folder is chosen.
    /// </summary>
    public Task<string?> PickFolderAsync(string message) => Task.FromResult<string?>(null);
    public void Reveal(string directory)
    {
    }
}
