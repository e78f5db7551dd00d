namespace Zenvivia.Core.Chat;

/// The status dot a chat shows in the list.
public enum ChatDisplayStatus
{
    Viewed,
    InProgress,
    NeedsAnswer,
    Done,
    Error,
}

/// Who wrote a chat message.
public enum ChatRole
{
    User,
    Assistant,
}

/// The state of a chat's current run.
public enum ChatRunStatus
{
    Idle,
    Queued,
    Running,
    /// <summary>
    /// Transitional: a cancel has been asked for but the run has not stopped yet. Cancelled is the
    /// end state.
    /// </summary>
    Cancelling,
    AwaitingUser,
    Completed,
    Failed,
    Cancelled,
}

/// A notice shown over a conversation.
public enum ConversationNoticeKind
{
    ChatBusy,
    SignInRequired,
    ConnectionLost,
    QuestionExpired,
    InvalidAnswer,
    Refused,
    StatusUnknown,
    Failed,
}

/// What a conversation is busy with.
public enum ConversationPhaseKind
{
    Idle,
    Loading,
    Responding,
    Reconnecting,
    Stopping,
}

/// The state of a message.
public enum MessageStateKind
{
    Complete,
    Streaming,
    AwaitingAnswer,
    Cancelled,
    Failed,
}

/// The state of a pause waiting on the user.
public enum PauseStatus
{
    /// <summary>
    /// The only open state. The other three end the pause.
    /// </summary>
    Awaiting,
    Resolved,
    Cancelled,
    Expired,
}
