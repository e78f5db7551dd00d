/*
 * Builds the user-facing description of what a connected integration can read (`Data`) and change
 * (`Actions`). `For` picks the source by kind. Atlassian text is assembled from the products found
 * in tool server names. An active native Google connection gets text built from its per-service
 * access levels. Other kinds get fixed text from `ByKind`. For Direct and native Telegram, that
 * fixed text is narrowed by which read or write tools the connection actually exposes. Kinds with
 * no entry fall back to `Unknown`.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Customization;

/// <summary>
/// То, что действительно умеет интеграция, по смыслу. Текст собирается из того, к чему
/// пользователь разрешил доступ: при подключении Google в текст попадают только
/// те сервисы, к которым дан доступ.
/// </summary>
/// <remarks>
/// Текст пишется по смыслу и не перечисляет служебные имена инструментов.
/// </remarks>
public sealed record IntegrationCapabilities(string Data, string? Actions = null)
{
    public const string ReadOnlyActions = "Только чтение: интеграция ничего не меняет в сервисе.";

    /// <summary>Text for kinds without a known description.</summary>
    public static readonly IntegrationCapabilities Unknown = new(
        "Определяет MCP-сервер, к которому выполнено подключение.",
        "Зависят от инструментов сервера: инструменты из группы «Интерактивные» могут изменять данные.");

    /// <summary>
    /// Shared by `google_workspace` and by `google_native` when no active connection status is
    /// available, so it describes access in general terms instead of per service.
    /// </summary>
    private static readonly IntegrationCapabilities GoogleText = new(
        "Письма Gmail, файлы Google Диска, Документы, Таблицы, Презентации и события Календаря — те сервисы, к которым дан доступ при подключении.",
        "Создаёт и меняет данные только в сервисах, где при подключении разрешено изменение. Письма отправляет, только если отправка разрешена, иначе готовит черновики.");

    private static readonly IntegrationCapabilities Yandex360Text = new(
        "Яндекс Почта, файлы Диска, Документы и события Календаря — те сервисы, к которым дан доступ при подключении.",
        "Создаёт и меняет письма, файлы и события в сервисах, где при подключении разрешено изменение; создаёт встречи в Телемосте, если он подключён.");

    private static readonly IntegrationCapabilities BitrixText = new(
        "CRM (лиды, сделки, контакты, компании и их реквизиты), задачи, проекты, дела и история взаимодействий, сотрудники, отделы, отсутствия и файлы.",
        "Создаёт и обновляет задачи, записи CRM, дела и проекты, переводит задачи и сделки по стадиям, прикрепляет файлы.");

    /// <summary>
    /// Several kinds map to the same shared instance. A null `Actions` here marks a kind as
    /// read-only text, and such entries never enter the write-pattern branch in `For`.
    /// </summary>
    private static readonly Dictionary<string, IntegrationCapabilities> ByKind = new()
    {
        ["google_native"] = GoogleText,
        ["google_workspace"] = GoogleText,
        ["yandex_native"] = Yandex360Text,
        ["yandex_360"] = Yandex360Text,
        ["bitrix_native"] = BitrixText,
        ["bitrix_box"] = BitrixText,
        ["bitrix_cloud"] = new IntegrationCapabilities(
            "CRM, задачи и сотрудники облачного портала Bitrix24.",
            "Создаёт и меняет записи CRM и задачи в пределах прав вашей учётной записи в Bitrix24."),
        ["yandex_tracker"] = new IntegrationCapabilities(
            "Задачи, очереди, комментарии и проекты Яндекс Трекера.",
            "Создаёт и меняет задачи и комментарии. Удаление и массовые операции отключены."),
        ["yandex_search"] = new IntegrationCapabilities(
            "Результаты поиска Яндекса по интернету.",
            null),
        ["yandex_cloud"] = new IntegrationCapabilities(
            "Ресурсы каталога Yandex Cloud: виртуальные машины и диски, бакеты, кластеры баз данных, функции, сервисные аккаунты и права доступа, метрики и логи.",
            null),
        ["yandex_metrika"] = new IntegrationCapabilities(
            "Счётчики Яндекс Метрики, отчёты и сравнение периодов, цели, сегменты, фильтры и сырые данные Logs API.",
            "Готовит выгрузки сырых данных Logs API и удаляет их после скачивания. Настройки счётчиков не меняет."),
        ["yandex_direct"] = new IntegrationCapabilities(
            "Кампании Яндекс Директа, группы, объявления, ключевые фразы и ставки, минус-фразы, аудитории, статистика, баланс и клиенты агентства.",
            "Меняет ставки, бюджет и стратегию кампаний, запускает и останавливает кампании, добавляет ключевые фразы и минус-фразы."),
        ["yandex_webmaster"] = new IntegrationCapabilities(
            "Сайты в Яндекс Вебмастере: индексирование, поисковые запросы, диагностика, ссылки, ИКС и файлы Sitemap. Wordstat: частотность запросов, динамика и регионы.",
            null),
        ["telegram_bot"] = new IntegrationCapabilities(
            "Сообщения, которые получает бот, сведения о чатах и их участниках, файлы из сообщений.",
            "Отправляет, редактирует, пересылает, закрепляет и удаляет сообщения, отправляет файлы, настраивает вебхук и команды бота."),
        ["telegram_native"] = new IntegrationCapabilities(
            "Ваш аккаунт Telegram: папки, список чатов, переписка и поиск по сообщениям.",
            "От вашего имени отправляет сообщения и файлы, отвечает, пересылает, правит и удаляет ваши сообщения. Каждое действие — только после вашего подтверждения в чате."),
        ["fns"] = new IntegrationCapabilities(
            "Сведения о компаниях и ИП по ИНН, ОГРН и названию: выписка ЕГРЮЛ и ЕГРИП, проверка на ликвидацию, банкротство и дисквалификацию, бухгалтерская отчётность.",
            null),
        ["consultant_plus"] = new IntegrationCapabilities(
            "Документы КонсультантПлюс: поиск, карточка и полный текст документа.",
            null),
    };

    /// <summary>Точный перечень сервисов Atlassian в подключении Zenvivia.</summary>
    private static readonly (string Pattern, string Service, string Actions)[] AtlassianProducts =
    [
        ("jira", "задачи и проекты Jira: комментарии, вложения, журнал работ, доски, спринты, версии и компоненты",
            "создаёт, меняет и удаляет задачи, переводит их по статусам, добавляет и правит комментарии, записывает затраченное время, связывает задачи, ведёт спринты, версии и наблюдателей"),
        ("confluence", "страницы и пространства Confluence: комментарии, метки, вложения и история версий",
            "создаёт, меняет, перемещает и удаляет страницы, добавляет комментарии и метки, удаляет вложения"),
    ];

    /// <summary>Шаблоны имён инструментов: сначала чтения, затем записи.</summary>
    private static readonly Dictionary<string, (string, string)> WritePatterns = new()
    {
        ["yandex_direct"] = ("direct[-_]get[-_]", "direct[-_](set|update|add)[-_]"),
        ["telegram_native"] = ("telegram[-_](list|search|get)[-_]", "telegram[-_](send|forward|edit|delete)[-_]"),
    };

    /// <summary>
    /// Array order is the order services appear in the generated text. `Key` is looked up in the
    /// connection's per-service access map.
    /// </summary>
    private static readonly (string Key, string Title, string Actions)[] GoogleServices =
    [
        ("gmail", "письма Gmail", "готовит черновики писем, меняет метки и убирает письма в корзину"),
        ("drive", "файлы Google Диска", "загружает, меняет и удаляет файлы на Диске"),
        ("docs", "Документы", "создаёт и меняет документы"),
        ("sheets", "Таблицы", "создаёт и меняет таблицы"),
        ("slides", "Презентации", "создаёт и меняет презентации"),
        ("calendar", "события Календаря", "создаёт, меняет и удаляет события"),
    ];

    /// <summary>Описание с учётом инструментов и доступа конкретного подключения.</summary>
    public static IntegrationCapabilities For(string kind, string displayName, IReadOnlyList<IntegrationTool> tools, GoogleConnectionStatus? google)
    {
        // Atlassian is checked first and does not need a `ByKind` entry; its text is always
        // composed from products.
        if (kind == "atlassian")
        {
            return Atlassian(tools, displayName);
        }
        // An inactive or missing Google status falls through to the generic `GoogleText` from
        // `ByKind`.
        if (kind == "google_native" && google is { IsActive: true })
        {
            return Google(google);
        }
        if (!ByKind.TryGetValue(kind, out var capabilities))
        {
            return Unknown;
        }
        // Директ и Telegram делят инструменты на чтение и запись: запись доступна, только если её разрешили.
        // Без такого уточнения подключение только на чтение выглядело бы способным и на изменения.
        if (WritePatterns.TryGetValue(kind, out var markers)
            && capabilities.Actions is { } actions)
        {
            // `Item2` is the write pattern. One matching tool is enough to show the full `Actions`
            // text unchanged.
            if (Has(tools, markers.Item2))
            {
                return capabilities;
            }
            // Only read tools are present, so the connection cannot change anything and `Actions`
            // is dropped.
            if (Has(tools, markers.Item1))
            {
                return capabilities with { Actions = null };
            }
            // No tool matched either pattern, for example when the list is empty. The text becomes
            // conditional. Its first character is lowercased to follow the prefix, e.g. "Меняет
            // ставки…" becomes "меняет ставки…".
            var subject = actions[..1].ToLowerInvariant() + actions[1..];
            return capabilities with { Actions = $"Если при подключении разрешена запись: {subject}" };
        }
        return capabilities;
    }

    /// <summary>
    /// A null tool list counts as empty. A tool matches if either its server name or its name
    /// matches the pattern, with `RegexOptions.IgnoreCase` passed.
    /// </summary>
    private static bool Has(IReadOnlyList<IntegrationTool> tools, string pattern) =>
        (tools ?? Array.Empty<IntegrationTool>()).Any(tool =>
            Format.Matches(tool.ServerName, pattern, RegexOptions.IgnoreCase)
            || Format.Matches(tool.Name, pattern, RegexOptions.IgnoreCase));

    private static IntegrationCapabilities Atlassian(IReadOnlyList<IntegrationTool> tools, string displayName)
    {
        // Products are first detected from the tools' server names, so only products the
        // connection really serves are described.
        var access = ProductsNamed((tools ?? Array.Empty<IntegrationTool>()).Select(tool => tool.ServerName));
        if (access.Count == 0)
        {
            // Falls back to the connection's display name when no server name mentions a product.
            access = ProductsNamed(new[] { displayName });
        }
        if (access.Count == 0)
        {
            // Инструменты ещё не загружались: в интеграции Zenvivia это оба сервиса.
            access = AtlassianProducts.ToList();
        }
        // Product fragments are joined with "; " in `AtlassianProducts` order, capitalised and
        // closed with a period. For Jira alone, this yields "Задачи и проекты Jira: …."
        var services = Format.Capitalized(string.Join("; ", access.Select(product => product.Service))) + ".";
        var actions = Format.Capitalized(string.Join("; ", access.Select(product => product.Actions))) + ".";
        return new IntegrationCapabilities(services, actions);
    }

    /// <summary>
    /// Each name is lowercased and searched for the already-lowercase pattern as a substring. A
    /// product appears at most once, however many names mention it, and keeps its array order; for
    /// example, "mcp-jira" selects only Jira.
    /// </summary>
    internal static List<(string Pattern, string Service, string Actions)> ProductsNamed(IEnumerable<string> names) =>
        AtlassianProducts
            .Where(product => names.Any(name => name.ToLowerInvariant().Contains(product.Pattern, StringComparison.Ordinal)))
            .ToList();

    private static IntegrationCapabilities Google(GoogleConnectionStatus status)
    {
        // A service counts as available when its access value is present and not "off", so both
        // read and write levels are included.
        var services = GoogleServices
            .Where(service => status.Services.Get(service.Key) is not null and not "off")
            .ToList();
        // All services are off or absent, so the text states there is no access and no actions.
        if (services.Count == 0)
        {
            return new IntegrationCapabilities(
                "Доступ к сервисам Google не выдан.",
                "Нет: без доступа к сервисам интеграция ничего не читает и не меняет.");
        }
        // Only "write" services contribute actions. Gmail with sending enabled gets the text that
        // includes sending instead of drafts only.
        var changeable = services
            .Where(service => status.Services.Get(service.Key) == "write")
            .Select(service => service.Key == "gmail" && status.IsSendEnabled
                ? "готовит черновики и отправляет письма, меняет метки и убирает письма в корзину"
                : service.Actions)
            .ToList();
        var readable = services.Select(service => service.Title).ToList();
        var available = Format.Capitalized(Format.List(readable)) + ".";
        // With no write-level service, `Actions` stays null. For example, Gmail write plus Drive
        // read with sending disabled gives Data from both titles and Actions "Готовит черновики
        // писем, меняет метки и убирает письма в корзину."
        var unavailable = changeable.Count == 0
            ? null
            : Format.Capitalized(string.Join("; ", changeable)) + ".";
        return new IntegrationCapabilities(available, unavailable);
    }
}
