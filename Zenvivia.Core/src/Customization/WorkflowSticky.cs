/*
 * WorkflowSticky wraps one note object that holds an id, position, text, colour and optional width
 * and height. The public constructor creates a fresh note with empty text. Stored JSON is accepted
 * only through FromRaw, which requires an id. Getters fall back to defaults for missing fields,
 * and Size is clamped to the minimum on both read and write.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record WorkflowSticky : RawRecord
{
    public static readonly CanvasSize DefaultSize = new(224, 224);
    public static readonly CanvasSize MinimumSize = new(160, 120);

    /// <summary>
    /// Private so that stored JSON only enters through FromRaw.
    /// </summary>
    private WorkflowSticky(JsonNode raw) : base(raw) { }

    public WorkflowSticky(CanvasPoint origin, StickyColor color = StickyColor.Yellow, string? id = null) : base(new JsonObject
    {
        // A stable id keeps identifying the note after its text is edited.
        ["id"] = id ?? WorkflowGraph.NewId(),
        ["x"] = origin.X,
        ["y"] = origin.Y,
        ["text"] = "",
        ["color"] = RawEnum.Raw(color)
    })
    { }

    public string Id => JsonSupport.Identifier(Json.At(Raw, "id")) ?? "";
    public string Text { get => Json.Str(Json.At(Raw, "text")) ?? ""; init => Raw = With("text", value); }
    public StickyColor Color
    {
        // A missing or unparsable colour reads as the enum's zero value.
        get => RawEnum.Parse<StickyColor>(Json.Str(Json.At(Raw, "color"))) ?? default;
        init => Raw = With("color", RawEnum.Raw(value));
    }
    public CanvasPoint Origin
    {
        get => new(Json.Double(Json.At(Raw, "x")) ?? 0, Json.Double(Json.At(Raw, "y")) ?? 0);
        // Both coordinates are written, y on top of the object that already has the new x.
        init => Raw = JsonSupport.Setting(With("x", value.X), "y", JsonValue.Create(value.Y));
    }

    // A persisted note cannot become too small to be edited after reopening.
    public CanvasSize Size
    {
        // For example, a stored width of 100 reads as 160, and a missing height reads as 224.
        get => new(
            Math.Max(MinimumSize.Width, Json.Double(Json.At(Raw, "width")) ?? DefaultSize.Width),
            Math.Max(MinimumSize.Height, Json.Double(Json.At(Raw, "height")) ?? DefaultSize.Height));
        init => Raw = JsonSupport.Setting(
            With("width", Math.Max(MinimumSize.Width, value.Width)),
            "height",
            JsonValue.Create(Math.Max(MinimumSize.Height, value.Height)));
    }

    /// <summary>
    /// The frame uses the clamped Size, so it is never smaller than MinimumSize.
    /// </summary>
    public CanvasRect Frame => new(Origin, Size);

    public static WorkflowSticky? FromRaw(JsonNode raw) => JsonSupport.Identifier(Json.At(raw, "id")) is null ? null : new(raw);
}
