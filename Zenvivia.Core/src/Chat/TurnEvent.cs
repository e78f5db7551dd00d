using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Server-Sent Event of the chat stream. A frame that maps to none of the cases is <see cref="Unknown"/>.
/// </summary>
public abstract record TurnEvent
{
    /// <summary>
    /// The private constructor means only the cases nested here can derive, so a switch over these
    /// cases can cover every event.
    /// </summary>
    private TurnEvent()
    {
    }

    /// <summary>Ends the stream; the consumer stops reading. The reason is in the case.</summary>
    public bool IsFinal => this is Finished;

    /// <summary>A finished turn whose end is a repeat outcome.</summary>
    internal bool IsRepeatOutcome => this is Finished { End: { } end } && end.IsRepeatOutcome;

    /// <summary>A pick of the model selector's Auto mode.</summary>
    public sealed record ModelSelected(string Model) : TurnEvent;

    /// <summary>The server started the assistant message.</summary>
    public sealed record Started(string MessageId) : TurnEvent;

    /// <summary>Streamed text of the current message part.</summary>
    public sealed record Text(string Value) : TurnEvent;

    /// <summary>One step of a phased run.</summary>
    public sealed record Step(TurnStep Value) : TurnEvent;

    /// <summary>A tool or file activity.</summary>
    public sealed record Activity(ActivityItem Item) : TurnEvent;

    /// <summary>The file stop notices of a message.</summary>
    public sealed record FileStopNotices : TurnEvent
    {
        private readonly ValueList<JsonNode> notices;

        public FileStopNotices(string? messageId, IReadOnlyList<JsonNode> notices)
        {
            MessageId = messageId;
            this.notices = ValueList.From(notices);
        }

        public string? MessageId { get; init; }

        public IReadOnlyList<JsonNode> Notices => notices;
    }

    /// <summary>The swarm's roster, each agent's state, with the reported queue total.</summary>
    public sealed record Agents : TurnEvent
    {
        private readonly ValueList<AgentUpdate> roster;

        public Agents(IReadOnlyList<AgentUpdate> roster, long? queueTotal = default)
        {
            this.roster = ValueList.From(roster);
            QueueTotal = queueTotal;
        }

        public IReadOnlyList<AgentUpdate> Roster => roster;

        public long? QueueTotal { get; init; }
    }

    /// <summary>One agent's state changed.</summary>
    public sealed record Agent(AgentUpdate Update) : TurnEvent;

    /// <summary>One agent's prose, streamed into that agent's card rather than into the summary's.</summary>
    public sealed record AgentToken(string AgentId, string Content) : TurnEvent;

    /// <summary>One agent's whole answer.</summary>
    public sealed record AgentResult(string AgentId, string Content) : TurnEvent;

    /// <summary>Progress of a research-style run, carried whole.</summary>
    public sealed record Run(RunEvent Event) : TurnEvent;

    /// <summary>The model wants the person's input before it continues; the plan and ask cases are told apart by <see cref="AgentQuestion.IsApproval"/>.</summary>
    public sealed record Question(AgentQuestion Value) : TurnEvent;

    /// <summary>A media chat paused and the platform must continue it explicitly.</summary>
    public sealed record MediaPaused(MediaPause Pause) : TurnEvent;

    /// <summary>The active agent's artifact is ready before the turn finishes; carried whole.</summary>
    public sealed record ArtifactReady : TurnEvent
    {
        private readonly JsonContent artifact;

        public ArtifactReady(JsonNode artifact)
        {
            this.artifact = new JsonContent(artifact);
        }

        public JsonNode Artifact => artifact.Node;
    }

    /// <summary>The backend reported an error; a payload that omits `recoverable` is not recoverable.</summary>
    public sealed record Failure(string Message, bool IsRecoverable) : TurnEvent;

    /// <summary>The turn is over — by success, the server's own flag in the payload, or by cancellation.</summary>
    public sealed record Finished(TurnEnd End) : TurnEvent;

