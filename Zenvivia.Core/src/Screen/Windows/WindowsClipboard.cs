namespace Zenvivia.Core.Screen.Windows;

/// <summary>The clipboard's sequence number, which Windows raises on every change of its content.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsClipboard : IClipboardSystem
{
    public Task<int> ChangeCountAsync(CancellationToken cancellation = default) =>
        Task.FromResult(unchecked((int)NativeMethods.GetClipboardSequenceNumber()));
}
