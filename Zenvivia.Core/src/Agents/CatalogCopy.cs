/*
 * Holds the fixed Russian strings of the agent catalog screen, plus two switches that title the
 * catalog filters and the scope groups. Both switches end in a catch-all: unknown filters take the
 * attention title and unknown scopes the system title.
 */
namespace Zenvivia.Core.Agents;

/// <summary>User-facing agent catalog copy.</summary>
public static class CatalogCopy
{
    public const string Title = "Агенты";
    public const string Subtitle = "Создавайте агентов и настраивайте их работу";
    public const string Search = "Поиск агентов";
    public const string Create = "Создать";
    public const string LoadError = "Не удалось загрузить агентов";
    public const string NotFound = "Агенты не найдены";
    public const string NotFoundHint = "Попробуйте другое название или сбросьте фильтр.";
    public const string ResetFilters = "Сбросить фильтры";
    public const string Empty = "Создайте первого агента";
    public const string EmptyHint = "Задайте роль и модель, затем подключите бота в Telegram или MAX.";
    /// <summary>
    /// An alternative empty-state hint about system agents, which reach users of every organization
    /// once a version is published.
    /// </summary>
    public const string EmptyHintPlatform =
        "Системный агент доступен пользователям всех организаций: задайте роль и средства, затем опубликуйте версию.";
    public const string CreateFirst = "Создать агента";
    public const string NoDescription = "Без описания";
    public const string GroupError = "Не удалось загрузить эту группу агентов";
    public const string Author = "Автор";
    public const string Copy = "Создать копию";
    public const string CopyError = "Не удалось создать копию агента";
    /// <summary>
    /// Matches CatalogRules.Matches, where every filter beyond All and Scheduled means attention.
    /// </summary>
    public static string FilterTitle(CatalogFilter filter) =>
        filter switch { CatalogFilter.All => "Все агенты", CatalogFilter.Scheduled => "Расписание", _ => "Внимание" };

    /// <summary>
    /// Every scope other than Mine and Shared is titled as the system group.
    /// </summary>
    public static string GroupTitle(AgentCatalogScope scope) =>
        scope switch
        {
            AgentCatalogScope.Mine => "Мои",
            AgentCatalogScope.Shared => "Доступные мне",
            _ => "Системные",
        };
}