    /// <summary>The server sent something this client has no handling for — kept whole, not dropped on the floor.</summary>
    public sealed record Unknown : TurnEvent
    {
        private readonly JsonContent payload;

        public Unknown(string? type, JsonNode payload)
        {
            Type = type;
            this.payload = new JsonContent(payload);
        }

        public string? Type { get; init; }

        public JsonNode Payload => payload.Node;
    }

    /// <summary>Parses one SSE <c>data</c> field into the events it carries — none when it is blank.</summary>
    public static IReadOnlyList<TurnEvent> Parse(string data)
    {
        // Blank lines and keep-alive frames give an empty list, not an Unknown event.
        var text = data.Trim();
        if (text.Length == 0)
        {
            return [];
        }

        // The literal "[DONE]" sentinel ends the stream the same way a completed turn does.
        if (text == "[DONE]")
        {
            return [new Finished(new TurnEnd.Completed())];
        }

        // Anything that is not a JSON object is kept as an Unknown holding the untrimmed original
        // data string.
        return Json.Parse(text) is JsonObject payload
            ? Parse(payload)
            : [new Unknown(null, JsonValue.Create(data)!)];
    }

    internal static IReadOnlyList<TurnEvent> Parse(JsonObject payload)
    {
        var type = Json.Str(Json.At(payload, "type"));
        // "done" must be the literal true; a "done" of "true" or 1 does not end the turn. A frame
        // can carry content and also end the turn, so this flag is read before the type is
        // handled.
        var finishedByType = Json.Bool(Json.At(payload, "done")) == true || type == "message_stop";

        // File stop notices are checked before the finish flag, so a "done" on this frame never
        // yields Finished.
        if (type == "file_stop_notices")
        {
            var messageId = JsonReading.NonBlank(Json.At(payload, "message_id"));
            var notices = new List<JsonNode>();
            notices.AddRange(Json.Arr(Json.At(payload, "file_stop_notices")).Select(notice => JsonReading.Detached(notice)));
            return [new FileStopNotices(messageId, notices)];
        }

        // A pending confirmation overrides every other way of ending the turn and everything else
        // in the frame, but only when the frame also ends the turn.
        if (finishedByType && JsonReading.Has(payload, "awaiting_confirmation"))
        {
            return [new Finished(new TurnEnd.AwaitingConfirmation(JsonReading.Detached(Json.At(payload, "awaiting_confirmation")!)))];
        }

        // An activity is checked before the type switch. When one matches, the frame yields only
        // that Activity and no Finished, even if "done" was set.
        var activity = ActivityItem.FromJson(payload);
        if (activity is not null)
        {
            return [new Activity(activity)];
        }

        var events = new List<TurnEvent>();
        switch (type)
        {
            case "model_selection":
                // Only Auto mode picks are reported, and a blank model name gives no event.
                if (Json.Str(Json.At(payload, "mode")) == "auto" &&
                    Json.Str(Json.At(payload, "model"))?.Trim() is { Length: > 0 } autoModel)
                {
                    events.Add(new ModelSelected(autoModel));
                }

                break;
            case "start":
                if (JsonReading.NonBlank(Json.At(payload, "messageId")) is { } messageId)
                {
                    events.Add(new Started(messageId));
                }

                break;
            case "step":
                if (TurnStep.FromJson(payload) is { } step)
                {
                    events.Add(new Step(step));
                }

                break;
            case "agents":
                events.Add(new Agents(
                    [.. Json.Arr(Json.At(payload, "agents")).Select(AgentUpdate.FromJson).OfType<AgentUpdate>()],
                    Json.Int(Json.At(payload, "queueTotal"))));
                break;
            case "agent":
                if (AgentUpdate.FromJson(payload) is { } update)
                {
                    events.Add(new Agent(update));
                }

                break;
            case "agent_token":
                if (JsonReading.NonBlank(Json.At(payload, "id")) is { } agentTokenId &&
                    Json.Str(Json.At(payload, "content")) is { } agentContent)
                {
                    events.Add(new AgentToken(agentTokenId, agentContent));
                }

                break;
            case "agent_result":
                if (JsonReading.NonBlank(Json.At(payload, "id")) is { } agentResultId &&
                    Json.Str(Json.At(payload, "content")) is { } agentResultContent)
                {
                    events.Add(new AgentResult(agentResultId, agentResultContent));
                }

                break;
            case "run_event":
                if (Json.At(payload, "event") is { } runEvent &&
                    JsonReading.NonBlank(Json.At(runEvent, "type")) is { } runEventType)
                {
                    events.Add(new Run(new RunEvent(runEventType, JsonReading.Detached(runEvent))));
                }

                break;
            case "clarification_request":
            case "plan_approval":
            case "clarification":
                if (AgentQuestion.FromJson(payload) is { } question)
                {
                    events.Add(new Question(question));
                }

                break;
            case "media_model_select":
            case "media_input_request":
                if (MediaPause.FromJson(payload) is { } pause)
                {
                    events.Add(new MediaPaused(pause));
                }

                break;
            case "artifact-ready":
                if (JsonReading.Has(payload, "artifact"))
                {
                    events.Add(new ArtifactReady(JsonReading.Detached(Json.At(payload, "artifact")!)));
                }

                break;
            case "error":
                // A missing or blank message falls back to a fixed user-facing text, and a missing
                // "recoverable" counts as false.
                events.Add(new Failure(JsonReading.NonBlank(Json.At(payload, "message")) ?? "Не удалось получить ответ.", Json.Bool(Json.At(payload, "recoverable")) ?? false));
                break;
            // An untyped frame is read as a chat-completion chunk whose text is in
            // choices[0].delta.content.
            case null:
                if (DeltaText(payload) is { } text)
                {
                    events.Add(new Text(text));
                }

                break;
        }

        // Choices are looked at only on untyped frames, so a typed frame that carries "choices" is
        // never finished by them.
        var choices = type is null ? Json.At(payload, "choices") as JsonArray : null;
        var choiceCompleted = choices is { Count: > 0 };
        // Finished is added after any content from the same frame, so consumers apply the last
        // text before they stop.
        if (finishedByType)
        {
            events.Add(new Finished(EndOf(payload, type)));
        }
        else if (choiceCompleted && JsonReading.NonBlank(Json.At(choices![0], "finish_reason")) is not null)
        {
            events.Add(new Finished(new TurnEnd.Completed()));
        }
        else if (events.Count == 0 && !choiceCompleted)
        {
            events.Add(new Unknown(type, JsonReading.Detached(payload)));
        }

        return events;
    }

