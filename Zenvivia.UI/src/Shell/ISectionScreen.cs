using Avalonia.Controls;

namespace Zenvivia.UI.Shell;

/// <summary>A section while it is in front: its own sidebar over its own body.</summary>
public interface ISectionScreen : IDisposable
{
    Control Sidebar { get; }

    Control Content { get; }

    /// <summary>Called each time the section comes to the front.</summary>
    Task ActivateAsync();
}
