/*
 * Builds one assistant turn from streamed events. Seed loads agent cards, actions and activities
 * from existing content, Apply folds each TurnEvent into lists and fields, and Message projects
 * the gathered state into a ChatMessage for a given MessageState. Reset clears every field except
 * Model, IsAutoModel and ExpectedMedia, so those survive a reset. Message re-parses Content on
 * each call, merges the stored agent cards, activities and artifacts over the parsed ones, and
 * then closes open items according to the state.
 */
using System.Text.Json.Nodes;
using System.Globalization;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Mutable builder of the streaming turn.
/// </summary>
internal sealed class TurnAccumulator
{
    private readonly List<TurnStep> steps = [];
    private readonly List<ToolAction> actions = [];
    private readonly List<AgentCard> agents = [];
    private readonly List<ActivityItem> activities = [];
    private readonly List<JsonNode> artifacts = [];
    /// <summary>
    /// Replaced as a whole rather than appended to: each FileStopNotices event that matches this
    /// message swaps in its own list.
    /// </summary>
    private IReadOnlyList<JsonNode> fileNotices = [];

    /// <summary>
    /// Maps tool names to the media kind they produce, so that Message can report which media is
    /// still being generated; the comparison is ordinal, so names must match exactly, including
    /// case.
    /// </summary>
    private static readonly Dictionary<string, MediaKind> MediaTools = new(StringComparer.Ordinal)
    {
        ["generate_image"] = MediaKind.Image,
        ["generate_video"] = MediaKind.Video,
    };

    public TurnAccumulator(string model)
    {
        // "auto" leaves Model null until a ModelSelected event names it; for example, "auto" gives
        // IsAutoModel true and Model null, while any other name gives false and that name.
        IsAutoModel = model == "auto";
        Model = IsAutoModel ? null : model;
    }

    public string Content { get; private set; } = "";
    public AgentQuestion? Question { get; set; }
    public MediaPause? MediaPause { get; set; }
    public string? Model { get; private set; }
    public bool IsAutoModel { get; private set; }
    public string? ServerMessageId { get; private set; }
    public string? Failure { get; private set; }
    public TurnEnd? End { get; private set; }
    public bool IsAdmitted { get; private set; }
    public MediaKind? ExpectedMedia { get; set; }

    /// <summary>If the created event carried content, seed blocks from it.</summary>
    public void Seed(string content)
    {
        var parsed = MessageContent.Parse(content, isStreaming: false);
        Content = content;
        Replace(agents, parsed.Agents);
        // Actions are rebuilt only from the tools of the parsed agent cards, which drops any
        // actions gathered earlier; steps, artifacts and file notices are left untouched.
        Replace(actions, parsed.Agents.SelectMany(card => card.Tools));
        Replace(activities, parsed.Activities);
    }

    public void Reset()
    {
        Content = "";
        steps.Clear();
        actions.Clear();
        agents.Clear();
        activities.Clear();
        artifacts.Clear();
        fileNotices = [];
        Question = null;
        MediaPause = null;
        ServerMessageId = null;
        Failure = null;
        End = null;
        IsAdmitted = false;
    }

    public void Apply(TurnEvent update)
    {
        // Any event not flagged as a repeat outcome marks the turn admitted; only Reset clears the
        // flag again.
        if (!update.IsRepeatOutcome) { IsAdmitted = true; }
        switch (update)
        {
            case TurnEvent.ModelSelected selected:
                // Sets IsAutoModel to true whatever model the constructor was given.
                Model = selected.Model; IsAutoModel = true;
                break;
            case TurnEvent.Started started:
                ServerMessageId = started.MessageId;
                break;
            case TurnEvent.Text text:
                Content += text.Value;
                break;
            case TurnEvent.Step step:
                // A step that names a tool is treated as a tool action: it updates the actions
                // list and attaches to its agent card. A step without a tool is upserted by Id, so
                // a later event with the same Id replaces the earlier one.
                if (step.Value.ToolName != null)
                {
                    TurnLists.Apply(actions, step.Value);
                    TurnLists.Attach(agents, step.Value);
                }
                else
                {
                    var index = steps.FindIndex(known => known.Id == step.Value.Id);
                    if (index >= 0) { steps[index] = step.Value; } else { steps.Add(step.Value); }
                }
                break;
            case TurnEvent.Activity activity:
                TurnLists.Upsert(activities, activity.Item);
                break;
            case TurnEvent.Agents agentsEvent:
                TurnLists.Merge(agents, agentsEvent.Roster);
                break;
            case TurnEvent.Agent agentUpdate:
                TurnLists.Apply(agents, agentUpdate.Update);
                break;
            case TurnEvent.AgentToken token:
            {
                var index = agents.FindIndex(card => card.Id == token.AgentId);
                // Tokens for an agent id not yet known from a roster or update are dropped. Tokens
                // append to Result, while an AgentResult event replaces it outright.
                if (index < 0) { break; }
                agents[index] = agents[index] with { Result = agents[index].Result + token.Content };
                break;
            }
            case TurnEvent.AgentResult agentResult:
            {
                var index = agents.FindIndex(card => card.Id == agentResult.AgentId);
                if (index < 0) { break; }
                agents[index] = agents[index] with { Result = agentResult.Content };
                break;
            }
            case TurnEvent.Question question:
                Question = question.Value;
                break;
            case TurnEvent.MediaPaused paused:
                MediaPause = paused.Pause;
                break;
            case TurnEvent.ArtifactReady artifact:
                artifacts.Add(artifact.Artifact);
                break;
            case TurnEvent.Failure failure:
                Failure = failure.Message;
                break;
            case TurnEvent.Finished finished:
                End = finished.End;
                break;
            case TurnEvent.FileStopNotices notices:
                // Notices apply when either side has no message id or when both ids match; with
                // ServerMessageId "m1", notices for "m2" are ignored.
                if (notices.MessageId == null
                    || ServerMessageId == null
                    || notices.MessageId == ServerMessageId)
                {
                    fileNotices = notices.Notices;
                }
                break;
        }
    }

