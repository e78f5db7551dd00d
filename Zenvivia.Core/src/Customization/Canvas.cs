/*
 * Holds the fixed layout numbers for a node canvas and the immutable node and edge records drawn
 * on it; every node shares one size, so a node's frame follows from its origin alone.
 */
namespace Zenvivia.Core.Customization;

public static class CanvasMetrics
{
    public const double AccentWidth = 47.6, OutputStub = 16, InputGap = 5, ColumnGap = 112, RowGap = 130, Padding = 80, MinimumWidth = 760;
    public const double MinimumZoom = 0.2, MaximumZoom = 2, ZoomStep = .1, WheelZoomRate = .005, WheelLineStep = 10, GridStep = 20;
    public const int NodeLimit = 150;
    public const double CornerRadius = 24, Detour = 32, DirectDrop = 40, EdgeTolerance = 10;
    public const double FitSideMargin = 96, InitialMinimumZoom = .85, InitialTop = 60, HeadingHeight = 32, HeadingGap = 8, StatusHeight = 24;
    public static readonly CanvasSize NodeSize = new(321.6, 88.6);
}
public readonly record struct CanvasInsets(double Top, double Bottom)
{
    public static readonly CanvasInsets Initial = new(40, 120), Visible = new(78, 64);
}
public sealed record CanvasNode(string Id, string Title, string KindLabel, string Description, string Symbol, CanvasTone Tone, CanvasPoint Origin)
{
    public bool IsInspectable { get; init; } = true;
    /// <summary>
    /// The frame is rebuilt on each read from Origin and the shared NodeSize, so moving a node only
    /// needs a new Origin.
    /// </summary>
    public CanvasRect Frame => new(Origin, CanvasMetrics.NodeSize);
    /// <summary>
    /// A whitespace-only title shows a placeholder, but a non-blank title is returned untrimmed.
    /// </summary>
    public string DisplayTitle => Title.Trim().Length == 0 ? "Без названия" : Title;
}
public sealed record CanvasEdge(string Id, string Source, string Target)
{
    public string Label { get; init; } = "";
    public string Port { get; init; } = "out";
}
