using System.Text.Json;

namespace Zenvivia.Core.Agents;

// Names and copy for the trigger dialog. A trigger is a channel-kind pair: one ordinary
// trigger per channel and a limited number of timed ones.
public static class TriggerCopy
{
    /// <summary>
    /// The one-ordinary-per-channel rule stated here is enforced by TriggerRules.CanCreate.
    /// </summary>
    public const string Hint = "Триггер — пара «канал + тип запуска». Обычный триггер на канал один: агент либо отвечает в этом канале, либо нет. Триггеров по времени может быть несколько.";
    public const string Add = "Добавить триггер";
    public const string LoadError = "Не удалось загрузить триггеры агента.";
    public const string Empty = "Триггеров пока нет. Добавьте первый, чтобы агент начал работать в канале.";
    public const string Run = "Запустить сейчас";
    public const string Configure = "Настроить";
    public const string DisconnectedHint = "Сначала подключите бота этого канала в настройках триггера.";
    public const string ToggleError = "Не удалось изменить состояние триггера";
    public const string RunError = "Не удалось запустить триггер";
    public const string RunActive = "Агент уже выполняет запуск";
    public const string ProactiveOffShort = "Запуски по времени выключены на сервере";
    public const string ProactiveOff = "Запуски по времени выключены на сервере: триггеры по расписанию и проактивные сохраняются, но не срабатывают.";
    public const string AgentOff = "Агент выключен: триггеры по времени не срабатывают, пока его не включат.";
    /// <summary>
    /// The 20 here must match the literal in TriggerRules.CanCreate.
    /// </summary>
    public static readonly string TimedLimit = "У агента может быть не больше 20 триггеров по времени.";
    public const string BudgetTitle = "Общий лимит запусков по времени";
    public const string BudgetHint = "Сколько запусков без запроса агент делает за сутки по всем триггерам. У каждого триггера есть и свой лимит.";
    public const string BudgetLabel = "Запусков в сутки по всем триггерам";
    public static readonly string BudgetInvalid = "Укажите целое число от 1 до 288.";

    /// <summary>
    /// Every kind other than Message and Cron falls to the proactive wording.
    /// </summary>
    public static string KindTitle(TriggerKind kind) => kind switch
    {
        TriggerKind.Message => "Обычный",
        TriggerKind.Cron => "По расписанию",
        _ => "Проактивный",
    };

    public static string KindHint(TriggerKind kind) => kind switch
    {
        TriggerKind.Message => "Агент отвечает, когда ему пишут в этом канале.",
        TriggerKind.Cron => "В заданное время агент выполняет задание и присылает результат в канал.",
        _ => "Агент регулярно проверяет обстановку и пишет в канал, только когда есть повод действовать.",
    };
}

public static class TriggerRules
{
    // A channel takes its ordinary trigger plus timed ones; the API channel only the ordinary one.
    public static IReadOnlyList<TriggerKind> Kinds(AgentChannel channel) =>
        channel == AgentChannel.Api ? [TriggerKind.Message] : AllKinds;

    // "Сайт · проактивный" — the core of a row title; the stored name is an override.
    public static string PairLabel(AgentChannel channel, TriggerKind kind) =>
        ChannelCopy.Title(channel) + " · " + TriggerCopy.KindTitle(kind).ToLowerInvariant();

    public static string Title(AgentTrigger trigger)
    {
        // A name made only of spaces also falls back to the pair label.
        var name = trigger.Name.Trim();
        return name.Length == 0 ? PairLabel(trigger.Channel, trigger.Kind) : name;
    }

    // Minutes the way a person says it.
    public static string IntervalText(int minutes)
    {
        if (minutes <= 0)
        {
            return "";
        }
        // Days are checked before hours, so 2880 reads "каждые 2 суток" rather than 48 hours. 120
        // reads "каждые 2 часа" and 90 reads "каждые 90 минут".
        if (minutes % 1440 == 0)
        {
            var days = minutes / 1440;
            // "суток" serves every count above one, so no plural choice is needed.
            return days == 1 ? "раз в сутки" : "каждые " + days + " суток";
        }
        if (minutes % 60 == 0)
        {
            var hours = minutes / 60;
            return hours == 1 ? "каждый час" : "каждые " + hours + " " + AgentText.PluralRu(hours, "час", "часа", "часов");
        }
        return "каждые " + minutes + " " + AgentText.PluralRu(minutes, "минуту", "минуты", "минут");
    }

