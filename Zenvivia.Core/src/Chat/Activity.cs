namespace Zenvivia.Core.Chat;

/// What the user can do about a failed activity.
public enum ActivityAction
{
    EnableAndRetry,
    RunWithoutSkill,
    Retry,
    Report,
    Cancel,
}

/// Who performed an activity.
public enum ActivityActorKind
{
    Orchestrator,
    Agent,
    Model,
    Tool,
}

/// Where an integration used in an activity comes from.
public enum ActivityIntegrationKind
{
    Mcp,
    Builtin,
    OpenrouterPlugin,
}

/// What happened in one step of a turn.
public enum ActivityKind
{
    Summary,
    Routing,
    Planning,
    IntegrationUsed,
    ToolLoaded,
    ToolCall,
    FileRead,
    FileWritten,
    CommandRun,
    WebSearch,
    SourcesFound,
    AgentStarted,
    AgentDone,
    WaitingUser,
    Success,
    Error,
    Cancelled,
    ModelChanged,
    ContextCompacted,
    MediaCreated,
}

/// The progress of an activity.
public enum ActivityStatus
{
    Pending,
    Running,
    Done,
    Error,
    Cancelled,
    /// <summary>
    /// The activity is paused on the user, neither done nor failed.
    /// </summary>
    Waiting,
}

/// What an activity acted on.
public enum ActivityTargetKind
{
    File,
    Command,
    Url,
    Source,
    Document,
    Model,
    Skill,
    Plugin,
    /// <summary>
    /// Catch-all for targets outside the named kinds.
    /// </summary>
    Unknown,
}

/// The state of an agent's card in a turn.
public enum AgentCardStatus
{
    Pending,
    Running,
    AwaitingClarification,
    Done,
    /// <summary>
    /// Kept apart from both Done and Error.
    /// </summary>
    Incomplete,
    Error,
    Cancelled,
}

/// What an agent asks the user.
public enum AgentQuestionKind
{
    ClarificationRequest,
    PlanApproval,
    Clarification,
}

/// What a chain stage runs.
public enum ChainStageKind
{
    Skill,
    Plugin,
}

/// The progress of a chain stage.
public enum ChainStageStatus
{
    Pending,
    Running,
    Done,
    /// <summary>
    /// A finished stage that ran without its skill, kept apart from plain Done.
    /// </summary>
    DoneWithoutSkill,
    Error,
    Skipped,
    Cancelled,
}

/// The progress of a tool action.
public enum ToolActionStatus
{
    Pending,
    Running,
    Done,
    Error,
    Cancelled,
}

/// The progress of a turn step.
public enum TurnStepStatus
{
    /// <summary>
    /// Only two states. A step has no error or cancelled state of its own, unlike ActivityStatus.
    /// </summary>
    Running,
    Done,
}
