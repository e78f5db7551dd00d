/*
 * Holds the Russian texts of the agent's bound-workflow tab and maps workflow modes and
 * unusable-binding reasons to labels. ModeTitle and ModeHint name Auto and Off explicitly and send
 * every other mode value to the workflow-only text. State turns a reason code into a mark with a
 * tone plus an optional note. A null or unrecognised code gives the published mark with no note,
 * and "not_published" is the code WorkflowDraft.From sets for unpublished options. WorkflowState
 * pairs that mark with the note.
 */
namespace Zenvivia.Core.Agents;

/// <summary>Display and form values for the agent's bound-workflow tab.</summary>
public static class WorkflowCopy
{
    public const string Launch = "Запуск воркфлоу";
    public const string Bound = "Привязанные воркфлоу";
    /// <summary>
    /// States that list order is the order the agent sees. WorkflowDraftRules.Items sends drafts by
    /// list position, and Move changes that order one step at a time.
    /// </summary>
    public const string BoundHint =
        "Агент выбирает воркфлоу по имени, подсказке «Когда использовать» и полям "
        + "запуска. Порядок списка — порядок, в котором агент их видит.";
    public const string Add = "Добавить воркфлоу";
    public const string AddPlaceholder = "Выберите воркфлоу";
    public const string AddEmpty = "Все доступные вам воркфлоу уже привязаны.";
    public static readonly string Limit = "К агенту можно привязать не больше 20 воркфлоу.";
    public const string NoOptions =
        "У вас пока нет воркфлоу. Создайте его в «Кастомизации».";
    public const string OptionsError = "Не удалось загрузить список воркфлоу.";
    public const string LoadError = "Не удалось загрузить воркфлоу агента.";
    public const string SaveError = "Не удалось сохранить воркфлоу агента.";
    public const string Empty =
        "Воркфлоу пока не привязаны. Без них агент отвечает в свободном режиме.";
    public const string OffNote =
        "Режим «Выключено»: привязки сохраняются, но воркфлоу агент не запускает.";
    public const string When = "Когда использовать";
    public const string WhenPlaceholder =
        "Например: при проверке договора поставки на риски";
    public const string WhenHint =
        "Подсказка агенту, когда запускать воркфлоу. Пусто — берётся описание "
        + "воркфлоу.";
    public const string Version = "Закреплённая версия";
    public const string VersionHint =
        "Без закрепления агент запускает последнюю опубликованную версию.";
    /// <summary>
    /// WorkflowDraftRules.VersionOptions writes this same label as a literal for its null-id entry,
    /// so a change here needs the same change there.
    /// </summary>
    public const string LatestVersion = "Последняя опубликованная";
    public const string DisabledNote =
        "Привязка выключена: агент этот воркфлоу не использует.";

    /// <summary>
    /// Every value other than Auto and Off, including any added later, gets the workflow-only
    /// title.
    /// </summary>
    public static string ModeTitle(AgentWorkflowMode mode) => mode switch
    {
        AgentWorkflowMode.Auto => "Авто",
        AgentWorkflowMode.Off => "Выключено",
        _ => "Только воркфлоу",
    };

    /// <summary>
    /// Shares ModeTitle's fallback, so the title and the hint stay paired for the workflow-only
    /// mode.
    /// </summary>
    public static string ModeHint(AgentWorkflowMode mode) => mode switch
    {
        AgentWorkflowMode.Auto =>
            "Агент сам решает: ответить в свободном режиме или запустить подходящий воркфлоу.",
        AgentWorkflowMode.Off =>
            "Воркфлоу не запускаются: агент всегда отвечает в свободном режиме.",
        _ =>
            "Агент только запускает воркфлоу. На запрос, под который ни один не подошёл, "
            + "он отвечает, что это вне его задач.",
    };

    /// <summary>Marking for a bound workflow that can no longer be used.</summary>
    public static WorkflowState State(string? reason) => reason switch
    {
        "not_published" => new WorkflowState(
            new AgentMark("Не опубликован", AgentTone.Warning),
            "Агент начнёт использовать воркфлоу после публикации."),
        "archived" => new WorkflowState(
            new AgentMark("В архиве", AgentTone.Neutral),
            "Воркфлоу в архиве: агент его не запускает."),
        "no_access" => new WorkflowState(
            new AgentMark("Нет доступа", AgentTone.Danger),
            "Воркфлоу больше не доступен: агент его не запускает."),
        "not_found" => new WorkflowState(
            new AgentMark("Не найден", AgentTone.Danger),
            "Воркфлоу удалён: привязку можно убрать."),
        _ => new WorkflowState(new AgentMark("Опубликован", AgentTone.Success), null),
    };
}

/// <summary>One row's marking, as the picker and its note show it.</summary>
public sealed record WorkflowState(AgentMark Mark, string? Note);
