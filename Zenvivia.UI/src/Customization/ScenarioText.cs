/*
 * Gathers the workspace's status and warning texts as constants so the panel and the sheets show
 * the same wording for each status. Most members are fixed sentences; ToolWarning builds its text
 * from the tool names it is given. EntryId and ResultId hold identifier-style values rather than
 * sentences. NodeLimit is a static readonly field rather than a constant.
 */
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Тексты рабочего пространства, по одному месту на статус, чтобы ошибка,
/// успех и предупреждение не расходились между панелью и шторками. Тон
/// берётся отдельно (<see cref="Kit.KitTone"/>), строка остаётся голой:
/// проверки и чтение ведутся по этому же тексту.
/// </summary>
internal static class ScenarioText
{
    public const string LoadError = "Не удалось загрузить схему сценария";
    public const string Conflict =
        "Другой пользователь сохранил изменения. Перезапишите текущую схему своими "
        + "правками или загрузите её с сервера.";
    public const string RefreshFailed = "Не удалось обновить схему. Ваши правки сохранены в редакторе.";
    public const string Undone = "Изменение отменено.";
    public const string Redone = "Изменение повторено.";
    public const string Connected = "Шаги соединены. Настройте источник данных в настройках шага.";
    public const string Rerouted = "Связь перенесена. Проверьте источники данных шагов.";
    public const string Detached = "Связь отсоединена.";

    public const string UnpublishFailed = "Операция не выполнена. Повторите попытку.";
    public const string RestoreFailed = "Не удалось вернуть это состояние. Повторите попытку.";

    public const string ReadOnly = "Эта версия доступна только для просмотра.";
    public const string SaveBeforePublish = "Сохраните изменения перед публикацией.";
    public const string CheckUnavailable =
        "Проверка воркфлоу сейчас недоступна, публикация выключена.";
    public const string PublishDenied =
        "Опубликовать воркфлоу может его владелец или пользователь с правом публикации.";
    public const string PublishNotFound = "Воркфлоу не найден или больше недоступен.";
    public const string PublishFailed = "Не удалось опубликовать воркфлоу. Повторите попытку.";
    public const string SaveError = "Не удалось сохранить изменения";
    public const string Saved = "Изменения сохранены";
    public const string Saving = "Сохраняем…";
    public const string Dirty = "Есть несохранённые изменения";

    public const string PluginNotAllowed = "Плагин нельзя использовать в этом шаге";

    public const string LegacyNotice =
        "Для запуска выберите сценарий в чате. Изменение структуры в этом формате "
        + "пока недоступно.";

    /// <summary>
    /// Unlike the other members, EntryId and ResultId hold underscore-wrapped identifier-style
    /// values, not sentences for the user.
    /// </summary>
    public const string EntryId = "__workflow_scenario_entry__";

    public const string ResultId = "__workflow_scenario_result__";

    /// <summary>
    /// The names are joined with ", ": ["a", "b"] gives "…инструментов: a, b. Есть риск…"; an empty
    /// sequence leaves nothing between the colon and the period.
    /// </summary>
    public static string ToolWarning(System.Collections.Generic.IEnumerable<string> names) =>
        "Для этого узла не хватает инструментов: " + string.Join(", ", names)
        + ". Есть риск получить некорректный результат";

    /// <summary>
    /// Being static readonly rather than const, the value is read at run time instead of being
    /// copied into calling code when it is compiled.
    /// </summary>
    public static readonly string NodeLimit =
        "В схеме уже 150 шагов — больше добавить нельзя.";
}
