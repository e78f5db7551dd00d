/*
 * Holds the Russian interface texts of the editor that lists who may use or edit an agent:
 * headings, hints, empty and error messages, and the notes for the organisation-wide switch and
 * for platform and archived agents. LevelTitle turns an access level code into its label, and
 * GrantErrors turns an upper-case error code into a message. Neither keeps any state, so they can
 * be called in any order.
 */
namespace Zenvivia.Core.Agents;

/// <summary>Copy and error mapping of the who-has-access editor.</summary>
public static class AccessCopy
{
    public const string Team = "Команда";
    public const string Title = "Кому выдан агент";
    /// <summary>
    /// Explains the two levels whose labels LevelTitle returns, so the quoted level names here must
    /// match those labels.
    /// </summary>
    public const string TitleHint =
        "«Пользоваться» — чаты с агентом без промпта и настроек. «Редактировать» — "
        + "настройки, публикация версий и управление доступом наравне с владельцем.";
    public const string LoadError = "Не удалось загрузить доступ к агенту";
    public const string Owner = "Владелец";
    public const string Empty = "Агент никому не выдан.";
    public const string Add = "Выдать доступ";
    public const string AddPlaceholder = "Сотрудник или команда";
    public const string AddEmpty = "Все сотрудники и команды организации уже в списке.";
    public const string NoCandidates =
        "В организации нет сотрудников и команд, которым можно выдать агента.";
    public const string CandidatesError = "Не удалось загрузить сотрудников и команды";
    public const string Added = "Не сохранено";
    /// <summary>
    /// Texts for the organisation-wide switch: a heading, the On and Off states, a note about a
    /// draft agent, and a message for users without the publishing right.
    /// </summary>
    public const string Organization = "Открыт всей организации";
    public const string OrganizationOn = "Каждый сотрудник организации может пользоваться агентом.";
    public const string OrganizationOff = "Агентом пользуются только те, кому он выдан.";
    public const string OrganizationDraft = "Сотрудники увидят агента после публикации версии.";
    public const string OrganizationDenied =
        "Открыть агента всей организации может тот, у кого есть право «Публикация агентов».";
    public const string Platform =
        "Системный агент открыт пользователям всех организаций: доступ к нему не выдают.";
    public const string Archived =
        "Агент в архиве: чтобы менять доступ, верните его из архива.";
    public const string SaveError = "Не удалось сохранить доступ к агенту.";

    /// <summary>
    /// Unknown codes come back unchanged, e.g. "owner" yields "owner", so a new level shows its raw
    /// code instead of failing.
    /// </summary>
    public static string LevelTitle(string level) => level switch
    {
        "use" => "Пользоваться",
        "editor" => "Редактировать",
        _ => level,
    };

    /// <summary>
    /// Keys match exactly under the default ordinal comparer, so "self" finds nothing. The indexer
    /// throws on an absent code, while TryGetValue lets the caller fall back to another message.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GrantErrors { get; } =
        new Dictionary<string, string>
        {
            ["OWNER"] = "У владельца агента доступ уже полный.",
            ["SELF"] = "Себе доступ не выдают.",
            ["OUTSIDE_ORGANIZATION"] =
                "Доступ выдают только сотрудникам и командам организации агента.",
            ["ROLE_SELF_COVER"] =
                "Вы распоряжаетесь агентом по роли администратора: себе и своей команде "
                + "доступ не выдают.",
            ["ACCESS_NOT_FOUND"] = "Такой выдачи уже нет. Обновите страницу.",
            ["DUPLICATE_SUBJECT"] = "Получатель указан дважды.",
            ["INVALID_LEVEL"] = "Такой уровень доступа выдать нельзя.",
            ["INVALID_SUBJECT"] = "Такому получателю доступ выдать нельзя.",
        };
}
