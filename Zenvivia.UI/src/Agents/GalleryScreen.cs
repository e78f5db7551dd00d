using Avalonia;
using Avalonia.Controls;

namespace Zenvivia.UI.Agents;

/// <summary>One named screen of the agents gallery: its frame size and the builder of its content.</summary>
internal sealed record GalleryScreen(string Id, Size Size, Func<Control> Build)
{
    /// <summary>The gallery's frame when a screen names none.</summary>
    public static readonly Size DefaultSize = new(1000, 720);

    public GalleryScreen(string id, Func<Control> build) : this(id, DefaultSize, build)
    {
    }
}