    // What a timed trigger does, in the schedule's own words, followed by its time zone.
    // A cron expression with no calendar shape is shown as it is.
    public static string ScheduleText(AgentTrigger trigger)
    {
        if (!TriggerKinds.IsTimed(trigger.Kind))
        {
            return "";
        }
        string head;
        if (trigger.Kind == TriggerKind.Cron)
        {
            var expression = AgentText.TrimmedSpaces(trigger.Cron ?? "");
            var calendar = CalendarSelection.FromCron(expression);
            // A blank expression yields an empty head rather than empty quotes.
            head = calendar.Frequency != CalendarFrequency.Custom ? calendar.Summary : expression.Length == 0 ? "" : "cron «" + expression + "»";
        }
        else
        {
            // A missing interval counts as 0 and so yields an empty head.
            head = Joined.Capitalized(TriggerRules.IntervalText(trigger.IntervalMinutes ?? 0));
        }
        return Joined.Dots(head, trigger.Timezone);
    }

    // The row's state: a channel without a connected bot comes first, then the pause switch.
    public static AgentMark State(AgentTrigger trigger)
    {
        // Checked before Enabled, so a paused trigger without a bot still shows the warning.
        if (!trigger.Connected)
        {
            return new AgentMark("Бот не подключён", AgentTone.Warning);
        }
        return trigger.Enabled ? new AgentMark("Включён", AgentTone.Success) : new AgentMark("На паузе", AgentTone.Neutral);
    }

    public static bool HasMessageTrigger(IReadOnlyList<AgentTrigger> triggers, AgentChannel channel) =>
        triggers.Any(trigger => trigger.Channel == channel && trigger.Kind == TriggerKind.Message);

    public static int TimedCount(IReadOnlyList<AgentTrigger> triggers) => triggers.Count(trigger => TriggerKinds.IsTimed(trigger.Kind));

    // A second ordinary trigger on a channel is refused; timed ones are allowed up to the
    // agent-wide limit.
    public static bool CanCreate(IReadOnlyList<AgentTrigger> triggers, AgentChannel channel, TriggerKind kind) =>
        Kinds(channel).Contains(kind) && (TriggerKinds.IsTimed(kind) ? TimedCount(triggers) < TriggerLimits.MaxTimed : !HasMessageTrigger(triggers, channel));

    // The first pair that can still be created, so the dialog opens showing a combination
    // that can actually be added. `isAvailable` filters out channels that are not a place
    // to start, such as one with no bot connected.
    public static (AgentChannel Channel, TriggerKind Kind)? DefaultPair(IReadOnlyList<AgentTrigger> triggers, Func<AgentChannel, bool> isAvailable)
    {
        // Channels are tried in enum order and kinds in Kinds order, so the earliest allowed pair
        // wins. Null means nothing can be added.
        foreach (var channel in Enum.GetValues<AgentChannel>().Where(isAvailable))
        {
            foreach (var kind in Kinds(channel))
            {
                if (CanCreate(triggers, channel, kind))
                {
                    return (channel, kind);
                }
            }
        }
        return null;
    }

    // What a manual run ended with: the error for a failed run, the reason for a skipped
    // one, and the status with its summary otherwise.
    public static RunFeedback RunFeedback(AgentRun run) => run.Status switch
    {
        "failed" => new RunFeedback(
            "Запуск не удался: " + (run.Error ?? (run.Summary.Length == 0 ? "ошибка" : run.Summary)),
            AgentTone.Danger),
        "skipped" => new RunFeedback(
            "Запуск пропущен: " + (run.Summary.Length == 0 ? run.Error ?? "без причины" : run.Summary),
            AgentTone.Warning),
        _ => new RunFeedback(
            "Запуск завершён: " + RunRules.StatusText(run.Status).ToLowerInvariant() + (run.Summary.Length == 0 ? "" : " — " + run.Summary),
            AgentTone.Success),
    };

    /// <summary>
    /// Shared array; Kinds hands it out as a read-only list.
    /// </summary>
    private static readonly TriggerKind[] AllKinds = Enum.GetValues<TriggerKind>();
}
