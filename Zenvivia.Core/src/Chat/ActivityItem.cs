using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>One structured row of a chat's activity timeline.</summary>
/// <remarks>
/// Mirrors Moxie-CLI's V7 activity record field for field, and carries both on the REST list
/// and as a <c>type: "activity"</c> WebSocket event. It is data, never
/// free text: rendering it must not depend on reading any content. An item may still omit
/// <see cref="Description"/> and <see cref="Actions"/>, and an unknown field or action
/// value is tolerated rather than rejected, so a newer server adding one does not fail line
/// ingestion. Structured rows like this, rather than phrase reweaving, are why the
/// running indicator survives a future table-driven UI translation: localization re-derives
/// the phrase from these fields and different free text is never parsed as meaning.
/// </remarks>
/// <param name="Id">Stable per-activity identifier; later observations of the same item replace the earlier observation.</param>
/// <param name="Kind">What this row reports.</param>
/// <param name="Status">Where the described work stands, as a closed enumeration.</param>
/// <param name="Title">The host-composed heading a compatible UI shows.</param>
/// <param name="CreatedAt">When the host first recorded the row; sources carry epoch milliseconds and are upgraded to offset time.</param>
public sealed record ActivityItem(
    string Id,
    ActivityKind Kind,
    ActivityStatus Status,
    string Title,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Wire value of code compared exactly; only this value makes Strict read a chain stage.
    /// </summary>
    public const string ChainStageCode = "skill_chain_stage";
    /// <summary>
    /// Wire value of error.code compared exactly by IsIncomplete.
    /// </summary>
    public const string IncompleteCode = "agent_incomplete";

    /// <summary>Optional elaboration of <see cref="Title"/>.</summary>
    public string? Description { get; init; }

    /// <summary>Host-chosen structured discriminator; <c>skill_chain_stage</c> marks a <see cref="ChainStage"/> row.</summary>
    public string? Code { get; init; }

    /// <summary>Optional host-defined row semantics.</summary>
    /// <remarks>Unknown entries are omitted; an absent key reads as an empty list.</remarks>
    public IReadOnlyList<ActivityAction> Actions
    {
        get => actions;
        init => actions = ValueList.From(value);
    }
    /// <summary>
    /// Starts empty, so a row built without Actions reads as an empty list, never null.
    /// </summary>
    private readonly ValueList<ActivityAction> actions = ValueList.Create<ActivityAction>();

    /// <summary>The current chain stage, when the fact is <c>skill_chain_stage</c>.</summary>
    public ChainStage? ChainStage { get; init; }

    /// <summary>Owner or invocation identifier chosen by the host.</summary>
    public string? RunId { get; init; }

    /// <summary>Links this row to a message in the same chat.</summary>
    public string? MessageId { get; init; }

    /// <summary>Owning conversation participant.</summary>
    public string? AgentId { get; init; }

    /// <summary>Parent row for hierarchical UI.</summary>
    public string? ParentId { get; init; }

    /// <summary>Optional semantic actor block.</summary>
    public ActivityActor? Actor { get; init; }

    /// <summary>Optional semantic tool block.</summary>
    public ActivityTool? Tool { get; init; }

    /// <summary>Optional private integration-work block.</summary>
    public ActivityIntegration? Integration { get; init; }

    /// <summary>Optional semantic target block.</summary>
    public ActivityTarget? Target { get; init; }

    /// <summary>Optional work and rendering counters.</summary>
    public ActivityCounts? Counts { get; init; }

    /// <summary>Optional detailed error; only a chain stage row in error may omit it.</summary>
    public ActivityFailure? Error { get; init; }

    /// <summary>When the source last updated this row, if it models updates.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>Whether this row marks a turn that ended without a final response.</summary>
    /// <remarks>An errored row whose detailed error carries the stable code
    /// <c>agent_incomplete</c>.</remarks>
    public bool IsIncomplete
        => Status == ActivityStatus.Error
           && Error?.Code == IncompleteCode;

    /// <summary>Tries to read one activity row.</summary>
    /// <remarks>Accepts the REST list entry and the WebSocket event, which differ only in the
    /// type and revision envelope fields around one shared item. kind, id, title and createdAt
    /// are required, and status unless a chain stage supplies it; everything else is tolerated
    /// when absent or unknown.</remarks>
    public static ActivityItem? FromJson(JsonNode? json) => Strict(json) ?? Strict(Json.At(json, "activity"));

    /// <summary>
    /// Every check returns null instead of throwing, so one malformed row is refused without
    /// stopping ingestion of the rest.
    /// </summary>
    private static ActivityItem? Strict(JsonNode? json)
    {
        // An envelope whose own type is not activity fails here, which lets FromJson retry on its
        // nested activity object.
        if (Json.Str(Json.At(json, "type")) != "activity")
            return null;
        // Only schema version 1 is read; a missing or different version refuses the row.
        if (Json.Int(Json.At(json, "schemaVersion")) != 1)
            return null;
        // An unknown kind refuses the whole row, unlike actions, which are skipped one by one.
        if (RawValues.Parse<ActivityKind>(Json.Str(Json.At(json, "kind"))) is not { } kind)
            return null;
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id)
            return null;
        if (JsonReading.NonBlank(Json.At(json, "title")) is not { } title)
            return null;
        // createdAt is required as epoch milliseconds; updatedAt below is optional.
        if (JsonReading.EpochMilliseconds(Json.At(json, "createdAt")) is not { } createdAt)
            return null;
        var code = JsonReading.NonBlank(Json.At(json, "code"));
        // A stage is read only for skill_chain_stage rows. When chain_stage is present, chainStage
        // is never consulted, even if chain_stage fails to parse.
        var stage = code == ChainStageCode
            ? ChainStage.FromJson(JsonReading.Has(json, "chain_stage") ? Json.At(json, "chain_stage") : Json.At(json, "chainStage"))
            : null;
        // An explicit status wins, and the stage's mapped status is only the fallback. For
        // example, no status with a running stage gives Running, while a missing status on a row
        // with no valid stage refuses the row.
        if ((RawValues.Parse<ActivityStatus>(Json.Str(Json.At(json, "status"))) ?? stage?.ActivityStatus) is not { } status)
            return null;
        var error = ActivityFailure.FromJson(Json.At(json, "error"), title);
        // An errored row needs a readable error block unless it is a chain stage row.
        if (status == ActivityStatus.Error && error is null && stage is null)
            return null;
        // Optional fields come out null when absent or unreadable rather than refusing the row.
        return new(id, kind, status, title, createdAt)
        {
            Description = JsonReading.NonBlank(Json.At(json, "description")),
            Code = code,
            Actions = KnownActions(Json.At(json, "actions")),
            ChainStage = stage,
            RunId = JsonReading.NonBlank(Json.At(json, "runId")),
            MessageId = JsonReading.NonBlank(Json.At(json, "messageId")),
            AgentId = JsonReading.NonBlank(Json.At(json, "agentId")),
            ParentId = JsonReading.NonBlank(Json.At(json, "parentId")),
            Actor = ActivityActor.FromJson(Json.At(json, "actor")),
            Tool = ActivityTool.FromJson(Json.At(json, "tool")),
            Integration = ActivityIntegration.FromJson(Json.At(json, "integration")),
            Target = ActivityTarget.FromJson(Json.At(json, "target")),
            Counts = ActivityCounts.FromJson(Json.At(json, "counts")),
            Error = error,
            UpdatedAt = JsonReading.EpochMilliseconds(Json.At(json, "updatedAt")),
        };
    }

    /// <summary>Moxie's <c>parseActions</c> rule: unknown entries are dropped, and duplicates
    /// of an accepted action collapse to one.</summary>
    private static List<ActivityAction> KnownActions(JsonNode? value)
    {
        var result = new List<ActivityAction>();
        foreach (var entry in Json.Arr(value))
        {
            // Unknown or non-string entries are skipped, so a newer server's actions do not fail
            // the row.
            if (RawValues.Parse<ActivityAction>(Json.Str(entry)) is not { } action)
                continue;
            // Keeps the first occurrence's order and drops later duplicates.
            if (!result.Contains(action))
                result.Add(action);
        }
        return result;
    }
}
