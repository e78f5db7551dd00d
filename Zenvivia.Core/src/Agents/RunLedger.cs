using System.Text.Json;

namespace Zenvivia.Core.Agents;

// What one run ended with — the dot and the row colour share a tone.
public sealed record RunFeedback(string Text, AgentTone Tone);

// The run ledger's own words: statuses, trigger labels, tones and the outcome line's pieces.
public static class RunRules
{
    public const string Empty = "Запусков пока нет. Они появятся, когда сработает триггер по времени, агенту напишут в мессенджере или по API либо он запустит воркфлоу в чате.";
    public const string EmptyCell = "—";

    /// <summary>
    /// An unknown status is shown raw rather than hidden.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "running" => "Выполняется",
        "done" => "Готово",
        "partial" => "Частично",
        "no_action" => "Без действий",
        "awaiting_user" => "Ждёт ответа",
        "failed" => "Ошибка",
        "skipped" => "Пропущен",
        _ => status,
    };

    /// <summary>
    /// "no_action" and "skipped" deliberately share the neutral tone with unknown statuses.
    /// </summary>
    public static AgentTone StatusTone(string status) => status switch
    {
        "running" => AgentTone.Accent,
        "done" => AgentTone.Success,
        "partial" or "awaiting_user" => AgentTone.Warning,
        "failed" => AgentTone.Danger,
        _ => AgentTone.Neutral,
    };

    private static string StatusSummary(string status) => status switch
    {
        "done" => "Запуск завершён.",
        "partial" => "Ответ получен, но план выполнен не целиком.",
        "failed" => "Не удалось завершить запуск.",
        "running" => "Результат появится после завершения.",
        "awaiting_user" => "Агенту нужен ваш ответ.",
        "no_action" => "Действия не потребовались.",
        "skipped" => "Запуск пропущен.",
        _ => "",
    };

    // The trigger cell: what started the run, in words.
    public static string KindLabel(AgentRun run) => run.Trigger switch
    {
        "message" => "Обычный",
        "cron" => "По расписанию",
        "heartbeat" => "Проактивный",
        "manual" => "Запуск вручную",
        "api" => "Запрос по API",
        _ => run.Trigger,
    };

    // "Route" is what the API calls a mode; the word for the value is the product's
    public static string RouteLabel(AgentRun run) => run.Route switch
    {
        "chat" => "Чат",
        "plan" => "План",
        "workflow" => "Воркфлоу",
        null => EmptyCell,
        _ => run.Route,
    };

    // The workflow's name and version
    public static string WorkflowLabel(AgentRun run)
    {
        var workflow = run.Workflow;
        if (workflow is null)
        {
            return EmptyCell;
        }
        var name = workflow.Name.Length == 0 ? workflow.Id : workflow.Name;
        // For example, "Отчёт · v3"; an unnamed workflow shows its id instead.
        return workflow.Version is { } version ? $"{name} · v{version}" : name;
    }

    // The outcome line: the error when the run failed, the written summary otherwise,
    // and the status's own sentence when there is neither.
    public static string Summary(AgentRun run)
    {
        // A failed run prefers its error and falls back to the summary; other runs prefer the
        // summary and fall back to the error. An empty string from either still reaches the status
        // sentence.
        var text = run.Status == "failed" ? run.Error ?? run.Summary : run.Summary.Length == 0 ? run.Error ?? "" : run.Summary;
        return text.Length == 0 ? StatusSummary(run.Status) : text;
    }

    // A run links to its chat only once it has finished or waits for the user.
    public static bool HasThread(AgentRun run) => run.ChatId is not null && run.Status is "done" or "awaiting_user";

    /// <summary>
    /// An empty viewer id treats every run as the viewer's own.
    /// </summary>
    public static bool IsOwn(AgentRun run, string viewerId) => string.IsNullOrEmpty(viewerId) || run.UserId == viewerId;

    // Credits spent, or "не посчитан" when the run carries no count.
    public static string Credits(double? credits) => credits is { } value ? AgentFormat.Number(value, 2) + " кр." : "не посчитан";
}
