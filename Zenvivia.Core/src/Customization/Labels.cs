/*
 * Supplies the user-facing Russian text for integration settings and turns connection bindings to
 * and from JSON. IntegrationHelp builds HelpTopic records: CabinetToken chooses a step list by
 * connection kind on each call, while the folder, API-key and authorized-key topics are built once
 * as static fields. IsCloudAuthorizedKey checks a pasted value against the shape that the CloudKey
 * steps ask the user to paste. ToolLabels maps a connection kind to a table of tool-name-to-label
 * pairs, and some kinds share one table. PluginBinding reads a kind-tagged JSON object into one of
 * two nested records and writes it back with the same field names, so FromJson and Json must stay
 * in agreement on those names.
 */
namespace Zenvivia.Core.Customization;

using System.Text.Json.Nodes;

/// <summary>
/// Справка к полю подключения: заголовок, шаги и необязательная ссылка на инструкцию.
/// </summary>
public sealed record HelpTopic(
    string Title,
    IReadOnlyList<string> Steps,
    string? LinkTitle = null,
    string? LinkUrl = null
)
{
    /// <summary>
    /// This explicitly declared property shadows the positional parameter, so the record stores
    /// what Values.List returns for the argument rather than the argument itself. A with-expression
    /// that sets Steps assigns through init directly and does not pass through Values.List.
    /// </summary>
    public IReadOnlyList<string> Steps { get; init; } = Values.List(Steps);
}

/// <summary>
/// Подсказки о том, где и как получить токен или ключ для полей подключения интеграций.
/// </summary>
public static class IntegrationHelp
{
    /// <summary>
    /// Шаги получения личного токена в кабинете Google MCP или Яндекс 360 MCP; для других
    /// видов подключения null. Ссылка на кабинет даётся, только если известен его адрес.
    /// </summary>
    public static HelpTopic? CabinetToken(string kind, string? cabinetUrl)
    {
        // kind is matched as an exact, case-sensitive string, and only google_workspace and
        // yandex_360 have step lists. Each arm yields the name used as link text together with its
        // steps. The cast in the fallback arm types its second element so that all arms share one
        // tuple type. The null array it produces is the signal checked below.
        var (cabinetName, chosen) = kind switch
        {
            "google_workspace" => ("кабинет Google MCP", new[]
            {
                "Нажмите «Войти через Google» и войдите рабочим аккаунтом своей организации. Личные Gmail-аккаунты не подходят.",
                "Отметьте нужные сервисы, выберите для каждого «Только чтение» или «Чтение и запись» и нажмите «Сохранить доступ».",
                "В блоке «Адрес сервера и личный токен» задайте название и срок, нажмите «Создать токен» и скопируйте его. Повторно токен не показывается.",
                "Вставьте в это поле только сам токен, без слова Bearer и пробелов.",
            }),
            "yandex_360" => ("кабинет Яндекс 360 MCP", new[]
            {
                "Нажмите «Войти через Яндекс» и войдите личным Яндекс ID или аккаунтом Яндекс 360 для бизнеса.",
                "Отметьте нужные сервисы и нажмите «Сохранить доступ». Телемост включается в своём разделе кабинета отдельно.",
                "Для Календаря создайте в Яндекс ID пароль приложения типа «Календарь» и введите его в кабинете, а не здесь. Новый пароль иногда начинает работать через 2–3 часа.",
                "В блоке «Адрес сервера и личный токен» задайте название и срок, нажмите «Создать токен» и скопируйте его. Повторно токен не показывается.",
                "Вставьте в это поле только сам токен, без слова Bearer и пробелов.",
            }),
            _ => (null, null as string[]),
        };
        // Any other kind gets no help topic instead of an empty one. This includes google_native
        // and yandex_native, which ToolLabels does know.
        if (chosen is null)
            return null;

        // The link title depends on cabinetUrl, not on the kind. With no URL, both LinkTitle and
        // LinkUrl stay null, so a consumer never gets a link name without an address. For example,
        // CabinetToken("yandex_360", null) yields a topic with five steps and no link, and the
        // google_workspace kind yields four steps.
        return new HelpTopic(
            Title: "Как получить токен",
            Steps: chosen,
            LinkTitle: cabinetUrl is null ? null : cabinetName,
            LinkUrl: cabinetUrl);
    }

