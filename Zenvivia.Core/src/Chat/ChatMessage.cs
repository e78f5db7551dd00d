using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>
/// One transcript row: a user prompt or an assistant reply together with the data of its turn.
/// </summary>
public sealed record ChatMessage(string Id, ChatRole Role, string Text)
{
    private readonly ValueList<ContentAttachment> attachments = ValueList.Create<ContentAttachment>();
    private readonly ValueList<ContentFile> files = ValueList.Create<ContentFile>();
    private readonly ValueList<ReasoningStep> reasoning = ValueList.Create<ReasoningStep>();
    private readonly ValueList<TurnStep> steps = ValueList.Create<TurnStep>();
    private readonly ValueList<ToolAction> actions = ValueList.Create<ToolAction>();
    private readonly ValueList<AgentCard> agents = ValueList.Create<AgentCard>();
    private readonly ValueList<ActivityItem> activities = ValueList.Create<ActivityItem>();
    private readonly ValueList<JsonNode> artifacts = ValueList.Create<JsonNode>();
    private readonly ValueList<MediaArtifact> media = ValueList.Create<MediaArtifact>();
    private readonly ValueList<JsonNode> fileNotices = ValueList.Create<JsonNode>();
    private readonly AgentQuestion? question;
    private readonly MediaPause? mediaPause;
    private readonly PauseState? pause;
    private readonly MediaKind? mediaInProgress;
    private readonly PauseReply? pauseReply;
    private readonly string? model;
    private readonly bool isAutoModel;
    /// <summary>
    /// A row built without an explicit State counts as finished.
    /// </summary>
    private readonly MessageState state = MessageState.Complete;

    /// <summary>Displayable embedded-image attachments, in original order.
    /// Empty for legacy/plain-text messages.</summary>
    public IReadOnlyList<ContentAttachment> Attachments { get => attachments; init => attachments = ValueList.From(value); }

    /// <summary>The file uploads the user attached, in original order.
    /// Empty for pure-text or non-file messages.</summary>
    public IReadOnlyList<ContentFile> Files { get => files; init => files = ValueList.From(value); }

    /// <summary>
    /// Ordered model reasoning steps for this turn.
    /// </summary>
    public IReadOnlyList<ReasoningStep> Reasoning { get => reasoning; init => reasoning = ValueList.From(value); }

    /// <summary>
    /// Narration and similar <c>steps[]</c> lines—the turn timeline shown in the transcript.
    /// </summary>
    public IReadOnlyList<TurnStep> Steps { get => steps; init => steps = ValueList.From(value); }

    /// <summary>The turn’s tool actions, in order; rows loaded from history derive them from the tools of <see cref="Agents"/>.</summary>
    public IReadOnlyList<ToolAction> Actions { get => actions; init => actions = ValueList.From(value); }

    /// <summary>Agent cards of this turn, in first-seen order.</summary>
    public IReadOnlyList<AgentCard> Agents { get => agents; init => agents = ValueList.From(value); }

    /// <summary>
    /// Structured activity events of this turn, in first-seen order.
    /// </summary>
    public IReadOnlyList<ActivityItem> Activities { get => activities; init => activities = ValueList.From(value); }

    /// <summary>
    /// Live answer prompt. On history load it is only set when the stored reply still awaits an answer;
    /// <see cref="Pause"/> is what survives reload.
    /// </summary>
    public AgentQuestion? Question { get => question; init => question = value; }

    /// <summary>
    /// Live media confirmation prompt; not restored from history.
    /// </summary>
    public MediaPause? MediaPause { get => mediaPause; init => mediaPause = value; }

    /// <summary>
    /// Generation pause of the assistant message, kept across reload.
    /// </summary>
    public PauseState? Pause { get => pause; init => pause = value; }

    public IReadOnlyList<JsonNode> Artifacts { get => artifacts; init => artifacts = ValueList.From(value); }

    /// <summary>
    /// Finished media artifacts of this turn.
    /// </summary>
    public IReadOnlyList<MediaArtifact> Media { get => media; init => media = ValueList.From(value); }

    /// <summary>Which media kind is generating now (wire <c>mediaInProgress</c>).</summary>
    public MediaKind? MediaInProgress { get => mediaInProgress; init => mediaInProgress = value; }

