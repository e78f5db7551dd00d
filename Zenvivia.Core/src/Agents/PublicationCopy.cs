/*
 * Holds the Russian interface text for publishing, version history and archiving an agent, plus
 * helpers that pick text from an agent's state. StatusMark maps a status to a label and tone.
 * StatusText builds a sentence from the publication status and whether the agent has platform
 * scope. For a published agent, it adds the number of the version flagged as current.
 * VersionCaption joins a version's author name and creation time for the history list.
 */
namespace Zenvivia.Core.Agents;

public static class PublicationCopy
{
    public const string Title = "Публикация";

    public const string Hint =
        "Пользователи агента работают по опубликованной версии: ваши правки до публикации их не касаются. " +
        "У опубликованного агента списки инструментов, скиллов и плагинов точные: пустой список значит «ничего».";

    public const string Publish = "Опубликовать";
    public const string PublishNext = "Опубликовать новую версию";
    public const string PublishTitle = "Публикация версии";
    public const string PublishMessage = "С этой версии начнут работать все, кому агент доступен.";
    public const string PlatformPublishMessage = "С этой версии начнут работать пользователи всех организаций.";

    public const string Summary = "Что изменилось";
    public const string SummaryPlaceholder = "Например: добавил проверку доверенностей и новый воркфлоу.";
    public const string SummaryHint = "Описание видно в истории версий. Его можно не заполнять.";
    public const string PublishError = "Не удалось опубликовать версию.";
    public const string OpenTools = "Открыть вкладку «Инструменты»";

    public const string Versions = "История версий";
    public const string VersionsError = "Не удалось загрузить историю версий";
    public const string VersionsEmpty = "Версий пока нет: агент ещё не публиковали.";
    public const string NoSummary = "Без описания изменений";

    public const string Archive = "Архив";

    public const string ArchiveHint =
        "В архиве агент перестаёт работать у всех. Выдачи и настройки сохраняются: " +
        "после возврата агент снова доступен тем же людям.";

    public const string ToArchive = "В архив";
    public const string ArchiveTitle = "Отправить агента в архив?";

    public const string ArchiveMessage =
        "Агент перестанет отвечать в чатах, ботах и по API, его триггеры не сработают. Выдачи сохранятся.";

    public const string ArchiveForeign = "Архивный агент виден только владельцу: вернуть его из архива сможет только он.";
    public const string ArchiveError = "Не удалось отправить агента в архив.";
    public const string Restore = "Вернуть из архива";
    public const string RestoreError = "Не удалось вернуть агента из архива.";
    /// <summary>
    /// Unlike the other constants, this is a snake_case code rather than display text.
    /// </summary>
    public const string ToolsetsRequiredCode = "agent_toolsets_required";

    /// <summary>
    /// Any status other than Draft or Published gets the archive mark.
    /// </summary>
    public static AgentMark StatusMark(AgentStatus status) => status switch
    {
        AgentStatus.Draft => new("Черновик", AgentTone.Neutral),
        AgentStatus.Published => new("Опубликован", AgentTone.Success),
        _ => new("В архиве", AgentTone.Warning),
    };

    public static string StatusText(Agent agent, IReadOnlyList<AgentVersion> versions)
    {
        var platform = agent.Scope == AgentScope.Platform;
        // Draft and Archived return here, and every other status falls through to the published
        // text.
        switch (agent.PublicationStatus)
        {
            case AgentStatus.Draft:
                return platform
                    ? "Системный агент не опубликован: пользователи платформы его не видят."
                    : "Агент не опубликован: те, кому он выдан, его не видят.";
            case AgentStatus.Archived:
                return "Агент в архиве: он не отвечает в чатах, ботах и по API, его триггеры не срабатывают.";
        }
        var state = platform
            ? "Системный агент опубликован: он доступен пользователям всех организаций."
            : "Агент опубликован: по этой версии работают все, кому он доступен.";
        // The first version flagged Current is used; with none, only the state sentence is
        // returned. Example: current version 3 appends "Действует версия v3."
        var current = versions.FirstOrDefault(version => version.Current);
        return current is null ? state : $"{state} Действует версия v{current.Version}.";
    }

    /// <summary>
    /// The author name and the creation time are trimmed and formatted before they are joined.
    /// </summary>
    public static string VersionCaption(AgentVersion version) => Joined.Dots(
        AgentText.TrimmedSpaces(version.CreatedByName),
        AgentFormat.DateTime(version.CreatedAt));
}