    /// <summary>
    /// Returns true only when the trimmed input is a JSON object whose id, service_account_id and
    /// private_key fields each yield a string with at least one non-whitespace character. value
    /// must not be null, because Trim is called on it directly.
    /// </summary>
    public static bool IsCloudAuthorizedKey(string value)
    {
        // Surrounding whitespace is removed first, so a key pasted with a trailing newline or
        // leading spaces is parsed the same way.
        JsonNode? json = Json.Parse(value.Trim());
        // A parsed array or scalar, or a null parse result, is rejected here with false.
        if (json is not JsonObject fields)
            return false;
        // If Json.Str gives null for a field, the lifted comparison null > 0 is false, so a
        // missing field counts the same as a blank one. All stops at the first failing field.
        // Example: {"id":"a","service_account_id":"b","private_key":"  "} returns false because
        // the key trims to length 0. Extra fields in the object do not matter.
        return new[] { "id", "service_account_id", "private_key" }
            .All(key => Json.Str(Json.At(fields, key))?.Trim().Length > 0);
    }

    /// <summary>
    /// A static topic with a fixed link, unlike CabinetToken, whose link depends on the URL the
    /// caller passes.
    /// </summary>
    public static readonly HelpTopic Folder = new(
        Title: "Где найти ID каталога",
        Steps: new[]
        {
            "В консоли Yandex Cloud откройте каталог сервисного аккаунта: ID показан на дашборде над названием каталога.",
            "Или откройте меню справа от названия каталога → «Информация о каталоге» и скопируйте «Идентификатор каталога».",
        },
        LinkTitle: "инструкцию Yandex Cloud по ID каталога",
        LinkUrl: "https://yandex.cloud/ru/docs/resource-manager/operations/folder/get-id");

    // Search API и Cloud MCP разведены: у Search API API-ключ, у Cloud MCP авторизованный
    // ключ с тремя полями.
    public static readonly HelpTopic SearchApiKey = new(
        Title: "Как получить API-ключ",
        Steps: new[]
        {
            "В консоли Yandex Cloud (console.yandex.cloud) выберите каталог, в котором подключён Search API.",
            "В разделе «Identity and Access Management» → «Сервисные аккаунты» создайте сервисный аккаунт и назначьте ему в этом каталоге роль search-api.webSearch.user.",
            "Откройте сервисный аккаунт, нажмите «Создать новый ключ» → «Создать API-ключ» и в поле «Область действия» выберите yc.search-api.execute.",
            "Скопируйте секретный ключ: после закрытия окна он больше не показывается. Вставьте его в это поле без пробелов.",
        },
        LinkTitle: "инструкцию Yandex Cloud по API-ключам",
        LinkUrl: "https://yandex.cloud/ru/docs/iam/operations/authentication/manage-api-keys");

    /// <summary>
    /// Its last step tells the user to paste the whole downloaded JSON file. That pasted text is
    /// the input IsCloudAuthorizedKey validates for the three required fields.
    /// </summary>
    public static readonly HelpTopic CloudKey = new(
        Title: "Как получить авторизованный ключ",
        Steps: new[]
        {
            "В консоли Yandex Cloud (console.yandex.cloud) выберите каталог, к которому нужен доступ, и в разделе «Identity and Access Management» → «Сервисные аккаунты» создайте сервисный аккаунт.",
            "На вкладке «Права доступа» каталога назначьте ему только роли на чтение: viewer или отдельные compute.auditor, mdb.auditor, storage.configViewer, functions.auditor, iam.auditor, monitoring.viewer, logging.reader. Роль editor и выше не давайте.",
            "Откройте сервисный аккаунт, нажмите «Создать новый ключ» → «Создать авторизованный ключ», затем «Создать» и «Скачать файл с ключами».",
            "Откройте скачанный JSON-файл и вставьте в это поле его содержимое целиком.",
        },
        LinkTitle: "инструкцию Yandex Cloud по сервисным аккаунтам",
        LinkUrl: "https://yandex.cloud/ru/docs/iam/operations/sa/create");
}

