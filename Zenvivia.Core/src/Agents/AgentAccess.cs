using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Agents;

/// <summary>One subject that has access to an agent: a user or a team, with how much they may do.</summary>
public sealed record AgentGrant(string SubjectType, string SubjectId, string Label, string Level);

/// <summary>Everyone who may use (or, for managers, edit) an agent, plus what can be changed about it.</summary>
public sealed record AgentAccess
{
    public string OwnerName { get; init; }

    public IReadOnlyList<AgentGrant> Grants { get; init; } = [];

    /// <summary>Which levels a manager may hand out, weakest first.</summary>
    public IReadOnlyList<string> Levels { get; init; } = ["use", "editor"];

    public AgentScope Scope { get; init; }

    public AgentStatus Status { get; init; }

    /// <summary>Whether the current user may edit the agent and hand out access to it.</summary>
    public bool CanManage { get; init; }

    /// <summary>Whether the agent may be published to the whole organization, not kept to the team.</summary>
    public bool CanOpenToOrganization { get; init; }

    /// <summary>
    /// Missing levels fall back to the same default as the property, and an absent scope or status
    /// becomes the enum's zero value.
    /// </summary>
    public static AgentAccess FromJson(JsonNode json) =>
        new()
        {
            OwnerName = AgentsJson.Filled(Json.At(json, "owner"), "name"),
            Grants = AgentsJson.Items(
                json,
                "grants",
                item =>
                {
                    var type = AgentsJson.Filled(item, "subject_type");

                    // A grant needs both a subject type and an identifier; without either, this
                    // item yields null.
                    if (type is null || AgentsJson.Identifier(item, "subject_id") is not { } id)
                        return null;

                    // The label falls back to the id, and the level falls back to use, the weakest
                    // level.
                    return new AgentGrant(type, id, AgentsJson.Filled(item, "label") ?? id, AgentsJson.Filled(item, "level") ?? "use");
                }),
            Levels = JsonReading.Strings(Json.At(json, "levels")) ?? ["use", "editor"],
            Scope = AgentsJson.Enum<AgentScope>(json, "scope") ?? 0,
            Status = AgentsJson.Enum<AgentStatus>(json, "status") ?? 0,
            CanManage = AgentsJson.Flag(json, "can_manage"),
            CanOpenToOrganization = AgentsJson.Flag(json, "can_open_to_organization")
        };
}

/// <summary>Someone who could be granted access — a coworker or a team — to choose from.</summary>
public sealed record AccessCandidate(string SubjectType, string SubjectId, string Label, string Caption = "")
{
    /// <summary>
    /// Joining type and id keeps a user and a team with the same SubjectId apart; for example, user
    /// and 42 give user:42.
    /// </summary>
    public string Id => SubjectType + ":" + SubjectId;

    /// <summary>
    /// Users come first, captioned by their email, and teams follow with a fixed caption.
    /// </summary>
    public static IReadOnlyList<AccessCandidate> ListFromJson(JsonNode json) =>
        [.. AgentsJson.Items(
                json,
                "users",
                item => AgentsJson.Identifier(item, "id") is not { } id
                    ? null
                    : new AccessCandidate("user", id, AgentsJson.Filled(item, "name") ?? id, AgentsJson.Text(item, "email"))),
        .. AgentsJson.Items(
                json,
                "companies",
                item => AgentsJson.Identifier(item, "id") is not { } id
                    ? null
                    : new AccessCandidate("company", id, AgentsJson.Filled(item, "name") ?? id, "Команда"))];
}

/// <summary>One saved version of an agent.</summary>
public sealed record AgentVersion(string Id, int Version)
{
    public string Summary { get; init; } = "";

    public string CreatedByName { get; init; } = "";

    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>Whether this is the agent's current version.</summary>
    public bool Current { get; init; }

    public static AgentVersion FromJson(JsonNode json)
    {
        // A version without an id yields null, and a missing version number becomes 0.
        if (AgentsJson.Filled(json, "id") is not { } id)
            return null;

        return new AgentVersion(id, AgentsJson.Whole(json, "version") ?? 0)
        {
            Summary = AgentsJson.Text(json, "summary"),
            CreatedByName = AgentsJson.Text(json, "created_by_name"),
            CreatedAt = AgentsJson.Time(json, "created_at"),
            Current = AgentsJson.Flag(json, "current")
        };
    }
}
