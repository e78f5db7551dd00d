namespace Zenvivia.Core.Agents;

/// How often a scheduled trigger repeats.
public enum CalendarFrequency
{
    Daily,
    Weekdays,
    Weekly,
    Monthly,
    Custom,
}

/// The fields of the trigger form.
public enum TriggerField
{
    Name,
    Channel,
    Kind,
    Bot,
    Cron,
    Interval,
    Timezone,
    QuietStart,
    QuietEnd,
    Action,
    Scenario,
    Fields,
    Task,
    Target,
    MaxRuns,
}

/// What starts a trigger.
public enum TriggerKind
{
    Message,
    Cron,
    Heartbeat,
}

/// Bounds and defaults of the trigger form.
public static class TriggerLimits
{
    /// <summary>
    /// 288 runs a day equals one every 5 minutes (1440 / 5), matching the minimum interval.
    /// </summary>
    public const int MaxTimed = 20;
    public const int MinIntervalMinutes = 5;
    /// <summary>
    /// 10080 minutes is 7 days.
    /// </summary>
    public const int MaxIntervalMinutes = 10080;
    public const int DefaultIntervalMinutes = 30;
    /// <summary>
    /// Standard cron: 09:00, Monday to Friday.
    /// </summary>
    public const string DefaultCron = "0 9 * * 1-5";
    public const int MinRunsPerDay = 1;
    public const int MaxRunsPerDay = 288;
    /// <summary>
    /// 48 runs a day is one every 30 minutes, matching DefaultIntervalMinutes.
    /// </summary>
    public const int DefaultRunsPerDay = 48;
    public const int NameLength = 120;
    public const int TaskLength = 8000;
    public const int FieldValueLength = 4000;
}