/// <summary>
/// Понятные человеку названия инструментов интеграций, сгруппированные по виду подключения.
/// </summary>
public static class ToolLabels
{
    /// <summary>
    /// Each table maps a tool name to its display label, using the default Dictionary comparer,
    /// which is ordinal and case-sensitive. Because these initializers use the indexer, a repeated
    /// key would silently replace the earlier label instead of throwing. ByKind points both
    /// google_native and google_workspace at this one instance.
    /// </summary>
    static readonly Dictionary<string, string> Google = new()
    {
        ["google_connection_status"] = "Статус подключения",
        ["google_connection_check"] = "Проверка подключения",
        ["google_api_catalog"] = "Список доступных операций Google",
        ["google_api_read"] = "Чтение данных из сервисов Google",
        ["google_api_call"] = "Изменение данных в сервисе Google",
        ["google_api_batch"] = "Несколько изменений в сервисах Google за раз",
        ["google_api_upload"] = "Загрузка файла на Google Диск",
        ["google_operation_status"] = "Результат выполненного изменения",
        ["google_file_read"] = "Чтение файла с Диска или вложения из Gmail",
        ["google_gmail_create_draft"] = "Черновик письма в Gmail",
        ["google_gmail_send"] = "Отправка письма из Gmail",
    };

    /// <summary>
    /// ByKind shares this table between yandex_native and yandex_360, so one edit here changes the
    /// labels for both kinds.
    /// </summary>
    static readonly Dictionary<string, string> Yandex360 = new()
    {
        ["yandex_connection_check"] = "Проверка подключения",
        ["yandex_connection_status"] = "Статус подключения",
        ["yandex_api_catalog"] = "Список доступных операций Яндекс 360",
        ["yandex_api_read"] = "Чтение данных из сервисов Яндекс 360",
        ["yandex_api_call"] = "Изменение данных в сервисе Яндекс 360",
        ["yandex_api_batch"] = "Несколько изменений в сервисах Яндекс 360 за раз",
        ["yandex_operation_status"] = "Результат выполненного изменения",
        ["yandex_telemost_create_meeting"] = "Создание встречи в Телемосте",
        ["yandex_telemost_get_meeting"] = "Сведения о встрече в Телемосте",
    };

