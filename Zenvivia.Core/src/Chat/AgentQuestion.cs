/*
 * Turns daemon interrupt JSON into two immutable records: AgentQuestion, which holds a question
 * waiting for a reply, and MediaPause, which keeps a media pause together with its whole raw
 * payload. Each FromJson returns null when the kind cannot be parsed or interrupt_id is blank, and
 * otherwise fills the record through its init accessors. Collections are stored as ValueList and
 * JSON nodes as JsonContent, and both are set only through init. AgentQuestion cleans its options
 * first, because option details, the auto-answer and the free-text rule are all checked against
 * that cleaned list.
 */
using System.Text.Json.Nodes;
using System.Linq;

namespace Zenvivia.Core.Chat;

/// <summary>An agent-authored awaiting question. The agent owns wording, options, recommendations, and whether free text is allowed.</summary>
public sealed record AgentQuestion(
    AgentQuestionKind Kind,
    string InterruptId,
    string Prompt)
{
    private readonly ValueList<string> options = [];
    private readonly ValueList<OptionDetail> optionDetails = [];
    private readonly ValueList<JsonNode> riskCards = [];
    private readonly JsonContent skillCard;
    private readonly JsonContent riskCard;
    private readonly JsonContent chainFailure;

    public string? TurnId
    {
        get; init;
    }

    public IReadOnlyList<string> Options
    {
        get => options;
        init => options = ValueList.From(value);
    }

    public IReadOnlyList<OptionDetail> OptionDetails
    {
        get => optionDetails;
        init => optionDetails = ValueList.From(value);
    }

    public bool AllowsFreeText
    {
        get; init;
    } = true;

    public string? Status
    {
        get; init;
    }

    public string? AutoAnswer
    {
        get; init;
    }

    public long? AutoAnswerSeconds
    {
        get; init;
    }

    public JsonNode? SkillCard
    {
        get => skillCard.Node;
        init => skillCard = new JsonContent(value);
    }

    public JsonNode? RiskCard
    {
        get => riskCard.Node;
        init => riskCard = new JsonContent(value);
    }

    public IReadOnlyList<JsonNode> RiskCards
    {
        get => riskCards;
        init => riskCards = ValueList.From(value);
    }

    public JsonNode? ChainFailure
    {
        get => chainFailure.Node;
        init => chainFailure = new JsonContent(value);
    }

    /// <summary>Subscription-facing question id. This mirrors the app daemon's <c>interrupt_id</c>.</summary>
    public string Id => InterruptId;
    /// <summary>
    /// Counts as awaiting when status is absent or exactly "awaiting"; any other value, such as
    /// "answered", gives false.
    /// </summary>
    public bool IsAwaiting => Status is null or "awaiting";

    internal static AgentQuestion? FromJson(JsonNode json)
    {
        // For type "interrupt" the kind is read from the "kind" field, and otherwise "type" itself
        // names the kind; so {"type":"interrupt","kind":"x"} parses "x".
        AgentQuestionKind? kind = RawValues.Parse<AgentQuestionKind>(
            Json.Str(Json.At(json, "type")) == "interrupt"
                ? Json.Str(Json.At(json, "kind"))
                : Json.Str(Json.At(json, "type")));
        if (kind is not { } typedKind)
        {
            return null;
        }

        if (JsonReading.NonBlank(Json.At(json, "interrupt_id")) is not { } id)
        {
            return null;
        }

        // Options are trimmed, blanks are dropped and exact duplicates keep only their first
        // position, so [" A","A","","B"] becomes ["A","B"].
        List<string> options = [];
        foreach (JsonNode optionJson in Json.Arr(Json.At(json, "options")))
        {
            string? option = Json.Str(optionJson)?.Trim();
            if (option is { Length: > 0 } && !options.Contains(option))
            {
                options.Add(option);
            }
        }

        // A detail survives only if its value is one of the cleaned options, and only the first
        // detail for each value is kept.
        List<OptionDetail> optionDetails = [];
        foreach (JsonNode detailJson in Json.Arr(Json.At(json, "option_details")))
        {
            if (OptionDetail.FromJson(detailJson, options) is { } detail
                && optionDetails.All(known => known.Value != detail.Value))
            {
                optionDetails.Add(detail);
            }
        }

        JsonNode? autoAnswerNode = Json.At(json, "auto_answer");
        string? autoAnswer = JsonReading.NonBlank(autoAnswerNode);
        // An auto-answer is kept only when it exactly matches a cleaned option, so it is always
        // dropped when there are no options.
        string? declaredAutoAnswer = autoAnswer is not null && options.Contains(autoAnswer) ? autoAnswer : null;

        return new AgentQuestion(
            typedKind,
            id,
            JsonReading.NonBlank(Json.At(json, "question")) ?? JsonReading.NonBlank(Json.At(json, "prompt")) ?? "")
        {
            TurnId = JsonReading.NonBlank(Json.At(json, "turn_id")),
            Options = options,
            OptionDetails = optionDetails.Where(detail => detail.IsRecommended)
                .Concat(optionDetails.Where(detail => !detail.IsRecommended))
                .ToArray(),
            AllowsFreeText = options.Count == 0 || Json.Bool(Json.At(json, "allow_free_text")) != false,
            Status = JsonReading.NonBlank(Json.At(json, "status")),
            AutoAnswer = declaredAutoAnswer,
            AutoAnswerSeconds = declaredAutoAnswer is not null
                && Json.Int(Json.At(json, "auto_answer_seconds")) is { } seconds
                && seconds > 0 ? seconds : null,
            SkillCard = Card(Json.At(json, "skill_card")),
            RiskCard = Card(Json.At(json, "risk_card")),
            RiskCards = Json.Arr(Json.At(json, "risk_cards"))
                .Where(card => JsonReading.IsObject(card))
                .Select(card => JsonReading.Detached(card)!)
                .ToArray(),
            ChainFailure = Card(Json.At(json, "chain_failure"))
        };
    }

    /// <summary>
    /// Any value that is not a JSON object, including null or an array, yields null.
    /// </summary>
    private static JsonNode? Card(JsonNode? json)
        => JsonReading.IsObject(json) ? JsonReading.Detached(json) : null;

    public sealed record OptionDetail(string Value, string Title)
    {
        public string? Kind
        {
            get; init;
        }

        public string Description
        {
            get; init;
        } = "";

        public string Reason
        {
            get; init;
        } = "";

        public bool IsRecommended
        {
            get; init;
        }

        public string? Scope
        {
            get; init;
        }

        internal static OptionDetail? FromJson(
            JsonNode json,
            IReadOnlyList<string> options)
        {
            // Missing or non-string keys read as an empty trimmed string.
            string Text(string key)
                => Json.Str(Json.At(json, key))?.Trim() ?? "";

            string value = Text("value");
            // Options never contain an empty string, so a detail without a value is always
            // rejected here.
            if (!options.Contains(value))
            {
                return null;
            }

            // Only the kinds "skill", "plugin" and "none" are kept; any other kind becomes null.
            string? promptKind = Json.Str(Json.At(json, "kind")) is "skill"
                or "plugin"
                or "none"
                ? Json.Str(Json.At(json, "kind"))
                : null;
            // An empty title falls back to the option value.
            return new OptionDetail(value, Text("title").Length == 0 ? value : Text("title"))
            {
                Kind = promptKind,
                Description = Text("description"),
                Reason = Text("reason"),
                IsRecommended = Json.Bool(Json.At(json, "recommended")) == true,
                Scope = promptKind == "none" && Json.Str(Json.At(json, "scope")) == "chat"
                    ? "chat"
                    : null
            };
        }
    }
}

