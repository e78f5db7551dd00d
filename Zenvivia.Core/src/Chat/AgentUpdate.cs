using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>What the phone sends for one agent: a full
/// snapshot normally, or the finish/fail terminal summary.</summary>
public sealed record AgentUpdate(string Id)
{
    /// <summary>
    /// FromJson yields no update at all when the id is missing or blank.
    /// </summary>
    public string Id { get; init; } = Id;

    /// <summary>
    /// This is left unassigned, so Toolsets is null unless set. Apply reads null as keeping the
    /// card's list.
    /// </summary>
    private readonly ValueList<string> toolsets;

        public string? Name
    {    get; init; }

        public string? Goal
    {    get; init; }

    /// <summary>What the agent may do.</summary>
    public IReadOnlyList<string>? Toolsets { get => toolsets; init => toolsets = ValueList.From<string>(value); }
    /// <summary>
    /// A null status leaves both the card's status and its current action as they were.
    /// </summary>
    public AgentCardStatus? Status
    {    get; init; }

    public DateTimeOffset? StartedAt
    {    get; init; }

    public DateTimeOffset? FinishedAt
    {    get; init; }

    /// <summary>
    /// Unlike the string fields, this is not filtered for blanks. A null here keeps the card's
    /// duration.
    /// </summary>
    public long? DurationMs
    {    get; init; }

    public string? ErrorMessage
    {    get; init; }

        public string? Reason
    {    get; init; }

        public string? NextAction
    {    get; init; }

        public string? ResultLabel
    {    get; init; }

        /// <summary>
        /// Apply ignores this when the same update carries a non-live status.
        /// </summary>
        public string? CurrentAction
    {    get; init; }

    /// <summary>
    /// Read one update from a full snapshot or a terminal summary. Blank strings
    /// count as absent, so a stray "" does not erase a field already filled in.
    /// </summary>
    internal static AgentUpdate? FromJson(JsonNode? json) =>
        JsonReading.NonBlank(Json.At(json, "id")) is not { } id ? null : new AgentUpdate(id)
        {
            Name = JsonReading.NonBlank(Json.At(json, "name")),
            Goal = JsonReading.NonBlank(Json.At(json, "goal")),
            Toolsets = JsonReading.Strings(Json.At(json, "toolsets")),
            Status = RawValues.Parse<AgentCardStatus>(Json.Str(Json.At(json, "status"))),
            StartedAt = JsonReading.EpochMilliseconds(Json.At(json, "startedAt")),
            FinishedAt = JsonReading.EpochMilliseconds(Json.At(json, "finishedAt")),
            DurationMs = Json.Int(Json.At(json, "durationMs")),
            ErrorMessage = JsonReading.NonBlank(Json.At(json, "errorMessage")),
            Reason = JsonReading.NonBlank(Json.At(json, "reason")),
            NextAction = JsonReading.NonBlank(Json.At(json, "nextAction")),
            ResultLabel = JsonReading.NonBlank(Json.At(json, "resultLabel")),
            CurrentAction = JsonReading.NonBlank(Json.At(json, "currentAction"))
        };
}