    /// <summary>
    /// Reply to a media pause (wire <c>pauseReply</c>).
    /// </summary>
    public PauseReply? PauseReply { get => pauseReply; init => pauseReply = value; }

    /// <summary>
    /// File-intake notices for this turn—one per refused/truncated file.
    /// </summary>
    public IReadOnlyList<JsonNode> FileNotices { get => fileNotices; init => fileNotices = ValueList.From(value); }

    /// <summary>
    /// Wire model id on the assistant row—for display. For Auto checks use <see cref="IsAutoModel"/>.
    /// </summary>
    public string? Model { get => model; init => model = value; }

    /// <summary>True when Auto picked the model for this turn.</summary>
    public bool IsAutoModel { get => isAutoModel; init => isAutoModel = value; }

    public MessageState State { get => state; init => state = value; }
    /// <summary>
    /// Only Streaming counts here; a row in AwaitingAnswer is not streaming.
    /// </summary>
    public bool IsStreaming => State == MessageState.Streaming;

    /// <summary>
    /// Transcript row for history load. Only the last assistant row can be live
    /// (streaming or awaiting an answer); otherwise the stored status maps to complete,
    /// failed or <see cref="MessageState.Cancelled"/>, and the agent cards are closed to match.
    /// </summary>
    internal static ChatMessage FromStored(StoredMessage stored, string fallbackId,
        bool isLastAssistant, bool allowLive)
    {
        MessageContent content = MessageContent.Parse(stored.Content, false);
        // The fallback id is used only when the stored row has no id.
        string id = stored.Id ?? fallbackId;
        // Any role other than Assistant is loaded as a User row with only its text,
        // attachments and files. Turn data and the stored status are ignored.
        if (stored.Role != ChatRole.Assistant)
            return new ChatMessage(id, ChatRole.User, content.Text) { Attachments = content.Attachments, Files = content.Files };

        // Guards are checked in order. An "in_progress" reply that is not the last assistant row,
        // or comes when live rows are not allowed, falls through to Cancelled, and so does
        // "awaiting_clarification" on any earlier row. A missing status counts as complete; any
        // unknown status is Cancelled.
        MessageState state = stored.Status switch
        {
            "in_progress" when isLastAssistant && allowLive => MessageState.Streaming,
            "awaiting_clarification" when isLastAssistant => MessageState.AwaitingAnswer,
            "complete" or null => MessageState.Complete,
            "failed" or "interrupted" => MessageState.Failed(null),
            _ => MessageState.Cancelled
        };
        // This copy is the list that gets closed; content.Agents itself is not changed.
        List<AgentCard> agents = content.Agents.ToList();
        // Close changes the list in place before Actions is built from it, so the actions come
        // from the closed cards.
        switch (state.Kind)
        {
            case MessageStateKind.AwaitingAnswer:
                TurnLists.Close(agents, AgentCardStatus.Cancelled, true);
                break;
            // Only an explicit "complete" marks the cards Done. A Complete state that came from a
            // null status goes to the default branch, so its cards close as Cancelled.
            case MessageStateKind.Complete when stored.Status == "complete":
                TurnLists.Close(agents, AgentCardStatus.Done, false);
                break;
            case MessageStateKind.Failed:
                TurnLists.Close(agents, AgentCardStatus.Error, false);
                break;
            // A streaming reply is still running, so its cards stay as stored and later events can
            // update them.
            case MessageStateKind.Streaming:
                break;
            default:
                TurnLists.Close(agents, AgentCardStatus.Cancelled, false);
                break;
        }
        // The prompt needs both the live AwaitingAnswer state and a pause whose status is still
        // Awaiting. A stale pause keeps Pause set but leaves Question null.
        bool showQuestion = state == MessageState.AwaitingAnswer && content.Pause?.Status == PauseStatus.Awaiting;

        return new ChatMessage(id, ChatRole.Assistant, content.Text)
        {
            Attachments = content.Attachments,
            Files = content.Files,
            Reasoning = content.Reasoning,
            Actions = new List<ToolAction>(agents.SelectMany(card => card.Tools)),
            Agents = agents,
            Activities = content.Activities,
            Question = showQuestion ? content.Pause?.Question : null,
            Pause = content.Pause,
            FileNotices = stored.FileNotices,
            Model = stored.Model,
            IsAutoModel = stored.IsAutoModel,
            State = state,
            Media = content.Media
        };
    }
}
