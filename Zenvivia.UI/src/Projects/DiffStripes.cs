using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// <summary>
/// The row backgrounds under a unified diff drawn as one text block: stripe i spans row i, each row
/// <see cref="WorkspaceTools.DiffRowHeight"/> high. Added, removed and hunk rows get their brush; other rows
/// none.
/// </summary>
public sealed class DiffStripes : Control
{
    public static readonly StyledProperty<IBrush?> AddedProperty =
        AvaloniaProperty.Register<DiffStripes, IBrush?>(nameof(Added));

    public static readonly StyledProperty<IBrush?> RemovedProperty =
        AvaloniaProperty.Register<DiffStripes, IBrush?>(nameof(Removed));

    public static readonly StyledProperty<IBrush?> HunkProperty =
        AvaloniaProperty.Register<DiffStripes, IBrush?>(nameof(Hunk));

    static DiffStripes() => AffectsRender<DiffStripes>(AddedProperty, RemovedProperty, HunkProperty);

    public IBrush? Added
    {
        get => GetValue(AddedProperty);
        set => SetValue(AddedProperty, value);
    }

    public IBrush? Removed
    {
        get => GetValue(RemovedProperty);
        set => SetValue(RemovedProperty, value);
    }

    public IBrush? Hunk
    {
        get => GetValue(HunkProperty);
        set => SetValue(HunkProperty, value);
    }

    /// <summary>One kind per row, in order.</summary>
    public IReadOnlyList<DiffRowKind> Kinds
    {
        get => field;
        set
        {
            field = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    } = [];

    protected override Size MeasureOverride(Size availableSize) => new(0, Kinds.Count * WorkspaceTools.DiffRowHeight);

    public override void Render(DrawingContext context)
    {
        for (var index = 0; index < Kinds.Count; index++)
        {
            var brush = Kinds[index] switch
            {
                DiffRowKind.Added => Added,
                DiffRowKind.Removed => Removed,
                DiffRowKind.Hunk => Hunk,
                _ => null,
            };
            if (brush is not null)
                context.FillRectangle(brush, new Rect(0, index * WorkspaceTools.DiffRowHeight, Bounds.Width, WorkspaceTools.DiffRowHeight));
        }
    }
}
