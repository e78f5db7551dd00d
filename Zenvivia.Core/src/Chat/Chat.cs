using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

// =====================================================================
//  Run events
// =====================================================================

/// <summary>
/// One event from the backend's `integrations` SSE stream.
/// The event payload stays a dynamic <see cref="JsonNode"/>: agent runs emit short-lived public events
/// that are useful to render but too unstable to model as a fixed DTO family.
/// </summary>
public sealed record RunEvent
{
    private readonly JsonContent data;

    public RunEvent(string type, JsonNode @event)
    {
        Type = type;
        data = new JsonContent(@event);
    }

    public string Type { get; init; }

    public JsonNode Event => data.Node;

    /// <summary>The event envelope payload, or a missing node when the event has no payload.</summary>
    public JsonNode? Payload => Json.At(Event, "payload");

    /// <summary>Terminal status on `run_finished`: succeeded, cancelled, or failed when present and known.</summary>
    public string? FinishStatus => Type == "run_finished" ? Json.Str(Json.At(Payload, "status")) : null;
}

// =====================================================================
//  Turn status
// =====================================================================

/// <summary>
/// What the session knows about whether a reply is in flight (`turnRun`). Adopt this in the chat
/// window and it stops guessing from history: a turn with a resumable identity but no terminal status is
/// a stream the app walked away from.
///
/// Who is speaking lives on the <see cref="AgentCard"/>s, not here: the run is the orchestrator and every
/// specialist has its own card with its own text, steps and status, and when a turn runs several agents
/// at once every one of them streams its own thinking as a card. A lone flat assistant field used to
/// discard whichever of them happened to speak last.
/// </summary>
public sealed record CurrentTurn(CurrentTurnStatus Status)
{
    /// <summary>Backend run id, enough to resume the event stream after an interruption.</summary>
    public string? RunId { get; init; }

    /// <summary>
    /// The message id of this turn's reply on its conversation. Only needed together with replyMode=append
    /// to resume INTO that reply instead of starting a new one -- a plain resume streams a fresh message.
    /// </summary>
    public string? MessageId { get; init; }

    /// <summary>Last event id seen by this client, enough to resume with Last-Event-ID after disconnect.</summary>
    public string? LastEventId { get; init; }

    /// <summary>Prose streamed so far. Suffix/collision rules live in the UI merge layer, not here.</summary>
    public string PartialText { get; init; }

    /// <summary>The assistant message's raw markdown so far -- the prose, the steps and the "--- Tool trail ---" block the read API derives both from.</summary>
    public string PartialContent { get; init; }

    /// <summary>The agent's open question when status==awaiting_clarification. Use it to keep the clarification UI alive after restart/reconnect.</summary>
    public AgentQuestion? PendingQuestion { get; init; }

    /// <summary>The download the run paused on when status==awaiting_media -- see <see cref="MediaPause"/>.</summary>
    public MediaPause? PendingMedia { get; init; }

    /// <summary>True while a reply exists to wait for or resume. Drives the chat window's Stop/Cancel affordance.</summary>
    public bool IsActive => Status is CurrentTurnStatus.Running or CurrentTurnStatus.AwaitingClarification && RunId is not null;

    /// <summary>Parses one turn record; a missing or unknown status means there is nothing in flight.</summary>
    internal static CurrentTurn FromJson(JsonNode? json) => new(RawValues.Parse<CurrentTurnStatus>(Json.Str(Json.At(json, "status"))) ?? CurrentTurnStatus.Done)
    {
        RunId = JsonReading.NonBlank(Json.At(json, "runId")),
        MessageId = JsonReading.NonBlank(Json.At(json, "messageId")),
        LastEventId = JsonReading.NonBlank(Json.At(json, "lastEventId")),
        PartialText = Json.Str(Json.At(json, "partialText")),
        PartialContent = Json.Str(Json.At(json, "partialContent")),
        PendingQuestion = AgentQuestion.FromJson(Json.At(json, "pendingClarification")),
        PendingMedia = MediaPause.FromJson(Json.At(json, "pendingMedia")),
    };

    public static CurrentTurn None { get; } = new(CurrentTurnStatus.Done);
}

// =====================================================================
//  Pure helpers for merging public active-agent stream projections
//
//  The rule lives here: agentCard/toolEvent are the public, POST-ready shape of what is happening
//  NOW, but they are still ephemeral projections -- model/tool/hosted internals are not part of the
//  integration API. A consumer paints its UI from them and closes the still-open ones on terminal run_finished.
//  Kept pure (no Godot types) so a desktop client or tests can reuse the exact same merge.
// =====================================================================

internal static class TurnLists
{
    /// <summary>True while a conference seat belongs on the canvas: its final frame is not in yet.</summary>
    public static bool IsLive(this AgentCardStatus status) => status is AgentCardStatus.Running or AgentCardStatus.AwaitingClarification;

    /// <summary>Folds one published step into an agent's line; the agent frame already names him, the step says what he is doing.</summary>
    public static void Apply(this List<ToolAction> actions, TurnStep step)
    {
        var name = step.ToolName;
        // A step with no tool name adds nothing.
        if (name is null) return;
        // Every status other than Done counts as still running.
        var status = step.Status == TurnStepStatus.Done ? ToolActionStatus.Done : ToolActionStatus.Running;
        var runId = step.ToolRunId;
        // A step with a run id matches only the action carrying that id. Without one, it matches
        // by tool name, and only an action with no run id belonging to the same agent. Repeated
        // unkeyed calls of one tool by one agent therefore collapse into a single action.
        var at = runId is not null ? actions.FindIndex(action => action.RunId == runId) : actions.FindIndex(action => action.Name == name && action.RunId is null && action.AgentId == step.AgentId);
        if (at >= 0)
        {
            var earlier = actions[at];
            actions[at] = earlier with
            {
                Status = status,
                Query = step.Query ?? earlier.Query,
                Label = step.Label ?? earlier.Label,
                // Later detail wins per key, over what the call was attributed with while it ran.
                Detail = step.Detail is { } detail ? earlier.Detail?.Merging(detail) ?? detail : earlier.Detail,
            };
            return;
        }
        // An unmatched step adds a new action at the end of the list.
        actions.Add(new ToolAction(name, status) { Label = step.Label, RunId = step.ToolRunId, Query = step.Query, Detail = step.Detail, AgentId = step.AgentId });
    }

