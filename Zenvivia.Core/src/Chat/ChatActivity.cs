/*
 * Turns JSON nodes into immutable activity records: actor, tool, integration, target, counts and
 * failure. Each record has an internal FromJson that returns null instead of a record when its
 * required data is absent or unusable. Kind values are parsed with RawValues.Parse, and optional
 * strings go through JsonReading.NonBlank, so blank text is stored as null. Counts and failure
 * also refuse any node that JsonReading.IsObject rejects.
 */
namespace Zenvivia.Core.Chat;

public sealed record ActivityActor(
    ActivityActorKind Kind,
    string? Id = null,
    string? Name = null)
{
    internal static ActivityActor? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        // A missing or unrecognised "type" rejects the whole actor, while id and name stay
        // optional.
        if (RawValues.Parse<ActivityActorKind>(Json.Str(Json.At(json, "type"))) is not { } kind)
        {
            return null;
        }
        return new ActivityActor(
            kind,
            JsonReading.NonBlank(Json.At(json, "id")),
            JsonReading.NonBlank(Json.At(json, "name")));
    }
}

public sealed record ActivityTool(
    string Name,
    string? Label = null,
    string? RunId = null)
{
    internal static ActivityTool? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        // Name is the only required field of a tool, so a blank name yields null even when a label
        // or runId is present.
        if (JsonReading.NonBlank(Json.At(json, "name")) is not { } name)
        {
            return null;
        }
        return new ActivityTool(
            name,
            JsonReading.NonBlank(Json.At(json, "label")),
            JsonReading.NonBlank(Json.At(json, "runId")));
    }
}

public sealed record ActivityIntegration(
    string Name,
    ActivityIntegrationKind Kind,
    string? Id = null)
{
    internal static ActivityIntegration? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        // Both a non-blank name and a recognised type are required, and failing either one yields
        // null.
        if (
            JsonReading.NonBlank(Json.At(json, "name")) is not { } name
            || RawValues.Parse<ActivityIntegrationKind>(Json.Str(Json.At(json, "type"))) is not { } kind
        )
        {
            return null;
        }
        return new ActivityIntegration(name, kind, JsonReading.NonBlank(Json.At(json, "id")));
    }
}

public sealed record ActivityTarget(
    ActivityTargetKind Kind,
    string? Id = null,
    string? Name = null,
    string? Value = null)
{
    internal static ActivityTarget? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        // A target without a parsable "type" is dropped, whatever id, name or value it carries.
        if (RawValues.Parse<ActivityTargetKind>(Json.Str(Json.At(json, "type"))) is not { } kind)
        {
            return null;
        }
        return new ActivityTarget(
            kind,
            JsonReading.NonBlank(Json.At(json, "id")),
            JsonReading.NonBlank(Json.At(json, "name")),
            JsonReading.NonBlank(Json.At(json, "value")));
    }
}

public sealed record ActivityCounts
{
    public long? FilesRead { get; init; }
    public long? FilesWritten { get; init; }
    public long? ActionsDone { get; init; }
    public long? SourcesFound { get; init; }
    public long? AgentsDone { get; init; }
    public long? AgentsTotal { get; init; }
    public long? MessagesBefore { get; init; }
    public long? MessagesAfter { get; init; }

    internal static ActivityCounts? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        if (!JsonReading.IsObject(json))
        {
            return null;
        }
        var counts = new ActivityCounts
        {
            FilesRead = Json.Int(Json.At(json, "filesRead")),
            FilesWritten = Json.Int(Json.At(json, "filesWritten")),
            ActionsDone = Json.Int(Json.At(json, "actionsDone")),
            SourcesFound = Json.Int(Json.At(json, "sourcesFound")),
            AgentsDone = Json.Int(Json.At(json, "agentsDone")),
            AgentsTotal = Json.Int(Json.At(json, "agentsTotal")),
            MessagesBefore = Json.Int(Json.At(json, "messagesBefore")),
            MessagesAfter = Json.Int(Json.At(json, "messagesAfter")),
        };
        // Record value equality compares against an instance with every count null, so an object
        // holding none of these keys yields null rather than an empty record.
        return counts == new ActivityCounts() ? null : counts;
    }
}

public sealed record ActivityFailure(
    string Message,
    string? Code = null,
    bool? IsRetryable = null)
{
    internal static ActivityFailure? FromJson(System.Text.Json.Nodes.JsonNode json, string? fallbackMessage)
    {
        if (!JsonReading.IsObject(json))
        {
            return null;
        }
        var code = JsonReading.NonBlank(Json.At(json, "code"));
        // Fallback applies only for code "agent_incomplete": {"code":"agent_incomplete"} with
        // fallback "Stopped" gives Message "Stopped", but any other code without a message yields
        // null.
        var message =
            JsonReading.NonBlank(Json.At(json, "message"))
            ?? (code == "agent_incomplete" ? fallbackMessage : null);
        return message is null
            ? null
            : new ActivityFailure(message, code, Json.Bool(Json.At(json, "retryable")));
    }
}
