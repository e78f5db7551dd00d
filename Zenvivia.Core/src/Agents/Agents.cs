using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>A2A skill advertised by one agent or proxy.</summary>
public sealed record AgentSkill(string Id, string Name, string Description = "")
{
    /// <summary>Parse an A2A skill; id is the durable binding target.</summary>
    public static AgentSkill? FromJson(JsonNode? json)
    {
        // The id is the binding target, so a row without one yields null and the caller drops it.
        // A missing name falls back to the id, so the skill still shows under a label.
        string? id = AgentsJson.Filled(json, "id");
        if (id is null) return null;
        return new(id,
            AgentsJson.Filled(json, "name") ?? id,
            AgentsJson.Text(json, "description"));
    }
}

/// <summary>Sidecar that exposes tools through a proxy, for example MCP.</summary>
public sealed record PluginOption(
    string Id,
    string Name,
    string Title = "",
    string Description = "")
{
    /// <summary>Parse a queryable plugin.</summary>
    public static PluginOption? FromJson(JsonNode? json)
    {
        string? id = AgentsJson.Filled(json, "id");
        if (id is null) return null;
        // Only the id is required. Name, title and description are kept as sent and may be empty.
        return new(id,
            AgentsJson.Text(json, "name"),
            AgentsJson.Text(json, "title"),
            AgentsJson.Text(json, "description"));
    }
}

/// <summary>Account-level plugin catalog row. Connection, status, health, repair,
/// and actor listing belong to Agent Key; Zenvivia renders the catalog menu.</summary>
public sealed record AccountPlugin(string Id, string Name)
{
    /// <summary>Human-readable display name, falling back to <see cref="Name"/>.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Plugin description.</summary>
    public string Description { get; init; } = "";

    /// <summary>Whether this plugin is enabled in the account.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Parse one plugin row from a plugin catalog response. Rows without stable ids
    /// remain invisible because durable operator bindings target those ids.</summary>
    public static AccountPlugin? FromJson(JsonNode? json)
    {
        string? id = AgentsJson.Filled(json, "id");
        if (id is null) return null;
        // Name and DisplayName are kept as sent and may be empty. Unlike skills and integrations,
        // no fallback to the id happens here. Enabled defaults to true when the flag is missing.
        return new(id, AgentsJson.Text(json, "name"))
        {
            DisplayName = AgentsJson.Text(json, "display_name"),
            Description = AgentsJson.Text(json, "description"),
            Enabled = AgentsJson.Flag(json, "enabled", fallback: true),
        };
    }
}

/// <summary>Account-level integration catalog row. Agent Key reports whether the integration
/// is Configured / Connecting / Connected / Failed plus operator detail; Zenvivia renders
/// that through <c>UiLabels.Connection</c> and shows the detail verbatim.</summary>
public sealed record AccountIntegration(string Id, string DisplayName)
{
    /// <summary>Whether this integration is enabled in the account.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Connection status tag — <c>configured</c>, <c>connecting</c>,
    /// <c>connected</c>, <c>failed</c>, or <c>""</c> when the server reports none.
    /// Any tag other than <c>connected</c>, or an unusable connection, blocks use
    /// before a turn reaches Agent Key.</summary>
    public string Status { get; init; } = "";

    /// <summary>Server-supplied reason or repair hint. May be empty.</summary>
    public string StatusDetail { get; init; } = "";

    /// <summary>Server-supplied operator-usable boundary for a connected row.</summary>
    public bool? Usable { get; init; }

    /// <summary>True when the integration cannot accept operator work without repair.</summary>
    public bool IsBlocked =>
        !Enabled || Status != "connected" || Usable == false;

    /// <summary>Parse one integration row. Rows without a stable id remain invisible because
    /// durable operator bindings target that id; an absent display name falls back to the
    /// id (a server defect that must not hide the integration). The detail text is
    /// never length-capped — the server sends already-redacted reasons.</summary>
    public static AccountIntegration? FromJson(JsonNode? json)
    {
        // Unlike the other catalog rows, the id is read through Identifier rather than Filled. A
        // null result drops the row.
        string? id = AgentsJson.Identifier(json, "id");
        if (id is null) return null;
        // The name falls back from display_name to name to the id. Usable stays null when the
        // field is absent, and IsBlocked treats only an explicit false as blocking. For example,
        // an enabled row with status "connected" and no usable field is unblocked, but the same
        // row with usable false is blocked.
        return new(id,
            AgentsJson.Filled(json, "display_name") ??
                AgentsJson.Filled(json, "name") ?? id)
        {
            Enabled = AgentsJson.Flag(json, "enabled", fallback: true),
            Status = AgentsJson.Text(json, "status"),
            StatusDetail = AgentsJson.Text(json, "status_detail"),
            Usable = Json.Bool(Json.At(json, "usable")),
        };
    }
}

/// <summary>A room-visible, account-level workflow (opaque server row — the catalog never
/// treats workflows as operator agents or adds them to the turn-capable set) with the
/// summary fields Zenvivia renders: stable id (the execution boundary of
/// <c>Room.ExecuteWorkflowAsync</c>), display name, the operator current-version
/// description, whether an operator-runnable current version is published, and ownership
/// for management-menu rendering.</summary>
public sealed record WorkflowOption(string Id, string Name)
{
    /// <summary>Operator-visible description from the current version. Never applied when
    /// an unpublished successor becomes current.</summary>
    public string Description { get; init; } = "";

    /// <summary>Whether the current version is runnable by operators.</summary>
    public bool Published { get; init; } = true;

    /// <summary>Whether this operator owns the listing. Owned listings are manageable
    /// through Room management commands even while unpublished; non-owned rows are
    /// execute-only, never managed.</summary>
    public bool Own { get; init; } = true;

    /// <summary>Owner display name. Empty when the account row carries no display
    /// metadata — public-listing metadata is optional on the wire (owner_id and revision
    /// are the only required account fields) — so renderers fall back to shortened owner
    /// ids.</summary>
    public string OwnerName { get; init; } = "";

    /// <summary>Parse one workflow row. Rows without a stable id remain invisible because
    /// the id is the execute target; an absent display name falls back to the id (a
    /// server defect that must not hide the workflow). The description is never
    /// length-capped here — the terminal cell budget is the only bound.</summary>
    public static WorkflowOption? FromJson(JsonNode? json)
    {
        string? id = AgentsJson.Filled(json, "id");
        if (id is null) return null;
        // Published defaults to false when the row omits it, so such a workflow is not treated as
        // runnable. Own defaults to true, so a row without that flag is treated as owned.
        return new(id, AgentsJson.Filled(json, "name") ?? id)
        {
            Description = AgentsJson.Text(json, "description"),
            Published = AgentsJson.Flag(json, "published", fallback: false),
            Own = AgentsJson.Flag(json, "own", fallback: true),
            OwnerName = AgentsJson.Text(json, "owner_name"),
        };
    }
}