    /// <summary>
    /// Precedence is cancelled, then duplicate, then accepted, then completed. For example
    /// {"type":"cancelled","duplicate":true,"done":true} ends as Cancelled.
    /// </summary>
    private static TurnEnd EndOf(JsonObject payload, string? type)
    {
        if (type == "cancelled")
        {
            return new TurnEnd.Cancelled();
        }

        if (Json.Bool(Json.At(payload, "duplicate")) == true)
        {
            return new TurnEnd.Duplicate();
        }

        return Json.Bool(Json.At(payload, "accepted")) == true
            ? new TurnEnd.Accepted(JsonReading.NonBlank(Json.At(payload, "runId")), JsonReading.NonBlank(Json.At(payload, "messageId")))
            : new TurnEnd.Completed();
    }

    private static string? DeltaText(JsonObject payload)
    {
        // Content may be a plain string or an array of parts, where each part is a string or an
        // object with "text". string.Concat treats null parts as empty, so parts of other kinds
        // add nothing.
        var content = Json.At(Json.At(Json.Arr(Json.At(payload, "choices")).FirstOrDefault(), "delta"), "content");
        var text = content is JsonArray parts
            ? string.Concat(parts.Select(part => Json.Str(part) ?? Json.Str(Json.At(part, "text"))))
            : Json.Str(content);
        // Empty text gives null so that no empty Text event is raised.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
