using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>One installed-skill chain stage when the chain runs on the main agent.</summary>
/// <remarks>The wire carries <c>{ index, total, name, kind, status, id?, step? }</c>; <c>total</c>
/// reports the stages that exist right now, so a chain may grow as the main agent's choices unfold.</remarks>
/// <param name="Index">One-based position of this stage.</param>
/// <param name="Total">How many stages this chain has so far (a floor, not a promise).</param>
/// <param name="Name">Display name of the stage.</param>
/// <param name="Kind">What produces the stage.</param>
/// <param name="Status">Where the stage stands.</param>
public sealed record ChainStage(
    long Index,
    long Total,
    string Name,
    ChainStageKind Kind,
    ChainStageStatus Status)
{
    /// <summary>SKILL.md frontmatter <c>name</c> when the host supplied it; feeds <c>role="func"</c>.</summary>
    public string? Id { get; init; }

    /// <summary>Moxie-CLI's active-step marker; sulu does not send it and treats it as opaque text.</summary>
    public string? Step { get; init; }

    /// <summary>The activity status a live stage maps to.</summary>
    internal ActivityStatus ActivityStatus => Status switch
    {
        ChainStageStatus.Pending => ActivityStatus.Pending,
        ChainStageStatus.Running => ActivityStatus.Running,
        ChainStageStatus.Error => ActivityStatus.Error,
        ChainStageStatus.Cancelled => ActivityStatus.Cancelled,
        _ => ActivityStatus.Done,
    };

    /// <summary>Reads a <c>skill_chain_stage.chain_stage</c> object; null when a required field is missing or out of range.</summary>
    internal static ChainStage? FromJson(JsonNode? json)
    {
        // Index is one-based, so zero or negative refuses the stage.
        if (Json.Int(Json.At(json, "index")) is not { } index || index <= 0)
            return null;
        // Total is a floor that must cover the index. For example, index 2 of total 5 is accepted,
        // but index 3 of total 2 is refused.
        if (Json.Int(Json.At(json, "total")) is not { } total || total <= 0
            || index > total)
            return null;
        // Blank names are refused, and surrounding spaces are trimmed.
        if (JsonReading.NonBlank(Json.At(json, "name"))?.Trim() is not { } name)
            return null;
        if (RawValues.Parse<ChainStageKind>(Json.Str(Json.At(json, "kind"))) is not { } kind)
            return null;
        // An unknown kind or status drops the whole stage, so the row must then carry its own
        // status.
        if (RawValues.Parse<ChainStageStatus>(Json.Str(Json.At(json, "status"))) is not { } status)
            return null;
        // id and step are optional, and a blank one reads as absent.
        return new(index, total, name, kind, status)
        {
            Id = JsonReading.NonBlank(Json.At(json, "id")),
            Step = JsonReading.NonBlank(Json.At(json, "step")),
        };
    }
}
