/*
 * Holds a fixed, cross-linked set of agents, triggers, runs, chats, catalogs, access grants and
 * bot connections as static read-only fields, plus a desktop that does nothing, so the agent
 * screens can be built from a known data set. Records point at each other by id: the lawyer agent
 * names project p1, model auto, version v2, and toolsets, skills and an integration that appear in
 * the catalog lists, and runs name chats from Chats. Every timestamp is derived from Now through
 * Time. Groups builds catalog summaries from the same agent instances on each call.
 */
using Zenvivia.Core;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Static field initializers run in textual order, so any field that reads another (LawyerDetail,
/// BotConnection, the Time calls) must stay below the fields it uses.
/// </summary>
internal static class AgentsDemo
{
    /// <summary>
    /// A fixed instant rather than the clock keeps every relative time identical between runs. It
    /// must stay first: if it moved below Triggers it would still be default(DateTimeOffset), the
    /// minimum value, and Time(20) subtracting 20 hours from it would throw, failing the whole type
    /// initializer.
    /// </summary>
    public static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_795_500_000);

    /// <summary>
    /// The id matches the UserId on the lawyer agent and on runs r1, r2 and r4, while r3 carries
    /// user-2.
    /// </summary>
    public static readonly SessionUser User = new("user-1", "maria@example.com", "Мария Орлова");

    /// <summary>
    /// Both bot channels are flagged as available, alongside the proactive and API features.
    /// </summary>
    public static readonly AgentCapabilities Capabilities = new()
    {
        Proactive = true,
        Api = true,
        Channels = new Dictionary<BotChannel, bool>
        {
            [BotChannel.Telegram] = true,
            [BotChannel.Max] = true,
        },
    };

    /// <summary>
    /// The first id, auto, is the one picked by the lawyer, secretary, support and researcher
    /// agents; only the analyst uses the second entry.
    /// </summary>
    public static readonly IReadOnlyList<ModelOption> Models =
    [
        new("auto", "Авто"),
        new("anthropic/claude-sonnet", "Claude Sonnet"),
        new("deepseek/deepseek-v4-pro", "DeepSeek V4 Pro"),
    ];

    /// <summary>
    /// The lawyer's ProjectId p1 resolves to the first entry.
    /// </summary>
    public static readonly IReadOnlyList<ProjectOption> Projects =
    [
        new("p1", "Договоры поставки"),
        new("p2", "Тендеры"),
    ];

    /// <summary>
    /// One instance is reused by LawyerDetail, BotConnection and the lawyer's catalog summary, so
    /// changing it changes all three.
    /// </summary>
    public static readonly ChannelBot TelegramBot = new(BotChannel.Telegram)
    {
        BotId = "7001",
        Username = "legal_helper_bot",
    };

    /// <summary>
    /// The most fully filled agent. Its Toolsets and SkillIds are ids from the Toolsets and Skills
    /// lists (recall, pptx and the two skill: entries stay unselected). Its integration id matches
    /// the jira entry in Integrations, and its CurrentVersionId v2 is the Versions entry flagged
    /// Current.
    /// </summary>
    public static readonly Agent Lawyer = new("a1", "ИИ Юрист")
    {
        UserId = "user-1",
        ProjectId = "p1",
        Slug = "ai-lawyer",
        Description = "Проверяет договоры и готовит сводки по юридическим вопросам.",
        Icon = "shield",
        Starters = ["Проверь договор поставки", "Найди риски в доверенности", "Подготовь сводку по изменениям в ГК"],
        Integrations = [new AgentIntegration("jira", IntegrationAccess.Write, IntegrationConnection.Corporate)],
        WorkflowMode = AgentWorkflowMode.Auto,
        Scope = AgentScope.Organization,
        Status = AgentStatus.Published,
        CurrentVersionId = "v2",
        Brief = "Ты корпоративный юрист. Проверяй договоры на риски, предлагай правки и ссылайся на нормы. Если данных не хватает — уточняй у владельца.",
        Notes = "Клиент просит выделять штрафные санкции отдельным блоком.",
        ModelId = "auto",
        Toolsets = ["web_research", "rag_v2", "session_documents"],
        SkillIds = ["docx", "pdf"],
        AllowWriteTools = true,
        MaxRunsPerDay = 48,
    };

    /// <summary>
    /// Sets only identity, scope and model, so every other property keeps the Agent defaults.
    /// </summary>
    public static readonly Agent Analyst = new("a2", "Аналитик продаж")
    {
        Slug = "sales-analyst",
        Description = "Сводки по продажам каждое утро.",
        Icon = "chart",
        Scope = AgentScope.Personal,
        ModelId = "anthropic/claude-sonnet",
    };

    /// <summary>
    /// Enabled = false gives the catalog a disabled agent; its Description keeps the default.
    /// </summary>
    public static readonly Agent Secretary = new("a3", "Секретарь")
    {
        Slug = "secretary",
        Icon = "calendar",
        Scope = AgentScope.Personal,
        Brief = "Ты личный секретарь. Веди календарь, напоминай о встречах и готовь повестку за день до каждой встречи.",
        ModelId = "auto",
        Enabled = false,
    };

    /// <summary>
    /// Published at v1; SupportDetail and Groups show it with use-level access and no edit rights.
    /// </summary>
    public static readonly Agent Support = new("a4", "Поддержка клиентов")
    {
        Slug = "support",
        Description = "Отвечает на вопросы клиентов по базе знаний и заводит обращения.",
        Icon = "headphone",
        Starters = ["Как оформить возврат?", "Где посмотреть статус заказа?"],
        Scope = AgentScope.Organization,
        Status = AgentStatus.Published,
        CurrentVersionId = "v1",
        ModelId = "auto",
    };

    /// <summary>
    /// Platform scope; Groups lists it under the System catalog.
    /// </summary>
    public static readonly Agent Researcher = new("a5", "Исследователь")
    {
        Slug = "researcher",
        Description = "Ищет источники в интернете и собирает обзор с выводами.",
        Icon = "search-normal",
        Scope = AgentScope.Platform,
        Status = AgentStatus.Published,
        CurrentVersionId = "v1",
        ModelId = "auto",
    };

    /// <summary>
    /// Covers three trigger kinds: two message triggers, a cron and a disabled heartbeat with a
    /// 120-minute interval. On the cron entry, LastRunAt = Time(20) is twenty hours before Now and
    /// NextRunAt = Time(-4) four hours after it. The cron's name equals run r1's TriggerName, and
    /// the heartbeat's ScenarioId w1 is run r3's workflow.
    /// </summary>
    public static readonly IReadOnlyList<AgentTrigger> Triggers =
    [
        new("t1", AgentChannel.Telegram, TriggerKind.Message) { Timezone = "Europe/Moscow" },
        new("t2", AgentChannel.Max, TriggerKind.Message) { Timezone = "Europe/Moscow" },
        new("t3", AgentChannel.Telegram, TriggerKind.Cron)
        {
            Name = "Утренняя сводка",
            Cron = "0 9 * * 1-5",
            Timezone = "Europe/Moscow",
            Task = "Собери сводку по новым договорам за сутки.",
            LastRunAt = Time(20),
            NextRunAt = Time(-4),
            LastStatus = "done",
        },
        new("t4", AgentChannel.Max, TriggerKind.Heartbeat)
        {
            Name = "Просроченные согласования",
            Enabled = false,
            IntervalMinutes = 120,
            Timezone = "Europe/Moscow",
            Action = "workflow",
            ScenarioId = "w1",
            LastRunAt = Time(50),
            LastStatus = "no_action",
        },
    ];

    /// <summary>
    /// Holds the same Triggers list instance rather than a copy. Its single peer has ChatId c2, the
    /// chat run r2 also points to.
    /// </summary>
    public static readonly AgentDetail LawyerDetail = new(Lawyer)
    {
        Bots = [TelegramBot],
        Triggers = Triggers,
        Peers =
        [
            new ChannelPeer(101L) { Username = "maria_orlova", DisplayName = "Мария Орлова", Role = PeerRole.Owner, ChatId = "c2" },
        ],
        ScheduleText = "по будням в 09:00",
        Level = AgentLevel.Owner,
        CanEdit = true,
    };

    /// <summary>
    /// Its bot list is the same instance that the Shared summary in Groups reuses.
    /// </summary>
    public static readonly AgentDetail SupportDetail = new(Support)
    {
        Bots = [new ChannelBot(BotChannel.Telegram) { BotId = "7002", Username = "support_demo_bot" }],
        Level = AgentLevel.Use,
        CanEdit = false,
        OwnerName = "Илья Смирнов",
    };

    /// <summary>
    /// Groups reads these by index: Runs[0] (cron, done) becomes the lawyer's LastRun and Runs[2]
    /// (failed heartbeat) the analyst's, so reordering changes those summaries. r3 has no ChatId
    /// but an Error; r4 arrives through the API with an ExternalUser and no chat.
    /// </summary>
    public static readonly IReadOnlyList<AgentRun> Runs =
    [
        new("r1")
        {
            UserId = "user-1",
            Trigger = "cron",
            Status = "done",
            ChatId = "c3",
            Summary = "Сводка по трём новым договорам отправлена.",
            StartedAt = Time(20),
            TriggerName = "Утренняя сводка",
            Channel = AgentChannel.Telegram,
            Route = "plan",
        },
        new("r2")
        {
            UserId = "user-1",
            Trigger = "message",
            Status = "awaiting_user",
            ChatId = "c2",
            Summary = "Нужен номер договора, чтобы продолжить.",
            StartedAt = Time(5),
            Channel = AgentChannel.Max,
            Route = "chat",
        },
        new("r3")
        {
            UserId = "user-2",
            Trigger = "heartbeat",
            Status = "failed",
            Error = "Сервис согласований не ответил за 30 секунд.",
            StartedAt = Time(50),
            TriggerName = "Просроченные согласования",
            Channel = AgentChannel.Max,
            Route = "workflow",
            Workflow = new RunWorkflow("w1", "Проверка договора", 3),
        },
        new("r4")
        {
            UserId = "user-1",
            Trigger = "api",
            Status = "no_action",
            StartedAt = Time(47),
            Channel = AgentChannel.Api,
            Route = "chat",
            ExternalUser = "crm-user-204",
        },
    ];

    /// <summary>
    /// c2 and c3 are the chats runs r2 and r1 name, and c3 is the only one marked Scheduled, like
    /// the cron run r1. Updates are 2, 5, 20 and 47 hours before Now, newest first.
    /// </summary>
    public static readonly IReadOnlyList<AgentChat> Chats =
    [
        new("c1")
        {
            Title = "Проверка договора поставки № 14",
            UpdatedAt = Time(2),
            Channel = AgentChannel.Telegram,
        },
        new("c2")
        {
            Title = "Telegram · Мария Орлова",
            UpdatedAt = Time(5),
            Channel = AgentChannel.Max,
        },
        new("c3")
        {
            Title = "Журнал · ИИ Юрист",
            UpdatedAt = Time(20),
            Channel = AgentChannel.Telegram,
            Scheduled = true,
        },
        new("c4")
        {
            Title = "API",
            UpdatedAt = Time(47),
            Channel = AgentChannel.Api,
        },
    ];

    /// <summary>
    /// The first two entries use their id as display name; recall is the one toolset the lawyer
    /// does not select.
    /// </summary>
    public static readonly IReadOnlyList<Toolset> Toolsets =
    [
        new("web_research", "web_research", "Поиск актуальной информации в интернете и чтение веб-страницы по адресу."),
        new("rag_v2", "rag_v2", "Агентный поиск по базам знаний: личным и командным."),
        new("session_documents", "Документы чата", "Доступ к документам, приложенным к сообщениям этого чата."),
        new("recall", "Память переписки", "Поиск по истории переписки текущего чата."),
    ];

    /// <summary>
    /// The last two ids carry a skill: prefix with user-1 embedded; the lawyer selects only docx
    /// and pdf.
    /// </summary>
    public static readonly IReadOnlyList<AgentSkill> Skills =
    [
        new("docx", "docx", "Создание и правка документов Word: отчёты, письма, шаблоны с оглавлением и таблицами."),
        new("pdf", "pdf", "Чтение и сборка PDF: извлечение текста и таблиц, объединение, формы."),
        new("pptx", "pptx", "Презентации PowerPoint: создание, разбор и правка слайдов."),
        new("skill:user-1:contracts", "Проверка договоров", "Чек-лист проверки договора поставки на риски."),
        new("skill:user-1:crm:leads", "leads", "Скилл плагина CRM."),
    ];

    public static readonly IReadOnlyList<PluginOption> Plugins =
    [
        new("plugin-crm", "crm", "CRM", "Сделки, контакты и воронка продаж."),
    ];

    /// <summary>
    /// The second account plugin is disabled and is the only one with a Description.
    /// </summary>
    public static readonly IReadOnlyList<AccountPlugin> AccountPlugins =
    [
        new("pl-1", "crm") { DisplayName = "CRM" },
        new("pl-2", "docs") { DisplayName = "Документооборот", Description = "Согласование документов.", Enabled = false },
    ];

    /// <summary>
    /// The jira entry's IntegrationId and corporate connection match the lawyer's AgentIntegration;
    /// the other entry uses a user connection.
    /// </summary>
    public static readonly IReadOnlyList<IntegrationOption> Integrations =
    [
        new("mcp:jira") { Title = "Jira", Description = "Задачи и проекты команды.", IntegrationId = "jira", Connection = IntegrationConnection.Corporate },
        new("mcp:user-1:gmail") { Title = "Почта", Description = "Личный почтовый ящик.", IntegrationId = "gmail", Connection = IntegrationConnection.User },
    ];

    /// <summary>
    /// Enabled but left with status needs_auth.
    /// </summary>
    public static readonly IReadOnlyList<AccountIntegration> AccountIntegrations =
    [
        new AccountIntegration("notion", "Notion") { Enabled = true, Status = "needs_auth" },
    ];

    /// <summary>
    /// Each later option differs from w1 by a flag: w2 is unpublished, and w3 is not owned and
    /// carries an owner name.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowOption> WorkflowOptions =
    [
        new("w1", "Проверка договора") { Description = "Проверяет договор поставки на риски." },
        new("w2", "Согласование счёта") { Description = "Сверяет счёт с договором.", Published = false },
        new("w3", "Отчёт по тендеру") { Description = "Собирает отчёт по тендеру.", Own = false, OwnerName = "Илья Смирнов" },
    ];

    /// <summary>
    /// w1 is pinned to version 3, the number run r3 records for its workflow. w2 is bound but
    /// unavailable with reason not_published, matching its unpublished WorkflowOptions entry.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowBinding> Bindings =
    [
        new("w1", "Проверка договора")
        {
            Description = "Проверяет договор поставки на риски.",
            WhenToUse = "При проверке договора поставки на риски",
            PinnedVersionId = "wv3",
            PinnedVersion = 3,
        },
        new("w2", "Согласование счёта") { Enabled = false, Published = false, Available = false, Reason = "not_published" },
    ];

    /// <summary>
    /// Scope and Status repeat the lawyer agent's values.
    /// </summary>
    public static readonly AgentAccess Access = new()
    {
        OwnerName = "Мария Орлова",
        Grants =
        [
            new AgentGrant("user", "u2", "Илья Смирнов", "editor"),
            new AgentGrant("company", "c1", "Юридический отдел", "use"),
        ],
        Scope = AgentScope.Organization,
        Status = AgentStatus.Published,
        CanManage = true,
        CanOpenToOrganization = true,
    };

    /// <summary>
    /// u2 and c1 already appear in Access.Grants; u3 does not.
    /// </summary>
    public static readonly IReadOnlyList<AccessCandidate> Candidates =
    [
        new("user", "u2", "Илья Смирнов", "ilya@example.com"),
        new("user", "u3", "Анна Белова", "anna@example.com"),
        new("company", "c1", "Юридический отдел", "Команда"),
    ];

    /// <summary>
    /// Listed newest first; only v2 is Current, matching the lawyer's CurrentVersionId.
    /// </summary>
    public static readonly IReadOnlyList<AgentVersion> Versions =
    [
        new AgentVersion("v2", 2) { Summary = "Добавил проверку доверенностей и новый воркфлоу.", CreatedByName = "Мария Орлова", CreatedAt = Time(30), Current = true },
        new AgentVersion("v1", 1) { CreatedByName = "Мария Орлова", CreatedAt = Time(300) },
    ];

    /// <summary>
    /// k2 sets no Name and no LastUsedAt, so both keep their defaults.
    /// </summary>
    public static readonly IReadOnlyList<AgentApiKey> Keys =
    [
        new AgentApiKey("k1") { Name = "CRM", Prefix = "nk_agent_4f2a", CreatedAt = Time(200), LastUsedAt = Time(3) },
        new AgentApiKey("k2") { Prefix = "nk_agent_91bc", CreatedAt = Time(40) },
    ];

    /// <summary>
    /// Wraps the shared TelegramBot. One peer is marked IsRevoked, one has a negative id, and none
    /// carries a ChatId.
    /// </summary>
    public static readonly BotConnection BotConnection = new(TelegramBot)
    {
        Peers =
        [
            new ChannelPeer(101L) { Username = "maria_orlova", DisplayName = "Мария Орлова", Role = PeerRole.Owner },
            new ChannelPeer(-500L) { DisplayName = "Отдел закупок", Role = PeerRole.Allowed },
            new ChannelPeer(102L) { Username = "ilya_s", DisplayName = "Илья Смирнов", Role = PeerRole.Allowed, IsRevoked = true },
        ],
    };

    /// <summary>
    /// contract is the only required field; depth offers fixed options, and emails sets Type to
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowRunField> RunFields =
    [
        new("contract")
        {
            Label = "Номер договора",
            Description = "Договор, по которому идёт проверка.",
            Required = true,
        },
        new("depth") { Label = "Глубина проверки", Options = ["Быстрая", "Полная"] },
        new("emails") { Type = "list", Label = "Кому отправить итог" },
    ];

    /// <summary>
    /// Negative input moves forward in time: Time(2) is two hours before Now, Time(-4) four hours
    /// after it.
    /// </summary>
    public static DateTimeOffset Time(double hoursAgo) => Now.AddHours(-hoursAgo);

    /// <summary>
    /// Builds a new dictionary and new summaries on every call, but they wrap the shared static
    /// agents, bots and runs. Every scope is already Loaded: three agents under Mine, one under
    /// Shared, one under System. TimedTriggers is set directly, not counted from Triggers.
    /// </summary>
    public static Dictionary<AgentCatalogScope, Loadable<IReadOnlyList<AgentSummary>>> Groups()
    {
        return new Dictionary<AgentCatalogScope, Loadable<IReadOnlyList<AgentSummary>>>
        {
            [AgentCatalogScope.Mine] = Loadable<IReadOnlyList<AgentSummary>>.Loaded(
            [
                new(Lawyer)
                {
                    Bots = [TelegramBot],
                    LastRun = Runs[0],
                    ScheduleText = "по будням в 09:00",
                    TimedTriggers = 1,
                    Level = AgentLevel.Owner,
                    CanEdit = true,
                },
                new(Analyst)
                {
                    Bots = [new ChannelBot(BotChannel.Max)
                    {
                        // Error status plus LastError gives the analyst a failing bot in the
                        // catalog.
                        BotId = "88",
                        Username = "sales_bot",
                        Status = BotStatus.Error,
                        LastError = "Токен отозван",
                    }],
                    LastRun = Runs[2],
                    TimedTriggers = 2,
                    Level = AgentLevel.Owner,
                    CanEdit = true,
                },
                new(Secretary) { Level = AgentLevel.Owner, CanEdit = true },
            ]),
            [AgentCatalogScope.Shared] = Loadable<IReadOnlyList<AgentSummary>>.Loaded(
            [
                new AgentSummary(Support)
                {
                    Bots = SupportDetail.Bots,
                    Level = AgentLevel.Use,
                    CanEdit = false,
                    OwnerName = "Илья Смирнов",
                },
            ]),
            [AgentCatalogScope.System] = Loadable<IReadOnlyList<AgentSummary>>.Loaded(
            [
                new AgentSummary(Researcher)
                {
                    Level = AgentLevel.Use,
                    CanEdit = false,
                },
            ]),
        };
    }
}

/// <summary>
/// Implements IAgentsDesktop with no effect: copying completes at once, links are ignored, and the
/// picker returns null. Instance is one shared object.
/// </summary>
internal sealed class NoDesktop : IAgentsDesktop
{
    public static readonly NoDesktop Instance = new();

    public Task CopyAsync(string text) => Task.CompletedTask;

    public void OpenLink(string url) { }

    public Task<PickedFile?> PickFileAsync() => Task.FromResult<PickedFile?>(null);
}
