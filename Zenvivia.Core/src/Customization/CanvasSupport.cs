namespace Zenvivia.Core.Customization;

using System;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// An axis-aligned rectangle. <c>Width</c>/<c>Height</c> may be negative after a
/// reverse drag; use <see cref="Standardized"/> then.
/// </summary>
public readonly record struct CanvasRect(double X, double Y, double Width, double Height)
{
    public CanvasRect(CanvasPoint origin, CanvasSize size)
        : this(origin.X, origin.Y, size.Width, size.Height)
    {
    }

    public CanvasPoint Origin => new(X, Y);
    public CanvasSize Size => new(Width, Height);

    public double MinX => Math.Min(X, X + Width);
    public double MaxX => Math.Max(X, X + Width);
    public double MinY => Math.Min(Y, Y + Height);
    public double MaxY => Math.Max(Y, Y + Height);
    /// <summary>
    /// This is correct for negative sizes too: X 10 and Width -4 give MidX 8, the same as the
    /// standardized rectangle.
    /// </summary>
    public double MidX => X + (Width / 2);
    public double MidY => Y + (Height / 2);

    /// <summary>Same shape, with positive <c>Width</c>/<c>Height</c>.</summary>
    public CanvasRect Standardized => new(MinX, MinY, Math.Abs(Width), Math.Abs(Height));

    /// <summary>Half-open on the right/bottom.</summary>
    public bool Contains(CanvasPoint point) =>
        point.X >= MinX && point.X < MaxX && point.Y >= MinY && point.Y < MaxY;

    /// <summary>Containment, unlike point containment, stays closed: a rectangle sitting
    /// exactly on the edges counts as inside.</summary>
    public bool Contains(CanvasRect other) =>
        other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;

    /// <summary>Closed, so touching edges still count.</summary>
    public bool Intersects(CanvasRect other) =>
        MinX <= other.MaxX && MaxX >= other.MinX && MinY <= other.MaxY && MaxY >= other.MinY;

    /// <summary>The smallest rectangle holding both.</summary>
    public CanvasRect Union(CanvasRect other)
    {
        // Built from the min/max edges, so the result always has a non-negative size, even from
        // reverse-dragged inputs.
        var left = Math.Min(MinX, other.MinX);
        var top = Math.Min(MinY, other.MinY);
        return new CanvasRect(left, top,
            Math.Max(MaxX, other.MaxX) - left,
            Math.Max(MaxY, other.MaxY) - top);
    }

    /// <summary>
    /// Shrink by <paramref name="dx"/>/<paramref name="dy"/> on each side.
    /// </summary>
    public CanvasRect InsetBy(double dx, double dy) =>
        new(MinX + dx, MinY + dy, Math.Abs(Width) - (2 * dx), Math.Abs(Height) - (2 * dy));

    /// <summary>
    /// Keeps the sign of Width/Height, unlike InsetBy, which standardizes.
    /// </summary>
    public CanvasRect OffsetBy(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
}

/// <summary>
/// A directed link between two steps.
/// </summary>
public sealed record WorkflowLink(string Source, string Target, string Port)
{
    public string Id { get; init; } = WorkflowGraph.NewId();

    public static WorkflowLink? FromRaw(JsonNode? raw)
    {
        var source = JsonSupport.Identifier(Json.At(raw, "source"));
        var target = JsonSupport.Identifier(Json.At(raw, "target"));
        // If either endpoint is missing there is no link, and the caller gets null.
        if (source is null || target is null)
        {
            return null;
        }

        return new WorkflowLink(source, target, Json.Str(Json.At(raw, "port")) ?? "out")
        {
            // A stored link without an id keeps an empty Id rather than a fresh one, so Key falls
            // back to source>target#port for it.
            Id = JsonSupport.Identifier(Json.At(raw, "id")) ?? string.Empty,
        };
    }

    /// <summary>
    /// The id, or <c>source&gt;target#port</c> for a link that has none.
    /// </summary>
    public string Key => Id.Length > 0 ? Id : $"{Source}>{Target}#{Port}";

    /// <summary>
    /// Id is always written, as an empty string for a link read without one.
    /// </summary>
    internal JsonObject Raw => new()
    {
        ["id"] = Id,
        ["source"] = Source,
        ["target"] = Target,
        ["port"] = Port,
    };
}

/// <summary>
/// The wording of a refused connection.
/// </summary>
public static class WorkflowConnectionError
{
    public const string Missing = "Один из шагов больше не существует.";
    public const string Cycle = "Маршрут замыкается: эта связь создаст цикл.";
    public const string IntoStart = "У шага «Начало» не может быть входящих связей.";
    public const string NoPort = "У этого шага нет такого выхода.";
    public const string Duplicate = "Эта связь уже существует.";
    public const string PortTaken = "Этот выход ветвления уже соединён. Сначала удалите его связь.";
    /// <summary>
    /// An interpolated int is not a constant expression, so this cannot be const and is static
    /// readonly instead.
    /// </summary>
    public static readonly string TooMany = $"Из шага допускается не больше {20} исходящих связей.";
}
