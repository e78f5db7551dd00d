/*
 * Holds a trigger dialog's answers as an immutable record with dialog defaults, and builds one
 * from a stored AgentTrigger. From turns the stored fields into form strings and flags, using
 * TriggerLimits defaults when cron or interval is missing. StoredTime then pads the quiet-hour
 * times for the picker.
 */
using System;
using System.Globalization;

namespace Zenvivia.Core.Agents;

/// <summary>
/// Ties a validation message to a field; FieldName is optional and defaults to null.
/// </summary>
public sealed record TriggerIssue(TriggerField Field, string Message, string FieldName = null);

/// <summary>One make/edit dialog's answers. Seeded from the trigger when editing; the dialog binds to it.</summary>
public sealed record TriggerFormValues(AgentChannel Channel, TriggerKind Kind)
{
    public string Name { get; init; } = "";
    public string Cron { get; init; } = "0 9 * * 1-5";
    /// <summary>A fixed time the Time picker couldn't express — edits keep it until picked.</summary>
    public bool InvalidTime { get; init; }
    /// <summary>
    /// Numeric answers are kept as invariant-culture text, so the dialog edits strings rather than
    /// numbers.
    /// </summary>
    public string Interval { get; init; } = 30.ToString(CultureInfo.InvariantCulture);
    public string Timezone { get; init; } = TimezoneOption.System;
    public bool QuietEnabled { get; init; }
    public string QuietStart { get; init; } = "22:00";
    public string QuietEnd { get; init; } = "08:00";
    /// <summary>Run the action as a workflow — the row's leading pill names it.</summary>
    public bool IsWorkflow { get; init; }
    public string ScenarioId { get; init; }
    public JsonFields FieldValues { get; init; } = JsonFields.Empty;
    public string Task { get; init; } = "";
    public bool NewChatEachRun { get; init; }
    public string? ChatId { get; init; }
    public long? PeerId { get; init; }
    public bool AllowWriteTools { get; init; }
    public string MaxRuns { get; init; } = 48.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty timezone maps to the System option. Quiet hours count as enabled only when the
    /// trigger stores them; otherwise the 22:00 to 08:00 defaults fill the pickers. IsWorkflow and
    /// NewChatEachRun hold only for the exact strings "workflow" and "new".
    /// </summary>
    public static TriggerFormValues From(AgentTrigger trigger) => new(trigger.Channel, trigger.Kind)
    {
        Name = trigger.Name,
        Cron = trigger.Cron ?? TriggerLimits.DefaultCron,
        Interval = (trigger.IntervalMinutes ?? TriggerLimits.DefaultIntervalMinutes).ToString(CultureInfo.InvariantCulture),
        Timezone = trigger.Timezone.Length == 0 ? TimezoneOption.System : trigger.Timezone,
        QuietEnabled = trigger.QuietHours != null,
        QuietStart = StoredTime(trigger.QuietHours?.Start ?? "22:00"),
        QuietEnd = StoredTime(trigger.QuietHours?.End ?? "08:00"),
        IsWorkflow = trigger.Action == "workflow",
        ScenarioId = trigger.ScenarioId,
        FieldValues = trigger.FieldValues,
        Task = trigger.Task,
        NewChatEachRun = trigger.ChatMode == "new",
        ChatId = trigger.TargetChatId,
        PeerId = trigger.TargetPeerId,
        AllowWriteTools = trigger.AllowWriteTools,
        MaxRuns = trigger.MaxRunsPerDay.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>A stored time the picker shows straight — always two digits.</summary>
    public static string StoredTime(string value)
    {
        // Empty pieces are dropped, so "9::30" still yields two parts.
        var parts = AgentText.TrimmedSpaces(value).Split(':', StringSplitOptions.RemoveEmptyEntries);
        int h = 0, m = 0;
        // A third part such as seconds is allowed but ignored. For example, "9:5:00" gives h=9 and
        // m=5.
        bool valid = parts.Length is 2 or 3 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out h) && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out m) && h is >= 0 and <= 23 && m is >= 0 and <= 59;
        // Out-of-range or unparsable input, such as "25:00", is returned unchanged rather than
        // padded.
        return valid ? $"{h:00}:{m:00}" : value;
    }
}
