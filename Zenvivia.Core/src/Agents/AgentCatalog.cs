namespace Zenvivia.Core.Agents;

/// <summary>
/// Size caps for the agent editor's fields. The editor disables input past these; an agent save
/// above a constraint is refused by the service.
/// </summary>
public static class AgentLimits
{
    /// <summary>
    /// These caps only limit what the editor lets through, and the service still enforces its own
    /// constraints.
    /// </summary>
    public const int Name = 120;
    public const int Slug = 40;
    public const int Description = 500;
    public const int Brief = 20_000;
    public const int Notes = 8000;
    public const int Workflows = 20;
    public const int WorkflowHint = 300;
    public const int VersionSummary = 1_000;
    public const int ApiKeyName = 120;
}

/// <summary>Who may see an agent.</summary>
public enum AgentScope
{
    Personal,
    Organization,
    Platform
}

/// <summary>An agent's release state — <c>Draft</c> until its first publish, then <c>Published</c>/<c>Archived</c>.</summary>
public enum AgentStatus
{
    /// <summary>
    /// AgentsRaw turns member names into wire values by lowercasing them. Renaming a member here
    /// therefore changes the string that is sent and accepted.
    /// </summary>
    Draft,
    Published,
    Archived
}

/// <summary>Which segment of the signed-in agent catalogue to fetch.</summary>
public enum AgentCatalogScope
{
    /// <summary>The signed-in user's own agents (<c>mine</c>).</summary>
    Mine,

    /// <summary>Agents the user can use through an organization (<c>shared</c>).</summary>
    Shared,

    /// <summary>Platform-owned agents (<c>system</c>).</summary>
    System
}

/// <summary>How workflows apply around an agent turn.</summary>
public enum AgentWorkflowMode
{
    /// <summary><c>auto</c> — the default.</summary>
    Auto,

    /// <summary><c>off</c> — never deepen.</summary>
    Off,

    /// <summary><c>strict</c> — always a deep pass.</summary>
    Strict
}

/// <summary>An operator's access level to an agent.</summary>
public enum AgentLevel
{
    Owner,
    Editor,
    Use
}

public enum AgentTone
{
    Neutral,
    Accent,
    Success,
    Warning,
    Danger
}

/// <summary>A delivery surface for an agent.</summary>
public enum AgentChannel
{
    Web,
    Telegram,
    Max,
    Api
}

/// <summary>The client-facing agent fields.</summary>
public enum AgentField
{
    Name,
    Slug,
    Description,
    Icon,
    Brief,
    Model,
    Starters,
    Notes,
    Skills,
    Plugins,
    Integrations,
    Toolsets,
    Project,
    Masking,
    WorkflowMode,
    Workflows,
    Access
}