    /// <summary>The seat's tools are spent: none of them hangs around past his last word.</summary>
    public static void Close(this List<ToolAction> actions, ToolActionStatus status)
    {
        for (var i = 0; i < actions.Count; i++)
            if (actions[i].Status is ToolActionStatus.Pending or ToolActionStatus.Running) actions[i] = actions[i] with { Status = status };
    }

    /// <summary>Settles parallel runs that finished one by one, before the card reloads the transcript that confirms them.</summary>
    public static void Finish(this List<TurnStep> steps)
    {
        // Every step is marked Done, whatever status it had before.
        for (var i = 0; i < steps.Count; i++) steps[i] = steps[i] with { Status = TurnStepStatus.Done };
    }

    /// <summary>
    /// Folds a fresh roster in: each seat joins the ensemble at most once, and a seat already on the
    /// canvas keeps its place and settings -- only a lighter preview or an interrupted turn may downgrade
    /// a conference card that is still speaking.
    /// </summary>
    public static void Merge(this List<AgentCard> cards, IEnumerable<AgentUpdate> roster)
    {
        foreach (var update in roster)
        {
            var index = cards.FindIndex(card => card.Id == update.Id);
            if (index >= 0)
            {
                // An existing card keeps its list position and absorbs the update.
                cards[index] = cards[index].Apply(update);
                continue;
            }
            // An id seen for the first time is appended, built entirely from its update.
            cards.Add(new AgentCard(update.Id, "").Apply(update));
        }
    }

    /// <summary>Folds one seat's own frame into its canvas card; a frame that arrived before the seat did waits for it.</summary>
    public static void Apply(this List<AgentCard> cards, AgentUpdate update)
    {
        var index = cards.FindIndex(card => card.Id == update.Id);
        // An update for an id not on the list is ignored here. Only Merge adds cards.
        if (index >= 0) cards[index] = cards[index].Apply(update);
    }

    /// <summary>Attaches a tool step to its agent; a step that arrived before the roster has no card yet and lands on the next one.</summary>
    public static void Attach(this List<AgentCard> cards, TurnStep step)
    {
        var agentId = step.AgentId;
        if (agentId is null) return;
        var index = cards.FindIndex(card => card.Id == agentId);
        // A step with no agent id, or one whose agent has no card yet, is ignored.
        if (index < 0) return;
        // The step is applied to a copy, and the card is replaced through with, so the previous
        // card record keeps its old tool list.
        var tools = cards[index].Tools.ToList();
        tools.Apply(step);
        cards[index] = cards[index] with { Tools = tools };
    }

    /// <summary>
    /// The turn has ended: every seat left on the canvas finishes with it, each with its own verdict --
    /// a specialist who spoke is done, one who failed is an error, one stopped by a cancel, a run that
    /// errored wears the error on everyone nobody spoke up for. keepPaused is the connection that just
    /// dropped: a seat still waiting for the operator is the one frame meant to survive it.
    /// </summary>
    public static void Close(this List<AgentCard> cards, AgentCardStatus status, bool keepPaused = false)
    {
        // Only Done and Error carry over to the tools. Every other card status, including
        // Cancelled, settles open tools as Cancelled.
        var toolStatus = status switch { AgentCardStatus.Done => ToolActionStatus.Done, AgentCardStatus.Error => ToolActionStatus.Error, _ => ToolActionStatus.Cancelled };
        for (var i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            // Cards that are already settled keep their own verdict and are never overwritten.
            // With keepPaused, a card awaiting clarification also stays as it is. Example: closing
            // with Cancelled turns a Thinking card whose tools are [Running, Done] into a
            // Cancelled card with tools [Cancelled, Done].
            if (!IsLive(card.Status) || keepPaused && card.Status == AgentCardStatus.AwaitingClarification) continue;
            var tools = card.Tools.ToList();
            tools.Close(toolStatus);
            // CurrentAction is cleared so a closed card shows no ongoing action.
            cards[i] = card with { Status = status, CurrentAction = null, Tools = tools };
        }
    }

    /// <summary>Resumes the seats a finished turn saved and merges them over this session's, the finished-state shape a reopen should show.</summary>
    public static void MergeStored(this List<AgentCard> cards, IEnumerable<AgentCard> stored)
    {
        foreach (var card in stored)
        {
            var index = cards.FindIndex(known => known.Id == card.Id);
            // A stored card replaces the session's card with the same id as a whole. Session cards
            // absent from the stored set stay in place, and unknown stored cards are appended.
            if (index >= 0) cards[index] = card;
            else cards.Add(card);
        }
    }

    /// <summary>Upserts one feed item keyed by its id: one tool call is at most one card, started then settled, wherever it fell between its steps.</summary>
    public static void Upsert(this List<ActivityItem> feed, ActivityItem item)
    {
        var index = feed.FindIndex(known => known.Id == item.Id);
        // Replacing in place keeps the item's original position in the feed.
        if (index >= 0) feed[index] = item;
        else feed.Add(item);
    }
}