    /// <summary>
    /// Most labels repeat a section prefix before the colon. A few entries carry a standalone label
    /// without a section, such as bitrix_transition_status, bitrix_interaction_history and
    /// bitrix_list_absences.
    /// </summary>
    static readonly Dictionary<string, string> Bitrix = new()
    {
        ["bitrix_server_info"] = "Сведения о сервере интеграции",
        ["bitrix_connection_check"] = "Проверка подключения",
        ["bitrix_portal_capabilities"] = "Что доступно на портале",
        ["bitrix_crm_schema"] = "CRM: поля и направления",
        ["bitrix_crm_stages"] = "CRM: стадии воронки",
        ["bitrix_smart_processes"] = "CRM: смарт-процессы",
        ["bitrix_crm_query_schema"] = "CRM: поля для поиска",
        ["bitrix_search_crm"] = "CRM: поиск записей по названию",
        ["bitrix_list_crm"] = "CRM: список записей",
        ["bitrix_get_crm"] = "CRM: карточка записи",
        ["bitrix_get_document_requisites"] = "CRM: реквизиты документа",
        ["bitrix_crm_summary"] = "CRM: количество и суммы",
        ["bitrix_crm_write_schema"] = "CRM: поля для изменения",
        ["bitrix_create_crm"] = "CRM: создание записи",
        ["bitrix_update_crm"] = "CRM: изменение записи",
        ["bitrix_crm_operation_status"] = "CRM: результат изменения",
        ["bitrix_crm_stage_options"] = "CRM: доступные стадии записи",
        ["bitrix_transition_crm_stage"] = "CRM: перевод на другую стадию",
        ["bitrix_list_timeline_activities"] = "CRM: события в таймлайне карточки",
        ["bitrix_activity_schema"] = "Дела CRM: поля для поиска",
        ["bitrix_list_activities"] = "Дела CRM: список",
        ["bitrix_get_activity"] = "Дела CRM: карточка дела",
        ["bitrix_overdue_activities"] = "Дела CRM: просроченные",
        ["bitrix_create_activity"] = "Дела CRM: создание напоминания",
        ["bitrix_update_activity"] = "Дела CRM: изменение напоминания",
        ["bitrix_activity_operation_status"] = "Дела CRM: результат изменения",
        ["bitrix_history_schema"] = "История взаимодействий: поля для поиска",
        ["bitrix_interaction_history"] = "История взаимодействий с клиентом",
        ["bitrix_search_tasks"] = "Задачи: поиск по названию",
        ["bitrix_list_tasks"] = "Задачи: список",
        ["bitrix_get_task"] = "Задачи: карточка задачи",
        ["bitrix_task_schema"] = "Задачи: поля для поиска",
        ["bitrix_task_summary"] = "Задачи: количество и просрочка",
        ["bitrix_create_task"] = "Задачи: создание",
        ["bitrix_update_task"] = "Задачи: изменение",
        ["bitrix_task_operation_status"] = "Задачи: результат изменения",
        ["bitrix_task_actions"] = "Задачи: доступные действия",
        ["bitrix_transition_task"] = "Задачи: смена статуса",
        ["bitrix_transition_status"] = "Результат смены статуса или стадии",
        ["bitrix_project_schema"] = "Проекты: поля для поиска",
        ["bitrix_list_projects"] = "Проекты: список",
        ["bitrix_search_projects"] = "Проекты: поиск по названию",
        ["bitrix_get_project"] = "Проекты: карточка проекта",
        ["bitrix_project_members"] = "Проекты: участники",
        ["bitrix_project_tasks"] = "Проекты: задачи проекта",
        ["bitrix_project_summary"] = "Проекты: количество задач и просрочка",
        ["bitrix_create_project"] = "Проекты: создание",
        ["bitrix_update_project"] = "Проекты: изменение",
        ["bitrix_project_operation_status"] = "Проекты: результат изменения",
        ["bitrix_discovery_schema"] = "Связанные записи и файлы: поля для поиска",
        ["bitrix_related_records"] = "Связанные записи и задачи",
        ["bitrix_list_files"] = "Файлы: поиск в карточках и задачах",
        ["bitrix_read_file"] = "Файлы: чтение файла",
        ["bitrix_attach_file"] = "Файлы: прикрепление файла",
        ["bitrix_attachment_status"] = "Файлы: результат прикрепления",
        ["bitrix_search_users"] = "Сотрудники: поиск",
        ["bitrix_user_schema"] = "Сотрудники: поля для поиска",
        ["bitrix_list_users"] = "Сотрудники: список",
        ["bitrix_department_schema"] = "Отделы: поля для поиска",
        ["bitrix_list_departments"] = "Отделы: список",
        ["bitrix_list_absences"] = "Отсутствия сотрудников за период",
    };

