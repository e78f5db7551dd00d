/*
 * Holds the display state of one agent as an immutable record and builds new copies from the
 * updates the phone sends. FromJson reads the fields through AgentUpdate.FromJson, applies them to
 * a blank card, then adds the tool calls and the result, which the update does not read. Apply
 * merges field by field: a non-null update value replaces the card's value and a null keeps it, so
 * an update that lacks some fields leaves the earlier ones intact.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>Everything a chat-card menu can show about a running agent.</summary>
public sealed record AgentCard(string Id, string Name)
{
    public string Id { get; init; } = Id;

    public string Name { get; init; } = Name;

        public string? Goal
    {    get; init; }

    private readonly ValueList<string> toolsets = ValueList.Create<string>([]);

    /// <summary>What the agent may do.</summary>
    public IReadOnlyList<string> Toolsets { get => toolsets; init => toolsets = ValueList.From<string>(value); }
    public AgentCardStatus Status
    {    get; init; }

    private readonly ValueList<ToolAction> tools = ValueList.Create<ToolAction>([]);

    /// <summary>Tool calls reported for the agent.</summary>
    public IReadOnlyList<ToolAction> Tools { get => tools; init => tools = ValueList.From<ToolAction>(value); }
    public string? Result
    {    get; init; }

    public DateTimeOffset? StartedAt
    {    get; init; }

    public DateTimeOffset? FinishedAt
    {    get; init; }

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
        /// Apply sets this to null whenever the update carries a status that TurnLists.IsLive
        /// rejects, even if that update also sends an action.
        /// </summary>
        public string? CurrentAction
    {    get; init; }

    /// <summary>
    /// Only the fields a card carries, read from the phone's JSON projection.
    /// </summary>
    internal static AgentCard? FromJson(JsonNode? json)
    {
        // Yields null when the JSON has no non-blank id, so no card is built.
        var update = AgentUpdate.FromJson(json);
        if (update is null) return null;
        // The name starts empty and stays empty if the update lacks one; tool entries that
        // ToolAction.FromJson returns as null are dropped by OfType.
        return new AgentCard(update.Id, "").Apply(update) with
        {
            Tools = [.. Json.Arr(Json.At(json, "tools")).Select(tool => ToolAction.FromJson(tool, update.Id)).OfType<ToolAction>()],
            Result = Json.Str(Json.At(json, "result"))
        };
    }

    /// <summary>Fold one delta or one terminal update into the card.</summary>
    internal AgentCard Apply(AgentUpdate update) =>
        this with
        {
            Name = update.Name ?? Name,
            Goal = update.Goal ?? Goal,
            Toolsets = update.Toolsets ?? Toolsets,
            Status = update.Status ?? Status,
            StartedAt = update.StartedAt ?? StartedAt,
            FinishedAt = update.FinishedAt ?? FinishedAt,
            DurationMs = update.DurationMs ?? DurationMs,
            ErrorMessage = update.ErrorMessage ?? ErrorMessage,
            Reason = update.Reason ?? Reason,
            NextAction = update.NextAction ?? NextAction,
            ResultLabel = update.ResultLabel ?? ResultLabel,
            CurrentAction = update.Status is { } status && !TurnLists.IsLive(status) ? null : update.CurrentAction ?? CurrentAction
        };
}
