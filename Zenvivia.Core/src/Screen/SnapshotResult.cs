using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>
/// What the `screen.snapshot` command returns: the window, its image at the
/// given scale and the text lines read from it.
/// </summary>
public sealed record SnapshotResult
{
    /// <summary>
    /// Record equality compares this field, so ValueList decides how two snapshots' lines compare.
    /// </summary>
    private readonly ValueList<TextLine> lines = [];

    public SnapshotResult(WindowHeader window, SnapshotImage image, double scale, IReadOnlyList<TextLine> lines, bool truncated)
    {
        Window = window;
        Image = image;
        Scale = scale;
        this.lines = ValueList.From(lines);
        Truncated = truncated;
    }

    public WindowHeader Window { get; init; }

    public SnapshotImage Image { get; init; }

    public double Scale { get; init; }

    public IReadOnlyList<TextLine> Lines
    {
        get => lines;
        // Routed through ValueList.From as in the constructor, so with expressions store lines
        // alike.
        init => lines = ValueList.From(value);
    }

    public bool Truncated { get; init; }
}