    /// <summary>
    /// Account tools carry a telegram_ prefix, which keeps them apart from the unprefixed bot tool
    /// names in the next table.
    /// </summary>
    static readonly Dictionary<string, string> TelegramAccount = new()
    {
        ["telegram_connection_check"] = "Проверка подключения",
        ["telegram_connection_status"] = "Статус подключения",
        ["telegram_list_folders"] = "Папки чатов",
        ["telegram_list_chats"] = "Список чатов",
        ["telegram_search_messages"] = "Поиск по сообщениям",
        ["telegram_get_messages"] = "Чтение сообщений чата",
        ["telegram_send_message"] = "Отправка сообщения",
        ["telegram_send_file"] = "Отправка файла",
        ["telegram_forward_messages"] = "Пересылка сообщений",
        ["telegram_edit_message"] = "Изменение своего сообщения",
        ["telegram_delete_messages"] = "Удаление своих сообщений",
    };

    /// <summary>
    /// These keys have no kind prefix, so names like send_message or get_file only identify a tool
    /// after this table has been chosen through ByKind.
    /// </summary>
    static readonly Dictionary<string, string> TelegramBot = new()
    {
        ["get_me"] = "Сведения о боте",
        ["get_updates"] = "Новые сообщения боту",
        ["get_chat"] = "Сведения о чате",
        ["get_chat_member"] = "Сведения об участнике чата",
        ["get_chat_administrators"] = "Администраторы чата",
        ["get_chat_member_count"] = "Число участников чата",
        ["send_message"] = "Отправка сообщения",
        ["edit_message_text"] = "Изменение сообщения",
        ["delete_message"] = "Удаление сообщения",
        ["forward_message"] = "Пересылка сообщения",
        ["pin_chat_message"] = "Закрепление сообщения",
        ["send_media"] = "Отправка фото, видео или файла",
        ["get_file"] = "Сведения о файле",
        ["download_file"] = "Скачивание файла",
        ["set_webhook"] = "Настройка вебхука",
        ["delete_webhook"] = "Удаление вебхука",
        ["get_webhook_info"] = "Сведения о вебхуке",
        ["set_my_commands"] = "Настройка команд бота",
        ["get_my_commands"] = "Список команд бота",
        ["delete_my_commands"] = "Удаление команд бота",
    };

    /// <summary>
    /// These keys are unprefixed as well, so a lookup has to go through the fns entry of ByKind
    /// rather than search across tables.
    /// </summary>
    static readonly Dictionary<string, string> Fns = new()
    {
        ["search_companies"] = "Поиск компаний и ИП",
        ["get_company"] = "Выписка ЕГРЮЛ или ЕГРИП",
        ["check_company"] = "Проверка контрагента",
        ["get_financial_statements"] = "Бухгалтерская отчётность",
        ["get_api_usage"] = "Остаток запросов к сервису",
    };

    /// <summary>
    /// A tool name missing from a table has no entry. Indexing the dictionary with it throws
    /// KeyNotFoundException instead of returning a fallback label.
    /// </summary>
    static readonly Dictionary<string, string> ConsultantPlus = new()
    {
        ["consultant_search"] = "Поиск документов",
        ["consultant_get_document_info"] = "Карточка документа",
        ["consultant_get_document_text"] = "Полный текст документа",
    };

    /// <summary>
    /// Unprefixed get_report lives here while YandexDirect uses direct_get_report, which is another
    /// reason lookups go by kind. The logs_ entries label the stages of a raw-data export:
    /// evaluate, create, status, download and clean.
    /// </summary>
    static readonly Dictionary<string, string> YandexMetrika = new()
    {
        ["list_counters"] = "Список счётчиков",
        ["get_counter"] = "Сведения о счётчике",
        ["get_report"] = "Отчёт",
        ["get_report_by_time"] = "Отчёт по времени",
        ["get_report_drilldown"] = "Отчёт с детализацией",
        ["compare_periods"] = "Сравнение периодов",
        ["get_preset_report"] = "Готовый отчёт",
        ["list_goals"] = "Цели",
        ["list_segments"] = "Сегменты",
        ["list_filters"] = "Фильтры",
        ["logs_evaluate"] = "Сырые данные: оценка выгрузки",
        ["logs_create"] = "Сырые данные: запрос выгрузки",
        ["logs_status"] = "Сырые данные: статус выгрузки",
        ["logs_download"] = "Сырые данные: скачивание выгрузки",
        ["logs_clean"] = "Сырые данные: удаление выгрузки",
    };

