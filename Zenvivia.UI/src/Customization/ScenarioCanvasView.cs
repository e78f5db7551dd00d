using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>
/// The scenario's schema: the canvas board with its floating parts over it — the toolbar at the
/// bottom, the check results and the sticky palette at the top, and a message when the schema
/// cannot be drawn.
/// </summary>
internal sealed class ScenarioCanvasView : Panel
{
    private readonly Region trailing;

    public ScenarioCanvasView(ScenarioModel model)
    {
        var canvas = model.Canvas;
        INotifyPropertyChanged[] sources = [model, canvas];
        var toolbar = CanvasOverlays.Toolbar(model, () => canvas.Fit(model.CanvasGraph));
        toolbar.HorizontalAlignment = HorizontalAlignment.Left;
        toolbar.VerticalAlignment = VerticalAlignment.Bottom;
        toolbar.Margin = new Thickness(16);

        // The check results open on the trailing side; a node row opens that node.
        trailing = Region.Keyed(sources, () => canvas.ShowsProblems ? model.Problems : null, problems => problems is null
            ? null
            : CanvasOverlays.ProblemsPanel(problems,
                id => model.CanvasGraph.Node(id)?.Title ?? id,
                model.Inspect,
                () => canvas.ShowsProblems = false));
        trailing.HorizontalAlignment = HorizontalAlignment.Right;
        trailing.VerticalAlignment = VerticalAlignment.Top;
        trailing.MaxWidth = 340;
        trailing.MaxHeight = 420;
        trailing.Margin = new Thickness(16);

        // The palette recolours the selected sticky, and the colour is kept for the next one placed.
        var palette = Region.Keyed(sources,
            () => model.CanEditStructure ? model.Stickies.FirstOrDefault(sticky => sticky.Id == canvas.SelectedStickyId) : null,
            sticky => sticky is null
                ? null
                : CanvasOverlays.StickyPalette(sticky.Color, color =>
                {
                    canvas.StickyColor = color;
                    model.UpdateSticky(sticky with { Color = color });
                }, () => model.DeleteSticky(sticky.Id)));
        palette.HorizontalAlignment = HorizontalAlignment.Center;
        palette.VerticalAlignment = VerticalAlignment.Top;
        palette.Margin = new Thickness(16);

        var message = Region.Keyed(model, () => model.CanvasMessage, text => text is null
            ? null
            : CanvasOverlays.Message(text, model.DismissCanvasMessage));
        message.HorizontalAlignment = HorizontalAlignment.Center;
        message.VerticalAlignment = VerticalAlignment.Bottom;
        message.Margin = new Thickness(16, 16, 16, 64);

        ClipToBounds = true;
        Children.Add(new CanvasBoard(model));
        Children.Add(toolbar);
        Children.Add(trailing);
        Children.Add(palette);
        Children.Add(message);
    }

    /// <summary>How much of the trailing edge a panel beside the canvas covers; the trailing
    /// overlays keep clear of it.</summary>
    public double CoveredTrailingWidth
    {
        get;
        set
        {
            field = value;
            trailing.Margin = new Thickness(16, 16, 16 + value, 16);
        }
    }
}
