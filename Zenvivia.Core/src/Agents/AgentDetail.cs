using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>Profile of one agent: the record with its bots, triggers and peers, the schedule text, the caller's level and edit rights, and the owner's display name.</summary>
/// <param name="Agent">The agent.</param>
public sealed record AgentDetail(Agent Agent)
{
    /// <summary>The agent's bots.</summary>
    public IReadOnlyList<ChannelBot> Bots { get; init; } = [];

    /// <summary>Its triggers; null when the panel omitted the field.</summary>
    public IReadOnlyList<AgentTrigger>? Triggers { get; init; }

    /// <summary>Its grants to consumers.</summary>
    public IReadOnlyList<ChannelPeer> Peers { get; init; } = [];

    /// <summary>The proactive schedule, human‑readable; <c>""</c> when there isn't one.</summary>
    public string ScheduleText { get; init; } = "";

    /// <summary>The caller's access level; null when the panel omitted it.</summary>
    public AgentLevel? Level { get; init; }

    /// <summary>May the caller edit the agent? null when the panel omitted the field.</summary>
    public bool? CanEdit { get; init; }

    /// <summary>Display name of the agent's owner; <c>""</c> otherwise.</summary>
    public string OwnerName { get; init; } = "";

    /// <summary>The agent's first bot if there is one.</summary>
    public ChannelBot? Bot => Bots.Count > 0 ? Bots[0] : null;

    /// <summary>The record's caller‑relative rights (<see cref="AgentViewer"/>).</summary>
    public AgentViewer Viewer => new(Level, CanEdit);

    /// <summary>One record decoded off the wire — null when there is no agent to show.</summary>
    public static AgentDetail? FromJson(JsonNode? json)
    {
        // The agent object sits under "agent", while every other field below is read from the top
        // level of the same reply. A reply without a decodable agent yields no detail at all,
        // whatever else it carries.
        var agent = Agent.FromJson(Json.At(json, "agent"));
        // Triggers stays null unless "triggers" is an array, so an omitted field differs from an
        // empty list. Level and CanEdit are kept nullable because AgentViewer falls back on them.
        // For example, CanEdit null with Level use means no edit, but CanEdit null with Level null
        // means edit.
        return agent is null ? null : new AgentDetail(agent)
        {
            Bots = ChannelBot.ListFromJson(json),
            Triggers = Json.IsArray(Json.At(json, "triggers"))
                ? AgentsJson.Items(json, "triggers", AgentTrigger.FromJson) : null,
            Peers = AgentsJson.Items(json, "peers", ChannelPeer.FromJson),
            ScheduleText = AgentsJson.Text(json, "schedule_text"),
            Level = AgentsJson.Enum<AgentLevel>(json, "level"),
            CanEdit = Json.Bool(Json.At(json, "can_edit")),
            OwnerName = AgentsJson.Text(json, "owner_name"),
        };
    }
}

/// <summary>The caller's rights over a record, answering the questions the open screen asks.</summary>
/// <param name="Level">The caller's access level; null when the panel omitted it.</param>
/// <param name="CanEdit">May the caller edit the record? null when the panel omitted the field.</param>
public sealed record AgentViewer(AgentLevel? Level, bool? CanEdit)
{
    /// <summary>May the caller write the record: the edit flag itself, or, when it is missing, any level other than <c>use</c>.</summary>
    public bool CanEditAgent => CanEdit ?? Level != AgentLevel.Use;

    /// <summary>Over someone else's record: the caller holds a level other than the default one.</summary>
    public bool IsForeign => Level is { } level && level != default;

    /// <summary>May the caller copy the agent: anyone who may edit it, or anyone at all for a platform agent.</summary>
    /// <param name="agent">The record in question.</param>
    public bool CanCopy(Agent agent)
        => CanEditAgent || agent.Scope == AgentScope.Platform;

    /// <summary>May the caller delete the agent: one who may edit it, and for a foreign record only when it is a platform agent.</summary>
    /// <param name="agent">The record in question.</param>
    public bool CanDelete(Agent agent)
        => CanEditAgent && (agent.Scope == AgentScope.Platform || !IsForeign);
}