    /// <summary>
    /// Read tools use the direct_get_ prefix. The entries from direct_set_keyword_bids onward are
    /// labelled as changes to campaigns, bids or phrases.
    /// </summary>
    static readonly Dictionary<string, string> YandexDirect = new()
    {
        ["direct_get_campaigns"] = "Кампании",
        ["direct_get_ad_groups"] = "Группы объявлений",
        ["direct_get_ads"] = "Объявления",
        ["direct_get_keywords"] = "Ключевые фразы",
        ["direct_get_keyword_bids"] = "Ставки по ключевым фразам",
        ["direct_get_negative_keywords"] = "Минус-фразы",
        ["direct_get_negative_keyword_shared_sets"] = "Наборы минус-фраз",
        ["direct_get_retargeting_lists"] = "Условия ретаргетинга",
        ["direct_get_audience_targets"] = "Таргетинг по аудиториям",
        ["direct_get_report"] = "Статистика",
        ["direct_get_balance"] = "Баланс",
        ["direct_get_agency_clients"] = "Клиенты агентства",
        ["direct_set_keyword_bids"] = "Изменение ставок",
        ["direct_update_campaign_budget"] = "Изменение бюджета кампании",
        ["direct_update_campaign_strategy"] = "Изменение стратегии кампании",
        ["direct_set_campaigns_state"] = "Запуск и остановка кампаний",
        ["direct_add_keywords"] = "Добавление ключевых фраз",
        ["direct_update_negative_keywords"] = "Изменение минус-фраз",
    };

    /// <summary>
    /// Two key families share this one kind: webmaster_ tools and wordstat_ tools. The wordstat_
    /// tools are marked by a Wordstat: prefix in their labels.
    /// </summary>
    static readonly Dictionary<string, string> YandexWebmaster = new()
    {
        ["webmaster_list_sites"] = "Сайты",
        ["webmaster_site_summary"] = "Сводка по сайту",
        ["webmaster_search_queries"] = "Поисковые запросы",
        ["webmaster_search_query_history"] = "История поискового запроса",
        ["webmaster_diagnostics"] = "Проблемы сайта",
        ["webmaster_indexing_history"] = "История индексирования",
        ["webmaster_page_samples"] = "Страницы в поиске",
        ["webmaster_external_links"] = "Внешние ссылки",
        ["webmaster_broken_internal_links"] = "Битые внутренние ссылки",
        ["webmaster_sqi_history"] = "История ИКС",
        ["webmaster_sitemaps"] = "Файлы Sitemap",
        ["webmaster_important_urls"] = "Важные страницы",
        ["wordstat_top_requests"] = "Wordstat: популярные запросы",
        ["wordstat_frequency"] = "Wordstat: частотность запроса",
        ["wordstat_dynamics"] = "Wordstat: динамика запроса",
        ["wordstat_regions"] = "Wordstat: запросы по регионам",
        ["wordstat_regions_tree"] = "Wordstat: список регионов",
    };

