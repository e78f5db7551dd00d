/*
 * Records for canvas gestures in progress: a drag of one or more nodes whose alignment guides
 * default to empty, and a wire being drawn as a new link or by moving one end of an existing link.
 */
using Zenvivia.Core.Customization;
using System.Collections.Generic;

namespace Zenvivia.UI.Customization;

internal sealed record NodeDrag(IReadOnlyList<string> Ids, CanvasSize Offset)
{
    public IReadOnlyList<double> GuidesX { get; init; } = [];
    public IReadOnlyList<double> GuidesY { get; init; } = [];
}

internal abstract record WireKind
{
    public sealed record NewLink(string Source, string Port) : WireKind;
    public sealed record MoveTarget(string Link) : WireKind;
    public sealed record MoveSource(string Link) : WireKind;
}

internal sealed record Wire(WireKind Kind, CanvasPoint Point, string? HoverId);