public sealed record MediaPause
{
    private readonly JsonContent payload;

    public MediaPause(MediaPauseKind kind, string interruptId, JsonNode payload)
    {
        Kind = kind;
        InterruptId = interruptId;
        this.payload = new JsonContent(payload);
    }

    public MediaPauseKind Kind
    {
        get; init;
    }

    public string InterruptId
    {
        get; init;
    }

    public string? TurnId
    {
        get; init;
    }

    public string? Prompt
    {
        get; init;
    }

    public JsonNode Payload => payload.Node;
    public string Id => InterruptId;

    internal static MediaPause? FromJson(JsonNode json)
    {
        // The kind comes straight from "type", with no interrupt-to-kind indirection as in
        // AgentQuestion.
        MediaPauseKind? kind = RawValues.Parse<MediaPauseKind>(Json.Str(Json.At(json, "type")));
        if (kind is not { } typedKind)
        {
            return null;
        }

        if (JsonReading.NonBlank(Json.At(json, "interrupt_id")) is not { } id)
        {
            return null;
        }

        // The whole input object becomes the payload, so fields not mapped to properties remain
        // reachable through Payload.
        return new MediaPause(typedKind, id, JsonReading.Detached(json)!)
        {
            TurnId = JsonReading.NonBlank(Json.At(json, "turn_id")),
            Prompt = JsonReading.NonBlank(Json.At(json, "prompt"))
        };
    }
}
