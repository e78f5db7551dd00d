using System.Globalization;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Customization;

/// <summary>
/// Per-node result of the <em>selected</em> run, taken from its execution record (<c>run.nodes[]</c>).
/// <see cref="Status"/> is the runtime's own word for how the node resolved — <c>ok</c>,
/// <c>failed</c>, <c>skipped</c>, <c>waiting</c>, <c>checking</c> or <c>queued</c> — and is displayed as the
/// runtime reports it. <see cref="IsDetailed"/> marks a <em>per-node</em> record as opposed to a live state
/// pushed over the socket, which never carries the result, the timing, the branch or the message. The
/// <em>cause</em> of a failure (<see cref="Failure"/>) is real API data, so a "failed" node says what actually
/// broke rather than guessing from the color.
/// </summary>
public sealed record WorkflowRunNodeCard(string Status)
{
    private readonly IReadOnlyList<string> tools = Values.Empty<string>();

    public string? Result { get; init; }

    public bool IsDetailed { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    public DateTimeOffset? FinishedAt { get; init; }

    /// <summary>
    /// Tools this node's agent actually called while it ran, in call order and with one entry per call
    /// (<c>nodes[].tools[]</c>) — so a tool used twice reads as twice. Empty for a node of another kind and
    /// where the run used no tool; the shell must not render an empty tools row.
    /// </summary>
    public IReadOnlyList<string> Tools
    {
        get => tools;
        // Every value passes through Values.List. Before any init the field already holds an empty
        // list, so Tools is never null on a card built without it.
        init => tools = Values.List(value);
    }

    /// <summary>
    /// Which way a <em>router</em> node routed: the port it took (<c>nodes[].port</c>), followed by the
    /// reason (<c>nodes[].reason</c>) when the record gives one. <c>null</c> where the record names no port.
    /// </summary>
    public string? Branch { get; init; }

    /// <summary>
    /// Why a <em>failed</em> node failed (<c>nodes[].error.text</c>, with the typed <c>nodes[].error.code</c>
    /// in parentheses): <c>"Песня не нашлась (song_not_found)"</c>. Present whenever the record carries an
    /// error text, so the absence of one on a card is the absence of an error.
    /// </summary>
    public string? Failure { get; init; }

    public static WorkflowRunNodeCard? FromJson(JsonNode? json)
    {
        if (!JsonSupport.IsObject(json)) return null;

        var error = Json.At(json, "error");
        // A missing or blank status reads as "queued", so a node that the record has not reached
        // yet still has a word to show.
        return new WorkflowRunNodeCard(JsonSupport.NonBlank(Json.At(json, "status")) ?? "queued")
        {
            // IsDetailed depends only on whether a tools field is present, even an empty one.
            // Tools falls back to an empty list when the reading gives no list.
            Result = Json.Str(Json.At(json, "result")),
            IsDetailed = JsonSupport.Has(json, "tools"),
            StartedAt = JsonReading.EpochMilliseconds(Json.At(json, "started_at")),
            FinishedAt = JsonReading.EpochMilliseconds(Json.At(json, "finished_at")),
            Tools = JsonSupport.Strings(Json.At(json, "tools")) ?? [],
            Branch = JsonSupport.NonBlank(Json.At(json, "port")) is { } port
                ? JsonSupport.NonBlank(Json.At(json, "reason")) is { } reason
                    ? port + " · " + reason
                    : port
                : null,
            Failure = Json.Str(Json.At(error, "text")) is { } why
                ? why + " (" + Json.Str(Json.At(error, "code")) + ")"
                : null,
        };
    }
}

/// <summary>
/// One row of the tenant's trigger inventory: an enabled <em>external entry point</em> of any agent — a
/// connected chat bot or a schedule that start runs without anyone in the loop. This carries no secret: the
/// runtime echoes a bot's <c>telegram_token</c> / <c>max_access_token</c> and a webhook's <c>key</c> in every
/// agent, and the bridge must drop those fields wholesale.
/// </summary>
public sealed record WorkflowTrigger(string Id, string? AgentId, string AgentName)
{
    /// <summary>
    /// Keys match exactly with the default comparer, so "Telegram" in another case finds no label
    /// and shows as the raw channel word.
    /// </summary>
    private static readonly Dictionary<string, string> ChannelLabels = new()
    {
        ["web"] = "Нейроключ",
        ["telegram"] = "Telegram",
        ["max"] = "MAX",
        ["api"] = "API",
    };

    private static readonly Dictionary<string, string> KindLabels = new()
    {
        ["message"] = "Обычный",
        ["cron"] = "По расписанию",
        ["heartbeat"] = "Проактивный",
    };

    public string Name { get; init; } = "";

    public string Channel { get; init; } = "web";

    public string Kind { get; init; } = "cron";

    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Whether the runtime has a live bot connection behind the channel — independent of <see cref="IsEnabled"/>.
    /// Defaults to true when the runtime doesn't say.
    /// </summary>
    public bool IsConnected { get; init; } = true;

    public string? Cron { get; init; }

    public int? IntervalMinutes { get; init; }

    public string Timezone { get; init; } = "";

    public DateTimeOffset? NextRunAt { get; init; }

    public string ScheduleText { get; init; } = "";

