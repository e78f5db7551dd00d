/*
 * Validates and assembles the trigger form an agent's triggers are created and edited with.
 * WholeNumber parses the interval and run-limit inputs; its range checks feed the single-field
 * issues, the full Issue walk and the heartbeat run estimate and warning. CreateForm turns
 * TriggerFormValues into the JSON body, and UpdateForm runs the saved trigger and the new values
 * through it to send only the keys that differ. Issue(values, …) checks rules in a fixed order and
 * returns the first one broken, while Issue(refusal) maps a server refusal onto a form input
 * through two static lookup tables.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

// TriggerFormRules: whole-number parsing, checks and assembly of a trigger form.
public static class TriggerFormRules
{
    // Local copies of the server's limits, so a form fails one field at a time.
    public static int? WholeNumber(string text)
    {
        // Surrounding spaces are trimmed first, so " 30 " parses as 30.
        var raw = AgentText.TrimmedSpaces(text);
        // The ASCII digit check and NumberStyles.None together reject signs, inner spaces and
        // non-ASCII digits. TryParse fails on overflow, so a digit run past int.MaxValue yields
        // null rather than a wrapped value.
        return AgentText.IsAsciiDigits(raw)
            && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }

    /// <summary>
    /// Both bounds are inclusive; text that does not parse is never valid.
    /// </summary>
    public static bool IsIntervalValid(string text) =>
        WholeNumber(text) is { } value && value is >= TriggerLimits.MinIntervalMinutes and <= TriggerLimits.MaxIntervalMinutes;

    public static bool IsRunLimitValid(string text) =>
        WholeNumber(text) is { } value && value is >= TriggerLimits.MinRunsPerDay and <= TriggerLimits.MaxRunsPerDay;

    /// <summary>
    /// Zero decimal places, so the upper bound reads as a whole count in messages.
    /// </summary>
    public static string IntervalLimitText => AgentFormat.Number(TriggerLimits.MaxIntervalMinutes, 0);

    /// <summary>
    /// Only heartbeat triggers have an interval, so cron and untimed kinds always get null here.
    /// </summary>
    public static string? IntervalIssue(TriggerFormValues values) =>
        values.Kind == TriggerKind.Heartbeat && !IsIntervalValid(values.Interval)
            ? $"Интервал проверки — целое число минут от 5 до {IntervalLimitText}."
            : null;

    /// <summary>
    /// Applies to every timed kind, whatever its schedule.
    /// </summary>
    public static string? RunLimitIssue(TriggerFormValues values) =>
        TriggerKinds.IsTimed(values.Kind) && !IsRunLimitValid(values.MaxRuns) ? TriggerCopy.BudgetInvalid : null;

    /// <summary>
    /// Only null, an empty array or whitespace-only text count as empty. A value Json.Str yields no
    /// text for, such as a number or boolean, counts as filled.
    /// </summary>
    private static bool IsEmpty(JsonNode? value) =>
        value switch
        {
            null => true,
            JsonArray array => array.Count == 0,
            _ => Json.Str(value) is { } text && text.Trim().Length == 0,
        };

    // Defaults fill the fields the user did not touch, so editing an instruction never
    // asks for them.
    public static JsonNode? FieldValue(WorkflowRunField field, JsonFields typed) =>
        typed.Contains(field.Name) ? typed[field.Name] : field.DefaultValue;

    /// <summary>
    /// With no field schema, the typed values are sent unchanged.
    /// </summary>
    public static JsonObject FieldValues(IReadOnlyList<WorkflowRunField>? fields, JsonFields typed)
    {
        if (fields is null)
            return typed.ToJson();
        var result = new JsonObject();
        // Output follows the schema's order, and typed keys the schema lacks are dropped.
        foreach (var field in fields)
        {
            var value = FieldValue(field, typed);
            // DeepClone is needed because a JsonNode that already has a parent, here in typed or
            // the field default, cannot be added to a second object.
            if (!IsEmpty(value))
                result[field.Name] = value!.DeepClone();
        }
        return result;
    }

    // A server refusal names a target field or an error code; these map it onto the
    // form's inputs.
    private static readonly Dictionary<string, TriggerField> FieldsByTarget = new()
    {
        ["name"] = TriggerField.Name,
        ["channel"] = TriggerField.Channel,
        ["kind"] = TriggerField.Kind,
        ["schedule"] = TriggerField.Cron,
        ["cron"] = TriggerField.Cron,
        ["interval_minutes"] = TriggerField.Interval,
        ["timezone"] = TriggerField.Timezone,
        ["quiet_hours"] = TriggerField.QuietStart,
        ["action"] = TriggerField.Action,
        ["scenario_id"] = TriggerField.Scenario,
        ["field_values"] = TriggerField.Fields,
        ["task"] = TriggerField.Task,
        ["target"] = TriggerField.Target,
        ["chat_mode"] = TriggerField.Target,
        ["max_runs_per_day"] = TriggerField.MaxRuns,
    };

    /// <summary>
    /// Issue(refusal) checks these codes before the target, so a known code wins over whatever
    /// target the refusal names.
    /// </summary>
    private static readonly Dictionary<string, TriggerField> FieldsByCode = new()
    {
        ["agent_channel_not_connected"] = TriggerField.Bot,
        ["agent_trigger_exists"] = TriggerField.Kind,
        ["agent_workflow_not_found"] = TriggerField.Scenario,
        ["agent_peer_not_found"] = TriggerField.Target,
    };

    /// <summary>
    /// Null means no fixed target. On Web that is a new chat each run or no chat chosen;
    /// elsewhere it is no peer chosen.
    /// </summary>
    public static JsonNode? Target(TriggerFormValues values)
    {
        // Web chats are addressed by internal chat_id; other channels by the external peer id.
        if (values.Channel == AgentChannel.Web)
        {
            // "New chat each run" overrides any chat still selected.
            if (values.NewChatEachRun || values.ChatId is not { } chatId)
                return null;
            return new JsonObject { ["chat_id"] = chatId };
        }
        return values.PeerId is { } peerId ? new JsonObject { ["external_chat_id"] = peerId } : null;
    }

    // One form for creation and editing; the schedule and action fields are written
    // only for timed kinds.
    public static JsonObject CreateForm(
        TriggerFormValues values,
        IReadOnlyList<WorkflowRunField>? fields = null
    )
    {
        // Every kind writes these three keys; the name is trimmed.
        var form = new JsonObject
        {
            ["channel"] = AgentsRaw.Raw(values.Channel),
            ["kind"] = AgentsRaw.Raw(values.Kind),
            ["name"] = values.Name.Trim(),
        };
        // Untimed triggers stop here, with just channel, kind and name.
        if (!TriggerKinds.IsTimed(values.Kind))
            return form;
        // Exactly one of cron and interval_minutes is written. An unparsable interval becomes JSON
        // null, which Issue rejects before a submit.
        if (values.Kind == TriggerKind.Cron)
            form["cron"] = AgentText.TrimmedSpaces(values.Cron);
        else
            form["interval_minutes"] = (long?)WholeNumber(values.Interval);
        form["timezone"] = AgentText.TrimmedSpaces(values.Timezone);
        // Quiet hours are written as an explicit null when off, so UpdateForm sees switching them
        // off as a change against a saved object.
        form["quiet_hours"] = !values.QuietEnabled
            ? null
            : new JsonObject { ["start"] = values.QuietStart, ["end"] = values.QuietEnd };
        // An instruction action still writes a null scenario and an empty field_values object, so
        // both actions carry the same keys.
        form["action"] = values.IsWorkflow ? "workflow" : "instruction";
        form["scenario_id"] = values.IsWorkflow ? values.ScenarioId : null;
        form["field_values"] = values.IsWorkflow
            ? FieldValues(fields, values.FieldValues)
            : new JsonObject();
        // The task is written for both actions, which is why Issue also limits its length for
        // workflows.
        form["task"] = values.Task.Trim();
        form["target"] = Target(values);
        // "new" only for Web with a new chat each run; every other case is "single".
        form["chat_mode"] = values.Channel == AgentChannel.Web && values.NewChatEachRun
            ? "new"
            : "single";
        form["allow_write_tools"] = values.AllowWriteTools;
        form["max_runs_per_day"] = (long?)WholeNumber(values.MaxRuns);
        return form;
    }

    // The authored form of a trigger as the form rules write it, so an edit changes
    // only what the user did change.
    public static JsonObject UpdateForm(AgentTrigger saved, TriggerFormValues values, IReadOnlyList<WorkflowRunField>? fields = null)
    {
        // The saved trigger is rebuilt through the same rules, without a field schema, so both
        // sides are normalized alike. Example: only the interval changed from 30 to 60 gives
        // {"interval_minutes": 60}.
        var before = CreateForm(TriggerFormValues.From(saved));
        var changed = new JsonObject();
        foreach (var (name, value) in CreateForm(values, fields))
        {
            // Channel and kind are never sent on update.
            if (name is "channel" or "kind")
                continue;
            // A key missing from the saved form counts as changed; keys only the saved form has
            // are never reported.
            if (!before.ContainsKey(name) || !JsonNode.DeepEquals(before[name], value))
                changed[name] = value?.DeepClone();
        }
        return changed;
    }

    // The first rule this form breaks, with the input that has to change.
    public static TriggerIssue? Issue(
        TriggerFormValues values,
        IReadOnlyList<AgentTrigger> triggers,
        bool isEditing,
        bool botConnected,
        IReadOnlyList<WorkflowRunField> runFields
    )
    {
        if (values.Name.Trim().Length > TriggerLimits.NameLength)
            return new TriggerIssue(TriggerField.Name, "Название длиннее 120 символов.");
        // The per-channel creation limit is skipped when editing, since the trigger already
        // exists.
        if (!isEditing && !TriggerRules.CanCreate(triggers, values.Channel, values.Kind))
            return new TriggerIssue(
                TriggerField.Kind,
                TriggerKinds.IsTimed(values.Kind) ? TriggerCopy.TimedLimit : "Обычный триггер этого канала у агента уже есть."
            );
        // A missing bot blocks creation only; an existing trigger stays editable.
        if (!botConnected && !isEditing)
            return new TriggerIssue(TriggerField.Bot, "Сначала подключите бота этого канала.");

        if (!TriggerKinds.IsTimed(values.Kind))
            return null;
        // Cron's time input is checked before the schedule text, so a bad time reports that rather
        // than an empty schedule.
        if (values.Kind == TriggerKind.Cron)
        {
            if (values.InvalidTime)
                return new TriggerIssue(TriggerField.Cron, "Укажите время от 00:00 до 23:59 в формате ЧЧ:ММ.");
            if (AgentText.TrimmedSpaces(values.Cron).Length == 0)
                return new TriggerIssue(TriggerField.Cron, "Укажите расписание запуска.");
        }
        // For cron this returns null, so the walk moves on to quiet hours.
        if (IntervalIssue(values) is { } interval)
            return new TriggerIssue(TriggerField.Interval, interval);
        if (values.QuietEnabled)
        {
            if (!CalendarSelection.IsValidTime(values.QuietStart))
                return new TriggerIssue(TriggerField.QuietStart, "Укажите время от 00:00 до 23:59 в формате ЧЧ:ММ.");
            if (!CalendarSelection.IsValidTime(values.QuietEnd))
                return new TriggerIssue(TriggerField.QuietEnd, "Укажите время от 00:00 до 23:59 в формате ЧЧ:ММ.");
            // Equal start and end are refused, matching IntervalRunEstimate, which treats them as
            // no estimate.
            if (values.QuietStart == values.QuietEnd)
                return new TriggerIssue(TriggerField.QuietEnd, "Укажите разное время начала и конца тихих часов.");
        }

        var task = values.Task.Trim();
        if (values.IsWorkflow)
        {
            if (values.ScenarioId is null)
                return new TriggerIssue(TriggerField.Scenario, "Выберите воркфлоу для запуска.");
            // A null field list is treated as empty.
            foreach (var field in runFields ?? [])
            {
                var value = FieldValue(field, values.FieldValues);
                // The default stands in for an untouched field, and the field name lets the form
                // point at the exact input.
                if (field.Required && IsEmpty(value))
                    return new TriggerIssue(TriggerField.Fields, "Заполните поле «" + field.Title + "».", field.Name);
                if (Json.Str(value) is { } text && text.Length > TriggerLimits.FieldValueLength)
                    return new TriggerIssue(
                        TriggerField.Fields,
                        $"Значение поля «{field.Title}» длиннее {AgentFormat.Number(TriggerLimits.FieldValueLength, 0)} символов.",
                        field.Name
                    );
            }
        }
        else if (task.Length == 0)
        {
            return new TriggerIssue(
                TriggerField.Task,
                values.Kind == TriggerKind.Cron ? "Опишите, что выполнять по расписанию." : "Опишите, что проверять."
            );
        }
        // Applies to both actions, because CreateForm writes the task either way.
        if (task.Length > TriggerLimits.TaskLength)
            return new TriggerIssue(TriggerField.Task, "Текст длиннее " + AgentFormat.Number(TriggerLimits.TaskLength, 0) + " символов.");
        if (RunLimitIssue(values) is { } limit)
            return new TriggerIssue(TriggerField.MaxRuns, limit);
        return null;
    }

    // The field a server refusal points at, or null when it names none of the form's inputs.
    public static TriggerIssue? Issue(ServerRefusal refusal)
    {
        if (FieldsByCode.TryGetValue(refusal.Code, out var byCode))
            return new TriggerIssue(byCode, refusal.Message);
        // A target such as "field_values.city" splits into ["field_values", "city"]. A null target
        // becomes "", matches no key and yields null.
        var parts = (refusal.Target ?? "").Split('.');
        if (!FieldsByTarget.TryGetValue(parts[0], out var field))
            return null;
        // Only field_values keeps the rest of the path: "field_values.a.b" gives "a.b", while
        // "quiet_hours.start" gives none.
        var within = parts[0] == "field_values" && parts.Length > 1 ? string.Join(".", parts.Skip(1)) : null;
        return new TriggerIssue(field, refusal.Message, within);
    }

    // What one interval produces today: its checks over 24 hours, minus the hours the
    // trigger's own quiet_hours keep it from running. Null when quiet hours cover the day.
    public static int? IntervalRunEstimate(TriggerFormValues values)
    {
        // The second WholeNumber call only binds the parsed minutes once the range check has
        // passed.
        if (values.Kind != TriggerKind.Heartbeat || !IsIntervalValid(values.Interval) || WholeNumber(values.Interval) is not { } minutes)
            return null;
        var active = 1440;
        if (values.QuietEnabled)
        {
            if (CalendarSelection.ClockMinutes(values.QuietStart) is not { } start ||
                CalendarSelection.ClockMinutes(values.QuietEnd) is not { } end || start == end)
                return null;
            // The modulo handles quiet hours across midnight: 22:00–07:00 gives (420 − 1320 +
            // 1440) % 1440 = 540, leaving 900 active minutes, or 30 runs at 30 minutes.
            active -= (end - start + 1440) % 1440;  // minutes the quiet hours cover
        }
        // Rounded up, so a partial last interval counts: 1440 / 7 ≈ 205.7 gives 206.
        return (int)Math.Ceiling(active / (double)minutes);
    }

    // Heartbeat stops at generated_today == budget, so a limit below what the interval
    // produces may leave the tail of the day unchecked. Null when nothing to say.
    public static string? RunLimitWarning(TriggerFormValues values)
    {
        // A warning appears only when the limit is strictly below the estimate.
        if (IntervalRunEstimate(values) is not { } estimate ||
            !IsRunLimitValid(values.MaxRuns) || WholeNumber(values.MaxRuns) is not { } limit ||
            limit >= estimate)
            return null;
        // PluralRu chooses the Russian noun form for the count.
        var checks = AgentText.PluralRu(estimate, "проверки", "проверок", "проверок");
        // The quiet-hours wording says "about" because it comes from the approximate estimate
        // above.
        var produce = values.QuietEnabled
            ? $"около {estimate} {checks} за 24 часа с тихими часами"
            : $"до {estimate} {checks} за 24 часа";
        return $"При таком интервале — {produce}. Лимит {limit} может сократить число проверок.";
    }

    public static string PeerLabel(ChannelPeer peer) =>
        peer.Role switch
        {
            PeerRole.Owner => $"{peer.Name} · владелец",
            PeerRole.Group => $"{peer.Name} · группа",
            _ => peer.Name,
        };

    // Comma-separated values, with empty pieces dropped.
    public static IReadOnlyList<string> ParseList(string text)
    {
        var result = new List<string>();
        // Example: "a, ,b," gives ["a", "b"].
        result.AddRange(
            from item in text.Split(',') select AgentText.TrimmedSpaces(item) into item where item.Length > 0 select item
        );
        return result.AsReadOnly();
    }
}
