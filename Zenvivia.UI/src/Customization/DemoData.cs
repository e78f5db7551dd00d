/*
 * Serves fixed sample records to the customization screens through six stub services, so the views
 * can be exercised without a server. Static fields hold the records, and their ids point at one
 * another: graph node ids, run paths, skill, tool and knowledge ids, and folder and team ids all
 * line up. Services(mode) builds the stubs. List calls go through Answer, which returns the full
 * list, an empty list or a faulted task depending on DemoMode. Updates and deletes never change
 * the shared records: they return a stored record, or a record copy made with `with`, so the next
 * list call shows the same data. Every timestamp is an offset from the fixed Now.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Demo data as DTOs only: every entity goes through a service stub and never into a view.
/// Fixtures are parsed with the client's own <c>Json.Parse</c>.
/// </summary>
internal static class DemoData
{
    /// <summary>
    /// Id of the signed-in user in the sample data; records owned by this id stand for the viewer's
    /// own, while "user-2" stands for another member.
    /// </summary>
    public const string UserId = "user-1";

    /// <summary>
    /// A fixed instant rather than the clock, so every timestamp built by Day from it is the same
    /// on each run.
    /// </summary>
    public static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_795_500_000);

    /// <summary>The user's skills; the stub's failing mode rejects instead of serving them.</summary>
    public static readonly IReadOnlyList<Skill> Skills =
    [
        new("skill-1", "razbor-dogovora")
        {
            // skill-1 is the record that UploadAsync, SaveSourceAsync and the UpdateAsync fallback
            // return, and its name is the one in SkillMarkdown's front matter and in the graph's
            // "skill:user-1:razbor-dogovora" id.
            DisplayName = "Разбор договора",
            Description = "Проверяет договор на риски, сверяет с шаблоном компании и готовит таблицу замечаний.",
            HasScripts = true,
            CreatedAt = Day(40),
            UpdatedAt = Day(3),
            OwnerId = UserId,
            AccessLevel = AccessLevel.Owner,
        },
        new("skill-2", "svodka-prodazh")
        {
            DisplayName = "Сводка по продажам",
            Description = "Собирает недельную сводку по сделкам из CRM и выделяет отклонения от плана.",
            IsEnabled = false,
            CreatedAt = Day(21),
            UpdatedAt = Day(8),
            OwnerId = UserId,
            AccessLevel = AccessLevel.Owner,
        },
        new("skill-3", "pismo-klientu")
        {
            DisplayName = "Письмо клиенту",
            Description = "Готовит вежливый ответ клиенту по тону компании.",
            CreatedAt = Day(60),
            UpdatedAt = Day(30),
            OwnerId = "user-2",
            OwnerName = "Анна Смирнова",
            AccessLevel = AccessLevel.Editor,
            FolderId = "folder-1",
        },
        new("skill-4", "otchet-po-vstreche")
        {
            DisplayName = "Отчёт по встрече",
            Description = "Собирает протокол и список поручений из расшифровки.",
            Status = "error",
            StatusDetail = "В SKILL.md нет поля name",
            CreatedAt = Day(2),
            UpdatedAt = Day(2),
            OwnerId = UserId,
            AccessLevel = AccessLevel.Owner,
        },
    ];

    /// <summary>
    /// The ids docx and xlsx reappear as builtin options in PlannerSkillsAsync and in the graph's
    /// classify node.
    /// </summary>
    public static readonly IReadOnlyList<BuiltinSkill> BuiltinSkills =
    [
        new("docx", "Создание и правка документов Word: оглавление, таблицы, колонтитулы, правки в режиме рецензирования."),
        new("xlsx", "Работа с таблицами Excel: формулы, сводные данные, оформление и графики."),
        new("pptx", "Презентации PowerPoint по шаблону компании."),
    ];

    /// <summary>
    /// The front matter between the two "---" lines carries name and description, and the name
    /// matches skill-1. The body names templates/standard.md and scripts/compare.py, both of which
    /// are listed in SkillContent.Files.
    /// </summary>
    public const string SkillMarkdown =
        "---\nname: razbor-dogovora\ndescription: Проверяет договор на риски и готовит таблицу замечаний\n---\n\n"
        + "# Разбор договора\n\n"
        + "Используй этот скилл, когда пользователь прислал договор и просит проверить его.\n\n"
        + "## Порядок работы\n\n"
        + "1. Определи тип договора и стороны.\n"
        + "2. Сверь условия с шаблоном из `templates/standard.md`.\n"
        + "3. Выпиши риски в таблицу: пункт, риск, что предложить.\n\n"
        + "## Что считать риском\n\n"
        + "- Односторонний отказ без компенсации.\n"
        + "- Штрафы выше **10 %** от суммы договора.\n"
        + "- Подсудность вне региона компании.\n\n"
        + "```bash\npython scripts/compare.py --template templates/standard.md\n```";

    /// <summary>
    /// ContentAsync returns this one record for any id, so every skill opens with skill-1's
    /// markdown and file tree.
    /// </summary>
    public static readonly SkillContent SkillContent = new("skill-1", "razbor-dogovora")
    {
        DisplayName = "Разбор договора",
        Description = "Проверяет договор на риски",
        RawMarkdown = SkillMarkdown,
        Files =
        [
            "SKILL.md",
            "scripts/compare.py",
            "scripts/extract.py",
            "templates/standard.md",
            "templates/logo.png",
            "examples/report.xlsx",
        ],
        HasScripts = true,
    };

    /// <summary>
    /// Every DemoAccess call returns this same record, grants and revokes included, so a change
    /// never shows up in the member list. The Company grant uses "team-1", the same id as a team in
    /// Candidates.
    /// </summary>
    public static readonly ObjectAccess ObjectAccess = new()
    {
        Name = "Разбор договора",
        Owner = new AccessOwner(UserId, "Мария Орлова"),
        // Grants already exist, so the panel shows the member list, not the first-grant confirmation.
        Grants =
        [
            new AccessGrant(AccessSubjectKind.User, "user-2", "Анна Смирнова", AccessLevel.Reader),
            new AccessGrant(AccessSubjectKind.Company, "team-1", "Юристы", AccessLevel.Editor),
            new AccessGrant(AccessSubjectKind.Agent, "agent-1", "Юрист по договорам", AccessLevel.Editor),
        ],
        CanManage = true,
    };

    /// <summary>
    /// Two users belong to each team through TeamIds. The teams themselves appear as candidates
    /// with no email and no team list.
    /// </summary>
    public static readonly AccessCandidates Candidates = new()
    {
        Users =
        [
            new AccessCandidate("user-2", "Анна Смирнова") { Email = "a.smirnova@company.example", TeamIds = ["team-1"] },
            new AccessCandidate("user-3", "Иван Петров") { Email = "i.petrov@company.example", TeamIds = ["team-1"] },
            new AccessCandidate("user-4", "Ольга Белова") { Email = "o.belova@company.example", TeamIds = ["team-2"] },
            new AccessCandidate("user-5", "Сергей Котов") { Email = "s.kotov@company.example", TeamIds = ["team-2"] },
        ],
        Teams = [new AccessCandidate("team-1", "Юристы"), new AccessCandidate("team-2", "Продажи")],
    };

    /// <summary>
    /// stdio entries describe their setup through EnvKeys, and http entries through SecretFields.
    /// Every key in SecretFieldLinks and SecretFieldOptions is one of the same entry's
    /// SecretFields. One http entry has an empty SecretFields and a "login" source, which pairs
    /// with the code-based login stub. The custom entry only sets RequiresUrl.
    /// </summary>
    public static readonly IReadOnlyList<IntegrationCatalogItem> Catalog =
    [
        new("atlassian", "stdio") { EnvKeys = ["JIRA_URL", "CONFLUENCE_URL"], ToolCategories = ["jira", "confluence"] },
        new("google_native", "http") { SecretFields = ["access", "allow_send"], SecretSource = "oauth" },
        new("yandex_native", "http")
        {
            SecretFields = ["email", "oauth_token", "calendar_app_password", "telemost_oauth_token"],
            SecretFieldLinks = new ValueMap<string>(new Dictionary<string, string>
            {
                ["telemost_oauth_token"] = "https://oauth.yandex.ru/authorize?response_type=token&client_id=telemost",
            }),
            HelpUrl = "https://oauth.yandex.ru/authorize?response_type=token&client_id=demo",
            SecretSource = "form",
        },
        new("yandex_tracker", "http")
        {
            SecretFields = ["oauth_token", "org_type", "org_id"],
            SecretFieldLinks = new ValueMap<string>(new Dictionary<string, string> { ["org_id"] = "https://tracker.yandex.ru/admin/orgs" }),
            SecretFieldOptions = new ValueMap<IReadOnlyList<string>>(new Dictionary<string, IReadOnlyList<string>>
            {
                ["org_type"] = ["yandex_360", "yandex_cloud"],
            }),
            HelpUrl = "https://oauth.yandex.ru/authorize?response_type=token&client_id=tracker",
        },
        new("yandex_search", "stdio") { EnvKeys = ["YANDEX_FOLDER_ID"] },
        new("yandex_direct", "stdio")
        {
            EnvKeys = ["YANDEX_DIRECT_ALLOW_WRITE"],
            HelpUrl = "https://oauth.yandex.ru/authorize?response_type=token&client_id=direct",
        },
        new("telegram_bot", "stdio") { HelpUrl = "https://t.me/BotFather" },
        new("telegram_native", "http") { SecretFields = [], SecretSource = "login" },
        new("fns", "stdio"),
        new("bitrix_native", "http") { SecretFields = ["webhook_url"], SecretSource = "form" },
        new("custom_http", "http") { RequiresUrl = true },
    ];

    /// <summary>
    /// Each Kind matches a catalog kind. The four records cover four statuses: no Status set,
    /// needs_auth, a disabled error with a detail, and configured. Only int-1 sets Transport.
    /// </summary>
    public static readonly IReadOnlyList<Integration> Integrations =
    [
        new("int-1", "atlassian") { Transport = "stdio", DisplayName = "Jira", CreatedAt = Day(30), UpdatedAt = Day(1) },
        new("int-2", "google_native") { DisplayName = "Google Workspace", Status = "needs_auth", CreatedAt = Day(5), UpdatedAt = Day(5) },
        new("int-3", "yandex_native")
        {
            DisplayName = "Яндекс 360 (m.orlova@yandex.ru)",
            IsEnabled = false,
            Status = "error",
            StatusDetail = "Яндекс не принял токен. Получите новый токен по ссылке.",
            CreatedAt = Day(12),
            UpdatedAt = Day(2),
        },
        new("int-4", "telegram_native") { DisplayName = "Telegram (аккаунт)", Status = "configured", CreatedAt = Day(1), UpdatedAt = Day(1) },
    ];

    /// <summary>
    /// A template that CardAsync adjusts per id. By default no secret field is editable, and the
    /// tool categories and connector belong to int-1's kind.
    /// </summary>
    public static readonly IntegrationCard Card = new(new IntegrationActions
    {
        CanRename = true,
        CanToggle = true,
        CanDelete = true,
        CanVerify = true,
        EditableSecretFields = [],
    })
    {
        // agent-1, agent-2 and skill-1 are the same ids used in Triggers, AgentsAsync and Skills.
        Agents = new IntegrationSection<IntegrationAgent>(
            true,
            null,
            [new IntegrationAgent("agent-1", "Юрист по договорам", true), new IntegrationAgent("agent-2", "Секретарь", false)]),
        Skills = new IntegrationSection<IntegrationSkill>(true, null, [new IntegrationSkill("skill-1", "Разбор договора")]),
        ToolCategories = ["jira"],
        AddedAt = Day(30),
        Connector = new IntegrationConnector("mcp-atlassian", "0.11.2"),
    };

    /// <summary>
    /// Each Id is the category "jira" plus a dash plus OriginalName. Two tools are read-only and
    /// two are not. VerifyAsync and ToolsAsync both serve this list.
    /// </summary>
    public static readonly IReadOnlyList<IntegrationTool> Tools =
    [
        new("jira-jira_search") { OriginalName = "jira_search", Title = "Поиск задач", Description = "Search Jira issues using JQL.", IsReadOnly = true },
        new("jira-jira_get_issue") { OriginalName = "jira_get_issue", Title = "Задача по ключу", Description = "Get details of a specific Jira issue.", IsReadOnly = true },
        new("jira-jira_create_issue") { OriginalName = "jira_create_issue", Title = "Создание задачи", Description = "Create a new Jira issue.", IsReadOnly = false },
        new("jira-jira_add_comment") { OriginalName = "jira_add_comment", Title = "Комментарий к задаче", Description = "Add a comment to a Jira issue.", IsReadOnly = false },
    ];

    /// <summary>
    /// FileCount equals the length of Files in all three plugins, e.g. six paths and 6 for
    /// plugin-1. SizeBytes are whole kibibytes: 184_320 is 180 × 1024.
    /// </summary>
    public static readonly IReadOnlyList<Plugin> Plugins =
    [
        new("plugin-1", "legal-toolkit")
        {
            // Its crm server is bound to the corporate connection "bitrix", which is the same id
            // CorporateConnectionsAsync lists. Its tasks server is unbound, with a null binding
            // and the "unbound" state.
            OwnerId = UserId,
            DisplayName = "Юридический набор",
            Description = "Скиллы и команды для работы с договорами, доверенностями и претензиями.",
            Version = "1.4.0",
            Author = "Правовой департамент",
            Skills =
            [
                new PluginSkill("razbor-dogovora", "Проверка договора на риски", "skills/razbor-dogovora"),
                new PluginSkill("pretenziya", "Черновик претензии по шаблону", "skills/pretenziya"),
            ],
            Commands = ["dogovor", "pretenziya"],
            Files = ["plugin.json", "skills/razbor-dogovora/SKILL.md", "skills/pretenziya/SKILL.md", "commands/dogovor.md", "commands/pretenziya.md", ".mcp.json"],
            FileCount = 6,
            SizeBytes = 184_320,
            Servers =
            [
                new PluginServer("crm", new PluginBinding.Corporate("bitrix"), "Bitrix24 компании", true, null),
                new PluginServer("tasks", null, null, false, "unbound"),
            ],
            IsWorkflowEligible = true,
        },
        new("plugin-2", "sales-reports")
        {
            OwnerId = UserId,
            DisplayName = "Отчёты продаж",
            Description = "Еженедельные отчёты по воронке и план-факт.",
            Version = "0.9.2",
            IsEnabled = false,
            DisplayStatus = "disabled",
            Commands = ["otchet"],
            Files = ["plugin.json", "commands/otchet.md"],
            FileCount = 2,
            SizeBytes = 12_288,
        },
        new("plugin-3", "support-kit")
        {
            OwnerId = "user-2",
            DisplayName = "Поддержка клиентов",
            Description = "Ответы по базе знаний поддержки.",
            Version = "2.0.1",
            StatusDetail = "MCP-сервер «helpdesk» не привязан к подключению",
            DisplayStatus = "attention",
            Files = ["plugin.json"],
            FileCount = 1,
            SizeBytes = 4_096,
            Servers = [new PluginServer("helpdesk", null, null, false, "unbound")],
        },
    ];

    /// <summary>
    /// Order matters: Detail uses Scenarios[1] for "wf-2" and Scenarios[0] for every id except
    /// "wf-2" and "wf-wide", and CreateAsync, PublishAsync and UnpublishAsync all return
    /// Scenarios[0].
    /// </summary>
    public static readonly IReadOnlyList<WorkflowScenario> Scenarios =
    [
        new("wf-1", "Разбор входящих договоров")
        {
            // wf-1 is the only draft and the only scenario with CanPublish. wf-3 belongs to
            // "user-2" and carries a "reader" access level as a string.
            OwnerId = UserId,
            Description = "Определяет тип договора, проверяет риски и готовит письмо контрагенту.",
            CreatedAt = Day(20),
            Status = "draft",
            CanPublish = true,
        },
        new("wf-2", "Еженедельная сводка продаж")
        {
            OwnerId = UserId,
            Description = "Собирает данные из CRM и рассылает отчёт руководителям.",
            Visibility = "organization",
            CreatedAt = Day(45),
            Status = "published",
        },
        new("wf-3", "Разбор обращений")
        {
            OwnerId = "user-2",
            Description = "Классифицирует обращения клиентов и предлагает ответ.",
            Visibility = "organization",
            CreatedAt = Day(70),
            Status = "published",
            AccessLevel = "reader",
        },
    ];

    /// <summary>
    /// The three presets use a "preset:" id prefix and IsPreset. node-7 is a saved node and also
    /// lists a tool.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowLibraryNode> LibraryNodes =
    [
        new("preset:classification", "action", "Классификация")
        {
            // Config is parsed from JSON text through Node, so each library node holds its own
            // tree.
            Config = Node("{\"instruction\":\"Определи категорию входящего текста и коротко объясни выбор.\"}"),
            IsPreset = true,
        },
        new("preset:summary", "action", "Краткое содержание")
        {
            Config = Node("{\"instruction\":\"Сожми текст до главного: выводы, решения и открытые вопросы.\"}"),
            IsPreset = true,
        },
        new("preset:translation", "action", "Перевод")
        {
            Config = Node("{\"instruction\":\"Переведи текст на русский язык, сохранив термины и оформление.\"}"),
            IsPreset = true,
        },
        new("node-7", "action", "Проверка реквизитов")
        {
            Config = Node("{\"instruction\":\"Сверь реквизиты контрагента в договоре с карточкой компании.\",\"tools\":[\"session_documents\"]}"),
        },
    ];

    /// <summary>
    /// Five nodes: start, classify, branch, review and letter. The condition has one branch,
    /// "risky", whose rule is risk_level greater than "2", and edge e3 leaves through the port
    /// named after that branch id. Edge e4 uses "else" for every other case. The review node's
    /// empty instruction is what Detail's INSTRUCTION_REQUIRED problem points at.
    /// </summary>
    public static readonly WorkflowGraph Graph = new(Node(
        "{\"nodes\":[\n"
        + "  {\"id\":\"start\",\"kind\":\"start\",\"title\":\"Начало\",\"config\":{\"fields\":[\n"
        + "     {\"key\":\"contract\",\"label\":\"Договор\",\"type\":\"file\",\"required\":true},\n"
        + "     {\"key\":\"counterparty\",\"label\":\"Контрагент\",\"type\":\"text\",\"hint\":\"Название организации\"}]}},\n"
        + "  {\"id\":\"classify\",\"kind\":\"action\",\"title\":\"Определить тип договора\",\n"
        + "   \"config\":{\"instruction\":\"Прочитай договор и определи его тип: поставка, услуги или аренда.\",\"skills\":[\"docx\"],\"tools\":[\"session_documents\"]}},\n"
        + "  {\"id\":\"branch\",\"kind\":\"condition\",\"title\":\"Нужна проверка юриста?\",\n"
        + "   \"config\":{\"branches\":[{\"id\":\"risky\",\"label\":\"Есть риски\",\"rules\":[{\"variable\":\"risk_level\",\"operator\":\"greater\",\"value\":\"2\"}]}]}},\n"
        + "  {\"id\":\"review\",\"kind\":\"action\",\"title\":\"Таблица замечаний\",\n"
        + "   \"config\":{\"instruction\":\"\",\"skills\":[\"skill:user-1:razbor-dogovora\"],\"knowledge\":[\"kb-1\"]}},\n"
        + "  {\"id\":\"letter\",\"kind\":\"action\",\"title\":\"Письмо контрагенту\",\n"
        + "   \"config\":{\"instruction\":\"Подготовь письмо с согласованием условий.\",\"tools\":[\"web_research\"]}}],\n"
        + " \"edges\":[\n"
        + "  {\"id\":\"e1\",\"source\":\"start\",\"target\":\"classify\",\"port\":\"out\"},\n"
        + "  {\"id\":\"e2\",\"source\":\"classify\",\"target\":\"branch\",\"port\":\"out\"},\n"
        + "  {\"id\":\"e3\",\"source\":\"branch\",\"target\":\"review\",\"port\":\"risky\"},\n"
        + "  {\"id\":\"e4\",\"source\":\"branch\",\"target\":\"letter\",\"port\":\"else\"},\n"
        + "  {\"id\":\"e5\",\"source\":\"review\",\"target\":\"letter\",\"port\":\"out\"}]}"));

    /// <summary>Five action nodes after one gateway.</summary>
    public static readonly WorkflowGraph WideGraph = MakeWideGraph();

    /// <summary>
    /// Builds an eight-node, eleven-edge graph in code: start, the "topic" condition, four topic
    /// actions, "other" and "reply". Nodes and edges are fresh objects built on each call, because
    /// a System.Text.Json node may have only one parent and adding a node that already has one
    /// throws.
    /// </summary>
    private static WorkflowGraph MakeWideGraph()
    {
        // Returns a new action node each call, with only an instruction in its config.
        JsonObject Step(string id, string title, string instruction) => new()
        {
            ["id"] = id,
            ["kind"] = "action",
            ["title"] = title,
            ["config"] = new JsonObject
            {
                ["instruction"] = instruction,
            },
        };
        // port names the exit of the source node: "out" for a plain step, or a branch id or "else"
        // after a condition.
        JsonObject Edge(string id, string source, string target, string port) => new()
        {
            ["id"] = id,
            ["source"] = source,
            ["target"] = target,
            ["port"] = port,
        };
        // Item1 serves as the step's node id, the condition's branch id and the port of its
        // incoming edge. Item2 is the branch label, Item3 the step title and Item4 its
        // instruction.
        var topics = new[]
        {
            ("billing", "Оплата", "Ответ по оплате", "Найди счёт клиента и объясни начисления."),
            ("delivery", "Доставка", "Статус доставки", "Проверь статус заказа и назови срок."),
            ("refund", "Возврат", "Оформить возврат", "Проверь условия возврата и подготовь заявку."),
            ("tech", "Техподдержка", "Диагностика", "Собери сведения об ошибке и предложи решение."),
        };
        // Starts with the start node, parsed from text, and the condition. Each of its four
        // branches has an empty rules array.
        var steps = new JsonArray(
            Node("{\"id\":\"start\",\"kind\":\"start\",\"title\":\"Начало\",\"config\":{\"fields\":["
                + "{\"key\":\"message\",\"label\":\"Обращение\",\"type\":\"text\",\"required\":true}]}}"),
            new JsonObject
            {
                ["id"] = "topic",
                ["kind"] = "condition",
                ["title"] = "Тема обращения",
                ["config"] = new JsonObject
                {
                    ["branches"] = new JsonArray(topics.Select(topic => (JsonNode)new JsonObject
                    {
                        // Must equal the port of the matching "in-" edge; for "billing", edge
                        // in-billing leaves "topic" through port "billing".
                        ["id"] = topic.Item1,
                        ["label"] = topic.Item2,
                        ["rules"] = new JsonArray(),
                    }).ToArray()),
                },
            });
        // The only fixed edge runs from start to the condition through "out".
        var edges = new JsonArray
        {
            (JsonNode)Edge("e0", "start", "topic", "out"),
        };
        // Each topic adds one node and two edges, so four topics give four nodes and eight edges.
        foreach (var topic in topics)
        {
            steps.Add(Step(topic.Item1, topic.Item3, topic.Item4));
            // Joins the condition to this topic's node through the port named after its branch id.
            edges.Add(Edge("in-" + topic.Item1, "topic", topic.Item1, topic.Item1));
            // Every topic step leads to "reply", which is only added after the loop; the edge
            // refers to it by id.
            edges.Add(Edge("out-" + topic.Item1, topic.Item1, "reply", "out"));
        }
        // "other" has no branch of its own and is reached through the condition's "else" port
        // below.
        steps.Add(Step("other", "Передать оператору", "Передай обращение дежурному оператору."));
        steps.Add(Step("reply", "Ответ клиенту", "Собери итоговый ответ в тоне компании."));
        edges.Add(Edge("in-other", "topic", "other", "else"));
        edges.Add(Edge("out-other", "other", "reply", "out"));
        // Totals: 1 + 1 + 4 + 2 = 8 nodes and 1 + 8 + 2 = 11 edges.
        return new WorkflowGraph(new JsonObject { ["nodes"] = steps, ["edges"] = edges });
    }

    /// <summary>
    /// Draft number 3 of wf-1 over the shared Graph. Detail's default case lists it as the current
    /// version, and SaveGraphAsync returns a state carrying its Id.
    /// </summary>
    public static readonly WorkflowVersion GraphVersion = new("ver-3", "wf-1")
    {
        Number = 3,
        Status = "draft",
        Fingerprint = "9f2c41d07ab35e6618c4",
        CreatedAt = Day(1),
        RunCount = 0,
        Graph = Graph,
    };

    /// <summary>The pre-graph steps that the «wf-2» versions carry.</summary>
    public static readonly IReadOnlyList<WorkflowStep> LegacySteps =
    [
        new(Node(
            "{\"id\":\"s1\",\"title\":\"Собрать сделки из CRM\",\"type\":\"research\",\"prompt\":\"Выгрузи сделки за неделю по воронке {{funnel}}.\",\"toolsets\":[\"web_research\"]}")),
        new(Node(
            "{\"id\":\"s2\",\"title\":\"Сравнить с планом\",\"type\":\"analysis\",\"prompt\":\"Сравни факт с планом и выдели отклонения.\",\"depends_on\":[\"s1\"]}")),
        new(Node(
            "{\"id\":\"s3\",\"title\":\"Отчёт руководителям\",\"type\":\"document\",\"prompt\":\"Собери отчёт в docx.\",\"depends_on\":[\"s2\"],\"skill_id\":\"docx\",\"plugins\":[\"plugin-1\"]}")),
    ];

    /// <summary>
    /// funnel is required, offers two options and fills the {{funnel}} placeholder in step s1.
    /// recipients is a list with a two-address default.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowVariable> LegacyVariables =
    [
        new(Node("{\"name\":\"funnel\",\"type\":\"string\",\"label\":\"Воронка\",\"required\":true,\"options\":[\"Опт\",\"Розница\"]}")),
        new(Node("{\"name\":\"recipients\",\"type\":\"list\",\"label\":\"Получатели\",\"default\":[\"ceo@company.example\",\"sales@company.example\"]}")),
    ];

    /// <summary>
    /// Newest first by start time: run-3 starts 3_600 s before Now, run-1 7_200 s before, run-2
    /// 104_400 s before (1 × 86_400 + 5 × 3_600), and run-7 525_600 s before. Only the finished
    /// runs (ok and failed) carry a duration, in milliseconds, e.g. 74_000 is 74 s.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowRun> Runs =
    [
        Run("run-3", 2, UserId, "Мария Орлова", "section", "running", Day(0, -1)),
        Run("run-1", 2, UserId, "Мария Орлова", "chat", "ok", Day(0, -2), 74_000),
        Run("run-2", 2, "user-2", "Анна Смирнова", "agent", "failed", Day(1, -5), 12_500),
        Run("run-4", 1, "user-2", "Анна Смирнова", "chat", "cancelled", Day(3, -4)),
        Run("run-5", 1, UserId, "Мария Орлова", "chat", "ok", Day(4, -3), 131_000),
        Run("run-6", 1, UserId, "Мария Орлова", "chat", "ok", Day(4, -6), 58_000),
        Run("run-7", 1, "user-2", "Анна Смирнова", "agent", "awaiting_confirmation", Day(6, -2)),
    ];

    /// <summary>
    /// Follows Graph's node ids. The condition took "risky" because risk level 3 is greater than
    /// the rule's "2", so Path ends at review, which failed. letter is skipped and is the only node
    /// flagged false. Failure names the same review node.
    /// </summary>
    public static readonly WorkflowRunCard RunCard = new()
    {
        Nodes =
        [
            new WorkflowRunCardNode("start", "Начало", "ok", null, true),
            new WorkflowRunCardNode("classify", "Определить тип договора", "ok", null, true),
            new WorkflowRunCardNode("branch", "Нужна проверка юриста?", "ok", "risky · уровень риска 3", true),
            new WorkflowRunCardNode("review", "Таблица замечаний", "failed", null, true),
            new WorkflowRunCardNode("letter", "Письмо контрагенту", "skipped", null, false),
        ],
        FieldValues =
        [
            new KeyValuePair<string, string>("contract", "Договор поставки №14.docx"),
            new KeyValuePair<string, string>("counterparty", "ООО «Вектор»"),
        ],
        Path = ["start", "classify", "branch", "review"],
        Failure = new WorkflowRunFailure("review", "TOOL_FAILED", "База знаний недоступна"),
        IsProgressFound = true,
        Result = Node("[{\"node_id\":\"classify\",\"output\":\"Тип договора: поставка. Стороны: ООО «Вектор» и АО «Север».\"}]"),
    };

    /// <summary>
    /// trigger-1 runs on a cron schedule, and trigger-2 on a 60-minute heartbeat while disabled and
    /// not connected. The agent ids match AgentsAsync.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowTrigger> Triggers =
    [
        new("trigger-1", "agent-1", "Юрист по договорам")
        {
            // The cron fields read minute 0, hour 9, weekdays 1-5. NextRunAt Day(-1, 9) lies
            // 86_400 + 32_400 = 118_800 s after Now.
            Name = "Утренний разбор почты",
            Channel = "web",
            Kind = "cron",
            Cron = "0 9 * * 1-5",
            Timezone = "Europe/Moscow",
            NextRunAt = Day(-1, 9),
            ScheduleText = "по будням в 09:00",
        },
        new("trigger-2", "agent-2", "Секретарь")
        {
            Channel = "telegram",
            Kind = "heartbeat",
            IsEnabled = false,
            IsConnected = false,
            IntervalMinutes = 60,
            Timezone = "Europe/Moscow",
        },
    ];

    // MARK: - Services

    /// <summary>One six-service composition shared by every screen of the prototype.</summary>
    public static CustomizationServices Services(DemoMode mode = DemoMode.Filled) => new(
        new DemoSkills(mode),
        new DemoAccess(),
        new DemoIntegrations(mode),
        new DemoPlugins(mode),
        new DemoWorkflows(mode),
        new DemoYandex());

    /// <summary>A plan that grants everything; only the workflow graph can be switched off.</summary>
    public static FeatureAccess Access(bool workflowGraph = true) => new()
    {
        OrganizationId = "org-1",
        Features = new Dictionary<string, FeatureDecision>
        {
            ["plugins"] = new(true),
            ["mcp_personal"] = new(true),
            ["mcp_corporate"] = new(true),
            ["workflow_graph"] = new(workflowGraph),
        },
        Permissions = new Dictionary<string, FeatureDecision>
        {
            ["skills.create"] = new(true),
            ["workflow.create"] = new(true),
        },
    };

    /// <summary>
    /// An expression-bodied property, so each read builds a new flag set holding only
    /// "user-skills".
    /// </summary>
    public static FeatureFlags Flags => new() { Enabled = new HashSet<string> { "user-skills" } };

    /// <summary>
    /// Each read builds a new ApiException over a 503 ServerError. Answer and Unless fault their
    /// tasks with it.
    /// </summary>
    public static ApiException Failure => new(new ServerError(503, "Сервер временно недоступен (код 503). Повторите попытку позже.", null, null, null));

    /// <summary>
    /// The detail of one scenario: «wf-2» has two step-based versions, «wf-wide» a single draft of the wide graph,
    /// every other id the demo graph's draft next to its published version.
    /// </summary>
    public static WorkflowDetail Detail(string id)
    {
        // "wf-2" gets step-based versions with no graph and no State.
        if (id == "wf-2")
        {
            // The active version number 2 carries all three legacy steps and has 14 runs.
            var active = new WorkflowVersion("ver-12", id)
            {
                Number = 2,
                Status = "active",
                Steps = LegacySteps,
                Variables = LegacyVariables,
                Fingerprint = "e3ce1e14683b0df14c5b",
                CreatedAt = Day(10),
                RunCount = 14,
            };
            // The retired version 1 keeps only steps s1 and s2. Its steps are copied into a new
            // collection by the spread.
            var retired = new WorkflowVersion("ver-11", id)
            {
                Number = 1,
                Status = "retired",
                Steps = [.. LegacySteps.Take(2)],
                Variables = LegacyVariables,
                Fingerprint = "71aa09c3b2e44f0d8e15",
                CreatedAt = Day(45),
                RunCount = 31,
            };
            // Version and Versions[0] are the same object, so the current version also heads the
            // list.
            return new WorkflowDetail(Scenarios[1]) { Version = active, Versions = [active, retired] };
        }
        // "wf-wide" is not in Scenarios; the detail builds its own scenario over WideGraph.
        if (id == "wf-wide")
        {
            var draft = new WorkflowVersion("ver-w1", id)
            {
                Number = 1,
                Status = "draft",
                Fingerprint = "5b1d0c77aa9e41f20c63",
                CreatedAt = Day(2),
                RunCount = 0,
                Graph = WideGraph,
            };
            return new WorkflowDetail(new WorkflowScenario(id, "Маршрутизация обращений")
            {
                OwnerId = UserId,
                Description = "Определяет тему обращения и ведёт его по своей ветке.",
                CreatedAt = Day(2),
            })
            {
                // The state id equals the draft's id, and the state lists no problems.
                Version = draft,
                Versions = [draft],
                State = new WorkflowState(draft.Id),
            };
        }
        // Any other id, wf-3 included, ends here. This published version number 2 takes the
        // requested id as its scenario id and shares Graph with GraphVersion.
        var published = new WorkflowVersion("ver-2", id)
        {
            Number = 2,
            Status = "published",
            Fingerprint = "40c7be2219f4a8d3350e",
            CreatedAt = Day(9),
            RunCount = 6,
            Graph = Graph,
        };
        // The scenario is always Scenarios[0], and the current version is draft 3 listed ahead of
        // published 2. The state carries GraphVersion's id and two problems: one bound to the
        // review node's instruction field, and one about the scenario with no node.
        return new WorkflowDetail(Scenarios[0])
        {
            Version = GraphVersion,
            Versions = [GraphVersion, published],
            State = new WorkflowState(GraphVersion.Id)
            {
                Problems =
                [
                    new WorkflowProblem("INSTRUCTION_REQUIRED", "У действия «Таблица замечаний» нет инструкции") { NodeId = "review", Field = "instruction" },
                    new WorkflowProblem("DESCRIPTION_REQUIRED", "У воркфлоу нет описания для карточки запуска"),
                ],
            },
        };
    }

    // MARK: - Helpers

    private static DateTimeOffset Day(double daysAgo, double hour = 0)
        => Now.AddSeconds(-daysAgo * 86_400 + hour * 3_600);

    /// <summary>
    /// Filled returns the list as given, and Empty returns a new empty list. Any other mode,
    /// Failing included, returns an already faulted task, so the exception only surfaces when the
    /// caller awaits.
    /// </summary>
    private static Task<IReadOnlyList<T>> Answer<T>(DemoMode mode, IReadOnlyList<T> value) => mode switch
    {
        DemoMode.Filled => Task.FromResult(value),
        DemoMode.Empty => Task.FromResult((IReadOnlyList<T>)[]),
        _ => Task.FromException<IReadOnlyList<T>>(Failure),
    };

    /// <summary>
    /// Parsing goes through the client's Json.Parse rather than JsonNode.Parse directly.
    /// </summary>
    private static JsonNode? Node(string json) => Json.Parse(json);

    /// <summary>
    /// Every run belongs to "wf-1". A null duration leaves DurationMilliseconds null, as for the
    /// running, cancelled and awaiting runs.
    /// </summary>
    private static WorkflowRun Run(string id, int version, string? userId, string userName, string? source, string? status, DateTimeOffset startedAt, double? duration = null) => new(id, startedAt)
    {
        ScenarioId = "wf-1",
        Version = version,
        UserId = userId,
        UserName = userName,
        Source = source,
        Status = status,
        DurationMilliseconds = duration,
    };

    // MARK: - Services

    private sealed class DemoSkills(DemoMode mode) : ISkillsService
    {
        /// <summary>
        /// Goes through Answer, so the list is full, empty or failing by mode.
        /// </summary>
        public Task<IReadOnlyList<Skill>> ListAsync(CancellationToken cancellation = default)
            => DemoData.Answer(mode, DemoData.Skills);

        public Task<IReadOnlyList<BuiltinSkill>> BuiltinAsync(CancellationToken cancellation = default)
            => DemoData.Answer(mode, DemoData.BuiltinSkills);

        /// <summary>
        /// The folder list ignores mode. Its single folder is the one skill-3 sits in, tied to
        /// team-1.
        /// </summary>
        public Task<IReadOnlyList<SkillFolder>> FoldersAsync(CancellationToken cancellation = default)
            => Task.FromResult<IReadOnlyList<SkillFolder>>([new("folder-1", "Продажи", "team-1")]);

        /// <summary>
        /// File name and bytes are ignored; the answer is always skill-1.
        /// </summary>
        public Task<Skill> UploadAsync(string fileName, byte[] data, CancellationToken cancellation = default)
            => Task.FromResult(DemoData.Skills[0]);

        public Task<Skill> UpdateAsync(string id, bool? isEnabled, string? displayName, CancellationToken cancellation = default)
        {
            // An unknown id falls back to skill-1 instead of failing.
            var current = DemoData.Skills.FirstOrDefault(item => item.Id == id) ?? DemoData.Skills[0];
            // `with` makes a changed copy of the record, so Skills keeps its values.
            // UpdateAsync("skill-2", true, null) returns an enabled copy, while the next ListAsync
            // still shows skill-2 disabled.
            if (isEnabled is { } flag) current = current with { IsEnabled = flag };
            if (displayName is not null) current = current with { DisplayName = displayName };
            return Task.FromResult(current);
        }

        /// <summary>
        /// The id is ignored, as noted on SkillContent.
        /// </summary>
        public Task<SkillContent> ContentAsync(string id, CancellationToken cancellation = default)
            => Task.FromResult(DemoData.SkillContent);

        public Task<Skill> SaveSourceAsync(string id, string markdown, CancellationToken cancellation = default)
            => Task.FromResult(DemoData.Skills[0]);

        /// <summary>
        /// Every path of every skill gets the same script text: an argparse program that prints its
        /// --template value, matching the compare.py call in SkillMarkdown.
        /// </summary>
        public Task<string> FileTextAsync(string id, string path, CancellationToken cancellation = default)
            => Task.FromResult("import argparse\n\n\ndef main() -> None:\n    parser = argparse.ArgumentParser()\n    parser.add_argument(\"--template\")\n    args = parser.parse_args()\n    print(args.template)\n\n\nif __name__ == \"__main__\":\n    main()\n");

        /// <summary>
        /// Binary files and archives come back as zero-length arrays.
        /// </summary>
        public Task<byte[]> FileDataAsync(string id, string path, CancellationToken cancellation = default) => Task.FromResult(Array.Empty<byte>());

        public Task<byte[]> ArchiveAsync(string id, CancellationToken cancellation = default) => Task.FromResult(Array.Empty<byte>());

        /// <summary>
        /// Nothing is removed, with or without confirm.
        /// </summary>
        public Task DeleteAsync(string id, bool confirm, CancellationToken cancellation = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Takes no mode, so access calls answer the same way in Filled, Empty and Failing.
    /// </summary>
    private sealed class DemoAccess : IObjectAccessService
    {
        public Task<ObjectAccess> AccessAsync(AccessResource resource, string id, CancellationToken cancellation = default) => Task.FromResult(DemoData.ObjectAccess);
        public Task<AccessCandidates> CandidatesAsync(AccessResource resource, string id, CancellationToken cancellation = default) => Task.FromResult(DemoData.Candidates);
        /// <summary>
        /// Grant, batch grant and revoke all ignore their change and return the unchanged
        /// ObjectAccess.
        /// </summary>
        public Task<ObjectAccess> GrantAsync(AccessChange change, AccessResource resource, string id, CancellationToken cancellation = default) => Task.FromResult(DemoData.ObjectAccess);
        public Task<ObjectAccess> GrantBatchAsync(IReadOnlyList<AccessChange> changes, AccessResource resource, string id, CancellationToken cancellation = default) => Task.FromResult(DemoData.ObjectAccess);
        public Task<ObjectAccess> RevokeAsync(AccessSubjectKind kind, string subjectId, AccessResource resource, string id, CancellationToken cancellation = default) => Task.FromResult(DemoData.ObjectAccess);
    }

    private sealed class DemoIntegrations(DemoMode mode) : IIntegrationsService
    {
        /// <summary>
        /// Catalog and list both go through Answer, so they follow the mode.
        /// </summary>
        public Task<IReadOnlyList<IntegrationCatalogItem>> CatalogAsync(CancellationToken cancellation = default) => DemoData.Answer(mode, DemoData.Catalog);

        public Task<IReadOnlyList<Integration>> ListAsync(CancellationToken cancellation = default) => DemoData.Answer(mode, DemoData.Integrations);

        /// <summary>
        /// Always reports durable creation as supported.
        /// </summary>
        public Task<bool> IsDurableCreationSupportedAsync(CancellationToken cancellation = default) => Task.FromResult(true);

        /// <summary>
        /// Any payload "creates" int-1; the second argument is null.
        /// </summary>
        public Task<CreatedIntegration> CreateAsync(JsonNode payload, CancellationToken cancellation = default) => Task.FromResult(new CreatedIntegration(DemoData.Integrations[0], null));

        public Task<Integration> UpdateAsync(string id, bool? isEnabled, string? displayName, CancellationToken cancellation = default)
        {
            // Same lookup-or-first rule as the skills stub; the toggled or renamed copy leaves
            // Integrations unchanged.
            var current = DemoData.Integrations.FirstOrDefault(item => item.Id == id) ?? DemoData.Integrations[0];
            if (isEnabled is { } flag) current = current with { IsEnabled = flag };
            if (displayName is not null) current = current with { DisplayName = displayName };
            return Task.FromResult(current);
        }

        /// <summary>
        /// The secret is discarded, and the result carries null.
        /// </summary>
        public Task<SecretUpdateResult> UpdateSecretAsync(string id, IReadOnlyDictionary<string, string> secret, CancellationToken cancellation = default) => Task.FromResult(new SecretUpdateResult(null));

        public Task DeleteAsync(string id, CancellationToken cancellation = default) => Task.CompletedTask;

        /// <summary>
        /// Every id verifies as "connected", with an empty second argument and all four Tools.
        /// </summary>
        public Task<IntegrationVerification> VerifyAsync(string id, CancellationToken cancellation = default) => Task.FromResult(new IntegrationVerification("connected", "") { Tools = DemoData.Tools });

        public Task<IReadOnlyList<IntegrationTool>> ToolsAsync(string id, CancellationToken cancellation = default) => Task.FromResult<IReadOnlyList<IntegrationTool>>(DemoData.Tools);

        /// <summary>
        /// Works only on copies made with `with`, so the shared Card stays the same for later
        /// calls.
        /// </summary>
        public Task<IntegrationCard> CardAsync(string id, CancellationToken cancellation = default)
        {
            var card = DemoData.Card;
            // The nested `with` copies Actions too. For int-3, three of its kind's four
            // SecretFields become editable; "email" is left out.
            if (id == "int-3") card = card with { Actions = card.Actions with { EditableSecretFields = ["oauth_token", "calendar_app_password", "telemost_oauth_token"] } };
            // An id missing from Integrations skips the next step and gets the template unchanged.
            var integration = DemoData.Integrations.FirstOrDefault(item => item.Id == id);
            // int-1 keeps the template, whose AddedAt of Day(30) equals int-1's CreatedAt anyway.
            // For int-2, AddedAt becomes Day(5).
            if (integration is not null && integration.Kind != "atlassian")
            {
                // Every kind but Atlassian shows its own added date and no tool categories or connector.
                card = card with { AddedAt = integration.CreatedAt, ToolCategories = [], Connector = null };
            }
            return Task.FromResult(card);
        }

        /// <summary>
        /// Always not connected, with an authorize URI to start the flow.
        /// </summary>
        public Task<GoogleConnectionStatus> GoogleStatusAsync(string id, CancellationToken cancellation = default) => Task.FromResult(new GoogleConnectionStatus(false) { AuthorizeUrl = new Uri("https://accounts.google.com/o/oauth2/auth") });

        public Task<TelegramConnectionStatus> TelegramStatusAsync(string id, CancellationToken cancellation = default) => Task.FromResult(new TelegramConnectionStatus(TelegramState.None));

        /// <summary>
        /// Every login step answers AwaitingCode with code type "app", so the flow never moves past
        /// the code stage.
        /// </summary>
        public Task<TelegramConnectionStatus> TelegramLoginAsync(string id, TelegramLoginStep step, CancellationToken cancellation = default) => Task.FromResult(new TelegramConnectionStatus(TelegramState.AwaitingCode) { CodeType = "app" });

        /// <summary>
        /// ownCatalog is ignored. "bitrix" is the id plugin-1's crm server is bound to.
        /// </summary>
        public Task<IReadOnlyList<CorporateConnection>> CorporateConnectionsAsync(bool ownCatalog = false, CancellationToken cancellation = default)
            => Task.FromResult<IReadOnlyList<CorporateConnection>>(
            [
                new("bitrix", "Bitrix24 компании", true),
                new("confluence", "База знаний Confluence", true),
            ]);
    }

    private sealed class DemoYandex : IYandexAccountResolver
    {
        /// <summary>
        /// Any token resolves to the same address, and never to null.
        /// </summary>
        public Task<string?> EmailAsync(string token, CancellationToken cancellation = default) => Task.FromResult<string?>("m.orlova@yandex.ru");
    }

    private sealed class DemoPlugins(DemoMode mode) : IPluginsService
    {
        /// <summary>
        /// Only the list goes through Answer; the other plugin calls answer the same way in every
        /// mode.
        /// </summary>
        public Task<IReadOnlyList<Plugin>> ListAsync(CancellationToken cancellation = default) => DemoData.Answer(mode, DemoData.Plugins);

        public Task<Plugin> UploadAsync(string fileName, byte[] data, CancellationToken cancellation = default) => Task.FromResult(DemoData.Plugins[0]);

        /// <summary>
        /// The flag is ignored: the stored plugin, or plugin-1 for an unknown id, is returned as it
        /// is.
        /// </summary>
        public Task<Plugin> SetEnabledAsync(string id, bool isEnabled, CancellationToken cancellation = default)
            => Task.FromResult(DemoData.Plugins.FirstOrDefault(plugin => plugin.Id == id) ?? DemoData.Plugins[0]);

        /// <summary>
        /// Bindings are discarded, and plugin-1 comes back with its stored servers.
        /// </summary>
        public Task<Plugin> SaveBindingsAsync(string id, IReadOnlyDictionary<string, PluginBinding> bindings, CancellationToken cancellation = default) => Task.FromResult(DemoData.Plugins[0]);

        /// <summary>
        /// Every plugin reports one dependent project and the wf-1 workflow, whatever the id.
        /// </summary>
        public Task<PluginDependents> DependentsAsync(string id, CancellationToken cancellation = default)
            => Task.FromResult(new PluginDependents
            {
                Projects = [new PluginDependent("project-1", "Судебные дела 2026")],
                Workflows = [new PluginDependent("wf-1", "Разбор входящих договоров")],
            });

        /// <summary>
        /// Nothing is removed, with or without force.
        /// </summary>
        public Task DeleteAsync(string id, bool force, CancellationToken cancellation = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Its private helper fails only in Failing mode, so unlike Answer the Empty mode still gets a
    /// full detail.
    /// </summary>
    private sealed class DemoWorkflows(DemoMode mode) : IWorkflowsService
    {
        // The detail refuses in the demo's failing mode instead of answering.
        private Task<T> Unless<T>(T value) => mode == DemoMode.Failing ? Task.FromException<T>(DemoData.Failure) : Task.FromResult(value);

        public Task<IReadOnlyList<WorkflowScenario>> ListAsync(CancellationToken cancellation = default) => DemoData.Answer(mode, DemoData.Scenarios);

        public Task<WorkflowScenario> CreateAsync(string name, string? description, CancellationToken cancellation = default) => Task.FromResult(DemoData.Scenarios[0]);

        /// <summary>
        /// Detail(id) is built before Unless runs, even in Failing mode, where the result is
        /// dropped.
        /// </summary>
        public Task<WorkflowDetail> DetailAsync(string id, CancellationToken cancellation = default) => Unless(DemoData.Detail(id));

        /// <summary>
        /// Steps and variables are ignored, and the answer is wf-2's active version. The `!` is
        /// there because Detail sets Version on that path.
        /// </summary>
        public Task<WorkflowVersion> SaveStepsAsync(string id, IReadOnlyList<WorkflowStep> steps, IReadOnlyList<WorkflowVariable>? variables, CancellationToken cancellation = default) => Task.FromResult(DemoData.Detail("wf-2").Version!);

        /// <summary>
        /// Base state and overwrite are ignored. The new state's id equals GraphVersion.Id, the
        /// same id Detail's default case reports.
        /// </summary>
        public Task<WorkflowState> SaveGraphAsync(string id, WorkflowGraph graph, string? baseStateId, bool overwrite, CancellationToken cancellation = default) => Task.FromResult(new WorkflowState(DemoData.GraphVersion.Id));
        public Task<WorkflowScenario> PublishAsync(string id, CancellationToken cancellation = default) => Task.FromResult(DemoData.Scenarios[0]);
        public Task<WorkflowScenario> UnpublishAsync(string id, CancellationToken cancellation = default) => Task.FromResult(DemoData.Scenarios[0]);
        /// <summary>
        /// stateId is ignored, and the detail is rebuilt for id without the mode check.
        /// </summary>
        public Task<WorkflowDetail> RestoreAsync(string id, string stateId, CancellationToken cancellation = default) => Task.FromResult(DemoData.Detail(id));

        public Task<IReadOnlyList<WorkflowLibraryNode>> LibraryNodesAsync(CancellationToken cancellation = default) => DemoData.Answer(mode, DemoData.LibraryNodes);

        /// <summary>
        /// Every created node gets the id "node-new". The config passes through JsonSupport.Copy
        /// before it is stored.
        /// </summary>
        public Task<WorkflowLibraryNode> CreateLibraryNodeAsync(string kind, string title, JsonNode? config, CancellationToken cancellation = default) => Task.FromResult(new WorkflowLibraryNode("node-new", kind, title) { Config = JsonSupport.Copy(config) });

        /// <summary>
        /// Kind is always "action", whatever the stored node was.
        /// </summary>
        public Task<WorkflowLibraryNode> UpdateLibraryNodeAsync(string id, string title, JsonNode? config, CancellationToken cancellation = default) => Task.FromResult(new WorkflowLibraryNode(id, "action", title) { Config = JsonSupport.Copy(config) });

        public Task DeleteLibraryNodeAsync(string id, CancellationToken cancellation = default) => Task.CompletedTask;

        /// <summary>
        /// Filters are ignored; the full run list still follows the mode through Answer.
        /// </summary>
        public Task<IReadOnlyList<WorkflowRun>> RunsAsync(string id, WorkflowRunFilters filters, CancellationToken cancellation = default) => DemoData.Answer(mode, DemoData.Runs);

        /// <summary>
        /// Any run id opens the same failed-run card.
        /// </summary>
        public Task<WorkflowRunCard> RunAsync(string id, string runId, CancellationToken cancellation = default) => Task.FromResult(DemoData.RunCard);

        /// <summary>
        /// Any node of any run shows the failed review step. Start is Day(1, -5), the same instant
        /// as run-2, and finish is Day(1, -4.99), 0.01 h or 36 s later.
        /// </summary>
        public Task<WorkflowRunNodeCard> RunNodeAsync(string id, string runId, string nodeId, CancellationToken cancellation = default)
            => Task.FromResult(new WorkflowRunNodeCard("failed")
            {
                IsDetailed = true,
                StartedAt = DemoData.Day(1, -5),
                FinishedAt = DemoData.Day(1, -4.99),
                Tools = ["knowledge_search"],
                Failure = "База знаний недоступна (TOOL_FAILED)",
            });

        /// <summary>
        /// Only Empty is special-cased, so Failing mode still returns both triggers.
        /// </summary>
        public Task<IReadOnlyList<WorkflowTrigger>> TriggersAsync(string scenarioId, CancellationToken cancellation = default) => mode == DemoMode.Empty ? Task.FromResult<IReadOnlyList<WorkflowTrigger>>([]) : Task.FromResult(DemoData.Triggers);

        /// <summary>
        /// These ids are the ones the graph and legacy steps use for tools, plus "mcp:bitrix" for
        /// the corporate connection.
        /// </summary>
        public Task<IReadOnlyList<ResourceOption>> ToolsetsAsync(CancellationToken cancellation = default) => Task.FromResult<IReadOnlyList<ResourceOption>>(
        [
            new("web_research", "Поиск в интернете"),
            new("session_documents", "Документы чата"),
            new("mcp:bitrix", "Bitrix24 компании"),
        ]);

        /// <summary>
        /// The user option's id joins "skill:", UserId and skill-1's name, which is the same id the
        /// graph's review node uses.
        /// </summary>
        public Task<IReadOnlyList<ResourceOption>> PlannerSkillsAsync(CancellationToken cancellation = default) => Task.FromResult<IReadOnlyList<ResourceOption>>(
        [
            new("docx", "docx") { Source = "builtin" },
            new("xlsx", "xlsx") { Source = "builtin" },
            new("skill:user-1:razbor-dogovora", "Разбор договора") { Source = "user" },
        ]);

        public Task<IReadOnlyList<ResourceOption>> AgentsAsync(CancellationToken cancellation = default) => Task.FromResult<IReadOnlyList<ResourceOption>>(
        [
            new("agent-1", "Юрист по договорам"),
            new("agent-2", "Секретарь"),
        ]);

        public Task<IReadOnlyList<ResourceOption>> DocumentsAsync(CancellationToken cancellation = default) => Task.FromResult<IReadOnlyList<ResourceOption>>(
        [
            new("file-1", "Шаблон договора поставки.docx") { OwnerId = UserId },
        ]);

        /// <summary>
        /// kb-1 is the knowledge base the graph's review node references.
        /// </summary>
        public Task<IReadOnlyList<ResourceOption>> KnowledgeBasesAsync(CancellationToken cancellation = default) => Task.FromResult<IReadOnlyList<ResourceOption>>(
        [
            new("kb-1", "Регламенты"),
            new("kb-2", "Договоры 2026"),
        ]);
    }
}
