/*
 * Turns merged integration catalog entries into the rows of a product table, and answers naming
 * questions for a chosen row. Products drops kinds whose native replacement the catalog serves
 * over HTTP. It then sends stdio entries to StdioProducts and all others to HttpProduct, and sorts
 * the result by the fixed Order list. StdioProducts may yield zero, one or several rows per entry,
 * while HttpProduct yields at most one. The instance members compare a row's Kind with installed
 * integrations to hide rows, suggest a default name and detect a duplicate name.
 */
namespace Zenvivia.Core.Customization;

/// <summary>
/// What a product is typed from in the product table. <see cref="Id"/> is one row, so the two Atlassian
/// tools are two rows because each of them is a separate choice of which tools to connect.
/// </summary>
public sealed record IntegrationProduct(
    string Id,
    string Title,
    string Description,
    string Kind,
    string Transport,
    ProductInput Input)
{
    /// <summary>
    /// Rows built without EnabledTools keep the Values.Empty list. An assigned list is stored as
    /// whatever Values.List returns for it.
    /// </summary>
    private readonly IReadOnlyList<string> enabledTools = Values.Empty<string>();

    public IReadOnlyList<string> EnabledTools
    {
        get => enabledTools;
        init => enabledTools = Values.List(value);
    }

    public string? HelpUrl { get; init; }

    public ValueMap<string> SecretFieldLinks { get; init; } = ValueMap<string>.Empty;

    public ValueMap<IReadOnlyList<string>> SecretFieldOptions { get; init; } = ValueMap<IReadOnlyList<string>>.Empty;

    public string? WriteEnvKey { get; init; }

    /// <summary>Turns the merged catalog into rows. Kinds superseded by a native connector that the catalog serves over HTTP are hidden here.</summary>
    public static IReadOnlyList<IntegrationProduct> Products(IReadOnlyList<IntegrationCatalogItem> catalog)
    {
        // An entry whose kind SupersededBy maps to a native kind is dropped only when that native
        // kind appears here. If A maps to B and B is listed with transport http, A yields no row.
        // If B is absent or only stdio, A stays.
        HashSet<string> httpKinds = catalog
            .Where(item => item.Transport == "http").Select(item => item.Kind).ToHashSet();
        int Rank(IntegrationProduct product)
        {
            // Ids missing from Order rank as int.MaxValue, so they sort after every listed id.
            // Because OrderBy is stable, they keep their catalog order among themselves.
            int i = Array.IndexOf(Order, product.Id);
            return i < 0 ? int.MaxValue : i;
        }

        List<IntegrationProduct> rows = [];
        rows.AddRange(catalog
            .Where(item => !IntegrationKind.SupersededBy.TryGetValue(item.Kind, out string? native) || !httpKinds.Contains(native))
            .SelectMany(item => item.Transport == "stdio" ? StdioProducts(item) : HttpProduct(item))
            .OrderBy(Rank));
        return rows;
    }

    /// <summary>
    /// Display order by product id. Rows split per tool category carry "kind:category" ids, which
    /// is why the Atlassian entries appear with a colon.
    /// </summary>
    private static readonly string[] Order =
    [
        "atlassian:confluence", "atlassian:jira",
        "google_native", "google_workspace",
        "yandex_native", "yandex_360", "yandex_tracker", "yandex_search", "yandex_cloud",
        "yandex_metrika", "yandex_direct", "yandex_webmaster",
        "telegram_bot", "telegram_native", "fns", "consultant_plus", "bitrix_cloud", "bitrix_native", "bitrix_box", "custom_http"
    ];

    /// <summary>
    /// Keyed by tool category. A category not listed here still gets a row, titled with the raw
    /// category name and a generic description.
    /// </summary>
    private static readonly Dictionary<string, (string Title, string Description)> AtlassianProducts = new()
    {
        ["jira"] = ("Jira", "Задачи и проекты Jira"),
        ["confluence"] = ("Confluence", "Страницы и пространства Confluence")
    };

    /// <summary>
    /// Shared tuples give the hosted entry and its native counterpart identical text in
    /// HttpProducts.
    /// </summary>
    private static readonly (string, string) GoogleWorkspaceText = ("Google Workspace", "Drive, Docs, Sheets, Slides, Gmail и Календарь");

    private static readonly (string, string) Yandex360Text = ("Яндекс 360", "Почта, Диск, Документы, Календарь и Телемост");

    private static readonly (string, string) BitrixBoxText = ("Bitrix24 - коробка", "Универсальный коннектор для коробочного Bitrix24");

    /// <summary>Remote connectors, sharing one form between the hosted product, its native name and the generic entry.</summary>
    private static readonly Dictionary<string, (string Title, string Description)> HttpProducts = new()
    {
        ["custom_http"] = ("Своя MCP-интеграция", "Любой MCP-сервер по адресу и токену"),
        ["bitrix_box"] = ("Bitrix24 - коробка", "Коробочная версия Bitrix24 (кастомная интеграция)"),
        ["bitrix_native"] = BitrixBoxText,
        ["bitrix_cloud"] = ("Bitrix24 - облако", "Облачная версия Bitrix24"),
        ["google_workspace"] = GoogleWorkspaceText,
        ["google_native"] = GoogleWorkspaceText,
        ["telegram_native"] = ("Telegram (аккаунт)", "Ваш аккаунт Telegram: папки, чаты, поиск и чтение переписки. Отправка, пересылка, правка и удаление ваших сообщений — после вашего подтверждения"),
        ["yandex_360"] = Yandex360Text,
        ["yandex_native"] = Yandex360Text,
        ["yandex_tracker"] = ("Яндекс Трекер", "Задачи, очереди, комментарии и проекты")
    };

    /// <summary>Yandex connectors reached by OAuth rather than a communicator token: title, description, write-enable variable.</summary>
    private static readonly Dictionary<string, (string Title, string Description, string? WriteEnvKey)> YandexOAuthProducts = new()
    {
        ["yandex_metrika"] = ("Яндекс Метрика", "Счётчики, отчёты, цели и сырые данные Logs API", null),
        ["yandex_direct"] = ("Яндекс Директ", "Кампании, объявления, ставки и статистика", "YANDEX_DIRECT_ALLOW_WRITE"),
        ["yandex_webmaster"] = ("Яндекс Вебмастер и Wordstat", "Сайты, индексирование, поисковые запросы и Wordstat", null)
    };

    private static IEnumerable<IntegrationProduct> StdioProducts(IntegrationCatalogItem item)
    {
        switch (item.Kind)
        {
            // A guarded case is tested before the unguarded case of the same kind below it.
            // Without the folder variable in EnvKeys the entry yields no row; otherwise control
            // reaches the later case.
            case "yandex_search" when !item.EnvKeys.Contains("YANDEX_FOLDER_ID"):
                return [];
            case "yandex_cloud" when !item.EnvKeys.Contains("YC_FOLDER_ID"):
                return [];
            case "telegram_bot":
                return [Make("Telegram", "Бот Telegram: отправка и чтение сообщений, информация о чатах, медиа, вебхук и команды бота", new ProductInput.Secret(SecretForm.TelegramBot))];
            case "fns":
                return [Make("ФНС: проверка контрагентов", "Поиск компаний и ИП по ИНН, ОГРН и названию, выписка ЕГРЮЛ/ЕГРИП, проверка на ликвидацию, банкротство и дисквалификацию, бухгалтерская отчётность", new ProductInput.Secret(SecretForm.Fns))];
            case "consultant_plus":
                return [Make("КонсультантПлюс", "Поиск документов в КонсультантПлюс, карточка и полный текст документа. Только чтение", new ProductInput.Secret(SecretForm.ConsultantPlus))];
            case "yandex_search":
                return [Make("Яндекс Поиск", "Веб-поиск и поиск картинок в Яндексе", new ProductInput.Folder("YANDEX_FOLDER_ID"))];
            case "yandex_cloud":
                return [Make("Yandex Cloud", "Чтение ресурсов каталога: ВМ, бакеты, базы данных, функции, IAM, метрики и логи", new ProductInput.CloudFolder("YC_FOLDER_ID", "YC_CLOUD_ID"))];
            default:
                break;
        }
        if (YandexOAuthProducts.TryGetValue(item.Kind, out var oauth))
        {
            // The write variable is kept only when the catalog item declares it. A yandex_direct
            // item lacking YANDEX_DIRECT_ALLOW_WRITE gets null, and yandex_metrika always gets
            // null.
            string? writeKey = oauth.WriteEnvKey is not null && item.EnvKeys.Contains(oauth.WriteEnvKey) ? oauth.WriteEnvKey : null;
            return [Make(oauth.Title, oauth.Description, new ProductInput.Secret(SecretForm.YandexOAuthStdio), writeKey)];
        }
        // Native MCP servers: one product per choice of tools, as the two Atlassian rows are.
        return item.ToolCategories
            .Select(category => (Category: category, Key: category.ToUpperInvariant() + "_URL"))
            .Where(pair => item.EnvKeys.Contains(pair.Key))
            .Select(pair =>
            {
                // A category becomes a row only when EnvKeys contains its upper-cased name plus
                // "_URL". For example, category "jira" needs "JIRA_URL" and, under kind
                // "atlassian", gets id "atlassian:jira", which Order ranks first. This query is
                // lazy and is enumerated when Products calls AddRange.
                bool known = AtlassianProducts.TryGetValue(pair.Category, out var text);
                return new IntegrationProduct(
                    item.Kind + ":" + pair.Category,
                    known ? text.Title : pair.Category,
                    known ? text.Description : "Инструменты MCP-сервера",
                    item.Kind,
                    "stdio",
                    new ProductInput.Instance(pair.Key))
                { EnabledTools = [pair.Category] };
            });

        // This local function captures item and uses the item's kind as both Id and Kind, so each
        // entry handled by it yields a single row ranked by its kind.
        IntegrationProduct Make(string title, string description, ProductInput input, string? writeEnvKey = null) => new(
            item.Kind, title, description, item.Kind, "stdio", input)
            { HelpUrl = item.HelpUrl, WriteEnvKey = writeEnvKey };
    }

    private static IEnumerable<IntegrationProduct> HttpProduct(IntegrationCatalogItem item)
    {
        // HTTP kinds without an entry in HttpProducts produce no row at all.
        if (!HttpProducts.TryGetValue(item.Kind, out var text))
        {
            return [];
        }

        // A kind with a registered form keeps fields marked OnlyIfCatalogLists only when the
        // item's SecretFields lists their key. A null SecretFields compares as not true and drops
        // them all. The with expression builds a new form, leaving the shared entry in
        // SecretForm.Forms unchanged. Kinds without a form fall back to a token input that carries
        // RequiresUrl.
        ProductInput input = SecretForm.Forms.TryGetValue(item.Kind, out SecretForm form)
            ? new ProductInput.Secret(form with
            {
                Fields = form.Fields.Where(field => !field.OnlyIfCatalogLists || item.SecretFields?.Contains(field.Key) == true).ToArray()
            })
            : new ProductInput.Token(item.RequiresUrl);
        return
        [
            new(item.Kind, text.Title, text.Description, item.Kind, "http", input)
            {
                // Help link, field links and field options pass straight through from the catalog,
                // so the form can show them per field.
                HelpUrl = item.HelpUrl,
                SecretFieldLinks = item.SecretFieldLinks,
                SecretFieldOptions = item.SecretFieldOptions
            }
        ];
    }

    /// <summary>True for kinds that allow one connection, once that connection exists, so the plus panel stops offering them.</summary>
    public bool IsHidden(IReadOnlyList<Integration> installed) =>
        !AllowsMultipleConnections && installed.Any(integration => integration.Kind == Kind);

    /// <summary>The name a new connection gets first: "Jira" for the first, then "Jira 2", "Jira 3", and so on.</summary>
    public string DefaultConnectionName(IReadOnlyList<Integration> installed)
    {
        // A single-connection kind, or the first connection of a multi-connection kind, takes the
        // bare Title.
        if (!AllowsMultipleConnections || !installed.Any(integration => integration.Kind == Kind))
        {
            return Title;
        }

        HashSet<string> taken = installed.Select(integration => integration.DisplayName).ToHashSet();
        // Candidates run from "Title 2" to "Title Count+2", checked against display names of every
        // installed integration regardless of kind. With installed "Jira" and "Jira 2", Count is 2
        // and the range is 2, 3, 4. "Jira 2" is taken, so the result is "Jira 3". There are
        // Count+1 distinct candidates but at most Count taken names, so one is always free.
        int number = Enumerable.Range(2, installed.Count + 1)
            .FirstOrDefault(number => !taken.Contains($"{Title} {number}"), installed.Count + 2);
        return $"{Title} {number}";
    }

    /// <summary>Whether the name is the current name of some installed connection of this kind, compared the way the daemon compares it.</summary>
    public bool IsConnectionNameTaken(string name, IReadOnlyList<Integration> installed)
    {
        // Both sides are trimmed and lower-cased invariantly, so " jira 2 " matches "Jira 2".
        // Blank names and single-connection kinds never count as taken.
        string wanted = name.Trim().ToLowerInvariant();
        return AllowsMultipleConnections && wanted.Length > 0 && installed.Any(
            integration => integration.Kind == Kind && integration.DisplayName.Trim().ToLowerInvariant() == wanted);
    }

    /// <summary>The secret form of a secret-carrying integration, whether it runs in the CLI or is reached over HTTP.</summary>
    public SecretForm? SecretForm => (Input as ProductInput.Secret)?.Form;

    public bool IsStdio => Transport == "stdio";

    /// <summary>
    /// Membership in IntegrationKind.MultiConnection decides whether IsHidden hides the row,
    /// whether DefaultConnectionName numbers names, and whether IsConnectionNameTaken checks at
    /// all.
    /// </summary>
    public bool AllowsMultipleConnections => IntegrationKind.MultiConnection.Contains(Kind);
}
