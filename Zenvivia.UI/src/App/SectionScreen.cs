using Avalonia.Controls;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.App;

// The chrome a section puts up while foreground: its own sidebar over its own body, in the shared
// `ISectionScreen` shape.
internal sealed class SectionScreen : ISectionScreen, IDisposable
{
    private readonly Func<Task> _activate;
    private readonly Action? _dispose;

    public SectionScreen(Control sidebar, Control content, Func<Task> activate, Action? dispose = null)
    {
        _activate = activate;
        _dispose = dispose;
        Sidebar = sidebar;
        Content = content;
    }

    public Control Sidebar { get; }
    public Control Content { get; }

    /// <summary>
    /// Each call runs the activate callback again; nothing is cached.
    /// </summary>
    public Task ActivateAsync() => _activate();

    /// <summary>
    /// Without a dispose callback this does nothing. Each call runs the callback again.
    /// </summary>
    public void Dispose() => _dispose?.Invoke();
}