    /// <summary>
    /// The service groups in these tool names (compute, storage, mdb, functions, iam, monitoring,
    /// logging) are the same groups CloudKey lists read-only roles for.
    /// </summary>
    static readonly Dictionary<string, string> YandexCloud = new()
    {
        ["yc_check_connection"] = "Проверка подключения",
        ["yc_compute_list_instances"] = "Виртуальные машины",
        ["yc_compute_get_instance"] = "Сведения о виртуальной машине",
        ["yc_compute_list_disks"] = "Диски",
        ["yc_storage_list_buckets"] = "Бакеты",
        ["yc_mdb_list_clusters"] = "Кластеры баз данных",
        ["yc_mdb_get_cluster"] = "Сведения о кластере базы данных",
        ["yc_mdb_list_hosts"] = "Хосты кластера базы данных",
        ["yc_functions_list"] = "Функции",
        ["yc_functions_list_versions"] = "Версии функции",
        ["yc_iam_list_service_accounts"] = "Сервисные аккаунты",
        ["yc_iam_list_folder_access_bindings"] = "Права доступа к каталогу",
        ["yc_monitoring_read_metrics"] = "Метрики мониторинга",
        ["yc_logging_list_groups"] = "Лог-группы",
        ["yc_logging_read_entries"] = "Записи логов",
    };

    /// <summary>
    /// Static initializers run in textual order, so every table above exists before this map is
    /// built; moving ByKind above them would store null values. Two pairs of kinds point to the
    /// same table instance. A kind not listed here is simply absent, so callers should use
    /// TryGetValue or ContainsKey instead of the indexer.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ByKind { get; } =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["google_native"] = Google,
            ["google_workspace"] = Google,
            ["yandex_native"] = Yandex360,
            ["yandex_360"] = Yandex360,
            ["bitrix_native"] = Bitrix,
            ["telegram_native"] = TelegramAccount,
            ["telegram_bot"] = TelegramBot,
            ["fns"] = Fns,
            ["consultant_plus"] = ConsultantPlus,
            ["yandex_metrika"] = YandexMetrika,
            ["yandex_direct"] = YandexDirect,
            ["yandex_webmaster"] = YandexWebmaster,
            ["yandex_cloud"] = YandexCloud,
        };
}

/// <summary>
/// Привязка подключения: корпоративная с `kind: "corporate"` и `key` или личная с
/// `kind: "personal"` и `integration_id`.
/// </summary>
public abstract record PluginBinding
{
    /// <summary>
    /// Returns a binding only when kind is exactly corporate or personal and the matching field
    /// passes its helper: NonBlank for key, Identifier for integration_id. The { } pattern both
    /// tests for non-null and binds the value. Any other kind, or a failed helper, yields null.
    /// Example: {"kind":"personal","key":"x"} gives null, because the personal arm reads only
    /// integration_id.
    /// </summary>
    public static PluginBinding? FromJson(JsonNode? json)
    {
        // The full name Zenvivia.Core.Json is required here because, inside this record, plain
        // `Json` binds to the instance property below, not to the helper class.
        return Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(json, "kind")) switch
        {
            "corporate"
                when JsonSupport.NonBlank(Zenvivia.Core.Json.At(json, "key")) is { } key
                => new Corporate(key),
            "personal"
                when JsonSupport.Identifier(Zenvivia.Core.Json.At(json, "integration_id")) is { } id
                => new Personal(id),
            _ => null,
        };
    }

    /// <summary>
    /// A new JsonObject is built on every access, so a caller can modify the result without
    /// affecting the binding. Its field names match the ones FromJson reads. The discard arm
    /// returns an empty object for any derived type other than the two nested records.
    /// </summary>
    public JsonObject Json => this switch
    {
        Corporate(var key) => new JsonObject { ["kind"] = "corporate", ["key"] = key },
        Personal(var id) => new JsonObject { ["kind"] = "personal", ["integration_id"] = id },
        _ => new JsonObject(),
    };

    /// <summary>
    /// Only the Personal case counts as personal; Corporate and any other derived type give false.
    /// </summary>
    public bool IsPersonal => this is Personal;

    /// <summary>
    /// Record value equality means two corporate bindings with the same Key string compare equal.
    /// </summary>
    public sealed record Corporate(string Key) : PluginBinding;

    /// <summary>
    /// FromJson builds this case only after Identifier accepts the integration_id field. Calling
    /// the constructor directly skips that check.
    /// </summary>
    public sealed record Personal(string IntegrationId) : PluginBinding;
}