    public static WorkflowTrigger? FromJson(JsonNode? json)
    {
        // Both id and agent_id must read as identifiers. A row missing either gives null rather
        // than a trigger with no owning agent.
        if (JsonSupport.Identifier(Json.At(json, "id")) is not { } id
            || JsonSupport.Identifier(Json.At(json, "agent_id")) is not { } agentId) return null;

        return new WorkflowTrigger(id, agentId, Json.Str(Json.At(json, "agent_name")) ?? "")
        {
            // These fallbacks override the initializers. A row without "enabled" is off. A missing
            // channel or kind becomes "" rather than "web" or "cron", so PairLabel shows an empty
            // word there. Only "connected" keeps its true default.
            Name = Json.Str(Json.At(json, "name")) ?? "",
            Channel = Json.Str(Json.At(json, "channel")) ?? "",
            Kind = Json.Str(Json.At(json, "kind")) ?? "",
            IsEnabled = Json.Bool(Json.At(json, "enabled")) ?? false,
            IsConnected = Json.Bool(Json.At(json, "connected")) ?? true,
            Cron = JsonSupport.NonBlank(Json.At(json, "cron")),
            IntervalMinutes = Json.Int(Json.At(json, "interval_minutes")) is { } minutes ? (int)minutes : null,
            Timezone = Json.Str(Json.At(json, "timezone")) ?? "",
            NextRunAt = JsonSupport.Timestamp(Json.At(json, "next_run_at")),
            ScheduleText = Json.Str(Json.At(json, "schedule_text")) ?? "",
        };
    }

    /// <summary>
    /// The channel and the kind in the user's words, e.g. "Telegram · по расписанию"; a channel or kind
    /// without a label shows as the runtime's own word.
    /// </summary>
    public string PairLabel =>
        ChannelLabels.GetValueOrDefault(Channel, Channel)
        + " · " + KindLabels.GetValueOrDefault(Kind, Kind).ToLower(CultureInfo.GetCultureInfo("ru-RU"));

    /// <summary>
    /// The trigger's own name when the runtime gave it one (e.g. a hand-written cron job's
    /// <c>cron-morning-digest</c>), else <see cref="PairLabel"/>.
    /// </summary>
    public string Title => Name.Trim().Length > 0 ? Name : PairLabel;

    /// <summary>
    /// How often a <em>schedule</em> fires: the runtime's own wording when it gave one, else the cron
    /// expression for <c>cron</c> or <c>каждые N минут/суток</c> for <c>heartbeat</c>, plus the time zone.
    /// Empty for every other kind — a message or a bot webhook has no schedule, so the shell must not invent one.
    /// </summary>
    public string Schedule
    {
        get
        {
            // Only cron and heartbeat get a head. Every other kind yields null, and so an empty
            // Schedule even when a time zone is set. The runtime's schedule_text takes precedence
            // over both the cron expression and the interval.
            string? head = Kind is "cron" or "heartbeat"
                ? ScheduleText.Trim() is { Length: > 0 } text
                    ? Format.Capitalized(text)
                    : Kind == "cron"
                        ? Cron is { } cron ? "cron «" + cron.Trim() + "»" : ""
                        : Format.Capitalized(Interval(IntervalMinutes ?? 0))
                : null;
            // Empty parts drop out, so a trigger with no time zone shows the head alone.
            return head is null ? "" : string.Join(" · ", new[] { head, Timezone }.Where(part => part.Length > 0));
        }
    }

    /// <summary>
    /// How often a heartbeat fires, in words — <c>каждые 30 минут</c>, <c>раз в сутки</c>.
    /// Empty for a non-positive interval.
    /// </summary>
    public static string Interval(int minutes)
    {
        if (minutes <= 0) return "";
        // Days are tested before hours because every whole day is also a whole number of hours.
        // 1440 gives "раз в сутки" and 2880 gives "каждые 2 суток", never "каждые 24 часа".
        if (minutes % 1440 == 0) return minutes / 1440 is var days && days != 1 ? $"каждые {days} суток" : "раз в сутки";
        // 120 gives "каждые 2 часа" and 60 gives "каждый час". 90 is not a whole number of hours,
        // so it falls through to "каждые 90 минут".
        if (minutes % 60 == 0) return minutes / 60 is var hours && hours != 1
            ? $"каждые {hours} {Format.Plural(hours, "час", "часа", "часов")}"
            : "каждый час";
        if (minutes == 1) return "каждую минуту";
        return $"каждые {minutes} {Format.Plural(minutes, "минуту", "минуты", "минут")}";
    }

    /// <summary>
    /// "агент · канал · вид · расписание · следующий запуск": e.g.
    /// "Агент · Telegram · по расписанию · каждую минуту · Europe/Moscow · следующий запуск …".
    /// Built here so the modal's trigger panel and whatever else lists triggers say the same thing.
    /// </summary>
    public string Caption
    {
        get
        {
            // The next start is shown only for an enabled trigger with a known time. A paused
            // trigger drops it even when the runtime reports one.
            var when = IsEnabled && NextRunAt is { } next ? "следующий запуск " + Format.ShortDateTime(next) : "";
            return string.Join(" · ", new[]
            {
                AgentName.Length == 0 ? "Агент" : AgentName,
                PairLabel,
                Schedule,
                when,
            }.Where(part => part.Length > 0));
        }
    }

    /// <summary>
    /// A missing connection outranks the enabled flag. A disconnected bot reads "Бот не подключён"
    /// whether or not it is paused.
    /// </summary>
    public string StateLabel => IsConnected
        ? IsEnabled ? "Включён" : "На паузе"
        : "Бот не подключён";
}

/// <summary>
/// A registry item the toolkit resolved server-side: its user-visible label and the kind of resource it
/// points at (<c>"file"</c> / <c>"memory"</c>, or empty when the picker emitted a bare value). Exists so
/// <see cref="Handoff.Picked"/> can hand the shell a label to show without the shell's chrome ever owning
/// what a <c>library_file:&lt;uuid&gt;</c> or <c>knowledge_base:&lt;name&gt;</c> string is.
/// </summary>
public sealed record ResourceOption(string Value, string Label)
{
    public string Source { get; init; } = "";

    public string OwnerId { get; init; } = "";
}