    public ChatMessage Message(string id, MessageState state)
    {
        var streaming = state == MessageState.Streaming;
        // The closing steps below act on these copied lists, not on the fields, and each call
        // rebuilds its result from the stored state.
        var parsed = MessageContent.Parse(Content, streaming);
        var settledAgents = parsed.Agents.ToList();
        // Agent cards gathered from streamed events are merged over the ones parsed from the text.
        TurnLists.MergeStored(settledAgents, agents);
        var settledActivities = parsed.Activities.ToList();
        foreach (var activity in activities) { TurnLists.Upsert(settledActivities, activity); }
        var stepsList = steps.ToList();
        // When no tool steps were streamed, the actions fall back to the tools of the settled
        // agent cards.
        var actionsList = actions.Count == 0
            ? settledAgents.SelectMany(card => card.Tools).ToList()
            : actions.ToList();
        var media = parsed.Media.ToList();
        foreach (var artifact in artifacts)
        {
            // Each artifact gets a fallback id from the current media count: with two parsed media
            // items, the first artifact gets "artifact-2", and the number rises only when a merge
            // adds an item.
            var position = "artifact-" + media.Count.ToString(CultureInfo.InvariantCulture);
            if (MediaArtifact.FromJson(artifact, kind: null, fallbackId: position) is { } parsedArtifact)
            {
                MediaLists.Merge(media, parsedArtifact);
            }
        }
        // Only streaming messages report media in progress. The last running or pending media tool
        // decides, so a running generate_video gives Video. Failing that, ExpectedMedia is used
        // only while no media, question, pause or failure has appeared.
        MediaKind? mediaInProgress = null;
        if (streaming)
        {
            var active = actionsList.FindLast(action =>
                (action.Status == ToolActionStatus.Running || action.Status == ToolActionStatus.Pending)
                && MediaTools.ContainsKey(action.Name));
            mediaInProgress = active != null
                ? MediaTools[active.Name]
                : (media.Count == 0 && Question == null && MediaPause == null && Failure == null
                    ? ExpectedMedia
                    : null);
        }
        // Streaming closes nothing. AwaitingAnswer cancels open agent cards, except the one
        // awaiting the answer, but leaves actions and steps open.
        switch (state.Kind)
        {
            case MessageStateKind.AwaitingAnswer:
                TurnLists.Close(settledAgents, AgentCardStatus.Cancelled, keepPaused: true);
                break;
            case MessageStateKind.Complete:
                TurnLists.Close(settledAgents, AgentCardStatus.Done, keepPaused: false);
                TurnLists.Close(actionsList, ToolActionStatus.Done);
                TurnLists.Finish(stepsList);
                break;
            case MessageStateKind.Failed:
                TurnLists.Close(settledAgents, AgentCardStatus.Error, keepPaused: false);
                TurnLists.Close(actionsList, ToolActionStatus.Error);
                TurnLists.Finish(stepsList);
                break;
            case MessageStateKind.Cancelled:
                TurnLists.Close(settledAgents, AgentCardStatus.Cancelled, keepPaused: false);
                TurnLists.Close(actionsList, ToolActionStatus.Cancelled);
                TurnLists.Finish(stepsList);
                break;
        }
        var awaiting = state == MessageState.AwaitingAnswer;
        // When an answer is awaited and the parsed text is empty, the media pause prompt becomes
        // the message text.
        var prompt = awaiting && parsed.Text.Length == 0 ? MediaPause?.Prompt : null;
        // Question and MediaPause are exposed only in the AwaitingAnswer state. Artifacts passes
        // the accumulator's own list, not a copy.
        return new ChatMessage(id, ChatRole.Assistant, prompt ?? parsed.Text)
        {
            Attachments = parsed.Attachments,
            Files = parsed.Files,
            Reasoning = parsed.Reasoning,
            Steps = stepsList,
            Actions = actionsList,
            Agents = settledAgents,
            Activities = settledActivities,
            Question = awaiting ? Question : null,
            MediaPause = awaiting ? MediaPause : null,
            Pause = parsed.Pause,
            Artifacts = artifacts,
            FileNotices = fileNotices,
            Model = Model,
            IsAutoModel = IsAutoModel,
            State = state,
            Media = media,
            MediaInProgress = mediaInProgress,
        };
    }

    private static void Replace<T>(List<T> list, IEnumerable<T> items)
    {
        // The items are copied into a new list before Clear, so a source that enumerates the
        // target list still yields its old contents.
        var copy = items.ToList();
        list.Clear();
        list.AddRange(copy);
    }
}
