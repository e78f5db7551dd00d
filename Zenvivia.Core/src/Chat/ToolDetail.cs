/*
 * Holds the arguments and results of one tool call, read from a JSON object whose fields may each
 * be absent. A later partial detail is folded onto an earlier one with Merging, so fields reported
 * at different times build up into one record.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

public sealed record ToolDetail
{
    /// <summary>
    /// Backing field for Items; the init setter passes the given list through ValueList.From before
    /// storing it.
    /// </summary>
    private readonly ValueList<string> items;
    public string? Command { get; init; }
    public string? Path { get; init; }
    public string? Pattern { get; init; }
    public string? Old { get; init; }
    public string? New { get; init; }
    public IReadOnlyList<string>? Items { get => items; init => items = ValueList.From(value); }
    public string? Output { get; init; }
    public long? ExitCode { get; init; }

    internal static ToolDetail? FromJson(JsonNode? json)
    {
        // Anything other than a JSON object yields no detail rather than an empty one.
        if (!JsonReading.IsObject(json)) return null;
        return new ToolDetail
        {
            Command = Json.Str(Json.At(json, "command")),
            Path = Json.Str(Json.At(json, "path")),
            Pattern = Json.Str(Json.At(json, "pattern")),
            Old = Json.Str(Json.At(json, "old")),
            New = Json.Str(Json.At(json, "new")),
            Items = JsonReading.Strings(Json.At(json, "items")),
            Output = Json.Str(Json.At(json, "output")),
            ExitCode = Json.Int(Json.At(json, "exitCode")),
        };
    }

    /// <summary>
    /// Builds a new detail in which each non-null field of newer wins and each null one keeps this
    /// instance's value. If this has Output "a" and newer has Command "ls" with Output null, the
    /// result has Command "ls" and Output "a". A newer detail can never set a field back to null.
    /// </summary>
    internal ToolDetail Merging(ToolDetail newer) => new()
    {
        Command = newer.Command ?? Command,
        Path = newer.Path ?? Path,
        Pattern = newer.Pattern ?? Pattern,
        Old = newer.Old ?? Old,
        New = newer.New ?? New,
        Items = newer.Items ?? Items,
        Output = newer.Output ?? Output,
        ExitCode = newer.ExitCode ?? ExitCode,
    };
}
