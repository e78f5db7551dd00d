/*
 * Describes the secret-entry forms for built-in integrations and a set of ready-made static forms,
 * with a lookup of some of them by string key. SecretForm keeps one flat field list and derives
 * views from it. EnteredFields drops every field with AccountOfField set. MainFields and
 * ServiceFields split the rest by IsServiceStep, but only when ServicesStep is present; otherwise
 * everything entered belongs to the first step and the second step is empty. ServicesTitle builds
 * the second-step heading from those service fields. DefaultDisplayName uses DisplayNameField to
 * pick the field whose value is appended to an integration title.
 */
namespace Zenvivia.Core.Customization;

/// <summary>Служебный шаг подключения сервисов в форме секретов</summary>
/// <param name="Description">Текст шага</param>
/// <param name="LaterNote">Пометка о том, что данные можно добавить позже</param>
/// <param name="UncheckedFieldKey">Поле-флажок на первом шаге (например, «Настроить сейчас»)</param>
/// <param name="UncheckedTitle">Заголовок формы, если флажок снят</param>
/// <param name="UncheckedText">Текст под заголовком, если флажок снят</param>
public sealed record SecretServicesStep(string Description, string LaterNote, string UncheckedFieldKey, string UncheckedTitle, string UncheckedText);

/// <summary>Форма ввода секретов интеграции</summary>
/// <param name="Fields">Поля с типами и значениями по умолчанию</param>
/// <param name="StorageNote">Пометка о хранении под полями формы</param>
/// <param name="Help">Справка: где взять данные для полей</param>
/// <param name="SetupNotice">Заметка под полями и кнопкой: что сделать в сервисе до подключения</param>
/// <param name="ServicesStep">Необязательный второй шаг с данными связанных сервисов</param>
/// <param name="DisplayNameField">Поле, дописываемое к названию интеграции (в скобках)</param>
public sealed record SecretForm(IReadOnlyList<SecretField> Fields, string StorageNote, SecretHelp? Help = null, SecretSetupNotice? SetupNotice = null, SecretServicesStep? ServicesStep = null, string? DisplayNameField = null)
{
    /// <summary>Поля формы</summary>
    public IReadOnlyList<SecretField> Fields { get; init; } = Values.List(Fields);

    /// <summary>Поля, которые пользователь ввёл сам: без автоматически связанных сервисов</summary>
    public IReadOnlyList<SecretField> EnteredFields => [.. Fields.Where(item=>item.AccountOfField == null)];

    /// <summary>Поля первого шага</summary>
    public IReadOnlyList<SecretField> MainFields => ServicesStep == null
        ? EnteredFields
        : [.. EnteredFields.Where(item=>!item.IsServiceStep)];

    /// <summary>Поля второго шага с данными связанных сервисов</summary>
    public IReadOnlyList<SecretField> ServiceFields => ServicesStep == null
        ? []
        : [.. EnteredFields.Where(item=>item.IsServiceStep)];

    /// <summary>Поле входа, от имени которого связанные сервисы показывают адрес аккаунта</summary>
    public SecretField? AccountField => Fields.FirstOrDefault(item=>item.AccountOfField != null);

    /// <summary>Заголовок второго шага: названия связанных сервисов подставляются из формы</summary>
    public string ServicesTitle
    {
        // Recomputed on each read from ServiceFields, so the heading always matches the current
        // Fields and ServicesStep; nothing is cached between calls.
        get
        {
            // OfType<string>() drops second-step fields whose ServiceName is null, so only named
            // services reach the heading. For YandexNative, calendar_app_password carries
            // IsServiceStep and ServiceName "Календарь", so that name is collected; any other
            // second-step field adds its name only if its ServiceName is set. The names keep their
            // order in Fields, and that order is what Format.List receives.
            var names = ServiceFields.Select(item=>item.ServiceName).OfType<string>().ToList();
            // The fixed heading is used whenever no name was collected. That includes forms
            // without ServicesStep, because ServiceFields is then empty. It also covers a second
            // step whose fields all lack ServiceName. Otherwise the joined text comes entirely
            // from Format.List.
            return names.Count == 0 ? "Подключение сервисов" : Format.List(names);
        }
    }

    /// <summary>Название интеграции по умолчанию: к заголовку в скобках дописывается значение поля DisplayNameField</summary>
    public string? DefaultDisplayName(string title, IReadOnlyDictionary<string, string> values)
    {
        // Looks up the field by exact key match against DisplayNameField and takes the first match
        // in Fields order. Fields with AccountOfField are included here, unlike EnteredFields, so
        // an account field such as YandexNative's email can serve as the name source. If
        // DisplayNameField is null or no field has that key, the method returns null rather than
        // the bare title.
        var field = Fields.FirstOrDefault(item=>item.Key == DisplayNameField);
        // A null result tells the caller that this form defines no default name. It differs from
        // returning title, which happens only when the field exists but its value is empty.
        if (field == null)
            return null;
        // A key missing from values is treated as an empty string, so an absent entry and an empty
        // entry behave the same. The raw text then goes through that field's own Normalized before
        // its length is checked. Whatever Normalized removes or rewrites therefore decides both
        // whether a suffix is added and what it says.
        var value = field.Normalized(values.GetValueOrDefault(field.Key, ""));
        // An empty normalized value yields the title unchanged, never "title ()". Example: title
        // "Трекер", DisplayNameField "org_id", values {"org_id": "1234567"}. If normalization
        // leaves the value as is, the result is "Трекер (1234567)". With values lacking org_id,
        // the result is just "Трекер".
        return value.Length == 0 ? title : title + " (" + value + ")";
    }

    /// <summary>Форма входящего вебхука Bitrix24</summary>
    public static readonly SecretForm BitrixNative = new([
        new("webhook_url", "Входящий вебхук", SecretFormat.BitrixWebhook, Placeholder: "https://ваш-портал/rest/номер/секрет/", IsSecure: true, IsRequired: true, RequiredMessage: "Введите вебхук", InvalidMessage:"Введите HTTPS-вебхук вида https://портал/rest/номер/секрет/"),
    ], "Вебхук хранится в зашифрованном виде и виден только при создании.",
    Help: new("webhook_url", "Как создать вебхук",
    [
        "В Битрикс24: «Приложения» → «Разработчикам» → «Другое» → «Входящий вебхук». В некоторых версиях — через вкладку «Готовые сценарии».",
        "В «Настройке прав» выберите нужные разделы: CRM — карточки, смарт-процессы и дела; «Задачи» — задачи; «Рабочие группы» (sonet) — проекты и участники; «Социальная сеть» (socialnetwork) — подробности и сроки проектов; «Диск» — вложения; «Пользователи» — поиск сотрудников и их имена.",
        "Сохраните и скопируйте полный «Вебхук для вызова REST API» вида https://ваш-портал/rest/номер/секрет/. Вставьте его в это поле.",
        "Вебхук действует с правами создавшего его сотрудника. Если нужный раздел или права недоступны, обратитесь к администратору коробки.",
    ]));

    /// <summary>Форма подключения Google Workspace по входу в аккаунт: обычная кнопка входа</summary>
    public static readonly SecretForm GoogleNative = new([
        new("access", "Уровень доступа", SecretFormat.GoogleAccess, SecretControl.Choice([new("read", "Только чтение"), new("write", "Чтение и изменение")]), IsRequired: true, InitialText: "write", RequiredMessage: "Выберите уровень доступа", InvalidMessage: "Выберите уровень доступа"),
        new("allow_send", "Разрешить агенту отправлять письма", SecretFormat.Flag, SecretControl.Toggle, Hint: "Без этого агент только создаёт черновики писем, а отправляете их вы."),
    ], "Вход выполняется на странице Google после нажатия «Подключить». Пароль от Google Нейроключ не получает.",
    Help: new("access", "Как подключить Google Workspace",
    [
        "Выберите уровень доступа: «Только чтение» — агент читает почту, календарь и документы; «Чтение и изменение» — ещё и создаёт и правит их.",
        "Нажмите «Подключить». Вход в Google откроется в браузере: войдите в нужный аккаунт и разрешите доступ.",
        "Окно формы можно закрыть: войти можно и позже из подробностей интеграции.",
    ]));

    /// <summary>Форма подключения Telegram по входу в аккаунт: обычная кнопка входа</summary>
    public static readonly SecretForm TelegramNative = new([
    ], "После «Подключить» войдите в аккаунт Telegram по номеру телефона и коду. Отправка от вашего имени — только после вашего подтверждения. Код и пароль Нейроключ не сохраняет.");

    /// <summary>Форма подключения Яндекса входом в аккаунт: адрес подсказывается по токену, а дальше два шага кнопок</summary>
    public static readonly SecretForm YandexNative = new([
        new("email", "Email Яндекса", SecretFormat.YandexEmail, Placeholder: "name@yandex.ru", IsRequired: true, AccountOfField: "oauth_token", RequiredMessage: "Введите email", InvalidMessage: "Введите адрес вида name@yandex.ru без пробелов"),
        new("oauth_token", "OAuth-токен", SecretFormat.YandexOAuthToken, Placeholder: "Вставьте токен со страницы Яндекса", IsSecure: true, IsRequired: true, RequiredMessage: "Введите токен", InvalidMessage: "Токен — от 20 до 512 латинских букв, цифр и символов . _ -", Link: new("Получить токен вручную", UsesHelpUrl: true)),
        new("calendar_app_password", "Пароль приложения для Календаря", SecretFormat.YandexAppPassword, Placeholder: "Необязательно", IsSecure: true, RequiredMessage: "", InvalidMessage: "Пароль приложения — от 8 до 64 латинских букв и цифр", Hint: "Не пароль от аккаунта, а отдельный пароль приложения с типом «Календарь». Нужен только для Календаря. Новый пароль может заработать через 2–3 часа.", Link: new("Создать пароль приложения", "https://id.yandex.ru/security/app-passwords"), IsServiceStep: true, ServiceName: "Календарь"),
        new("telemost_oauth_token", "OAuth-токен Телемоста", SecretFormat.YandexOAuthToken, null, "Необязательно", false, true, "", "Токен — от 20 до 512 латинских букв, цифр и символов . _ -", null, false, null, null, new("Получить токен"), null, true, true, "Телемост", null),
    ], "Токен хранится в зашифрованном виде и виден только при создании.",
    Help: new("oauth_token", "Как получить токен",
    [
        "Нажмите «Получить токен вручную» у поля «OAuth-токен» и войдите в нужный Яндекс-аккаунт (личный Яндекс ID или аккаунт Яндекс 360 для бизнеса). Разрешите доступ. Этот токен открывает Почту и Диск, но для Почты нужно ещё включить почтовые программы в её настройках (блок «Настроить Яндекс Почту» под полями).",
        "Скопируйте токен со страницы Яндекса и вставьте его в поле «OAuth-токен». Повторно Яндекс его не покажет. Email аккаунта определится по токену.",
        "Нажмите «Далее»: на следующем шаге подключаются Календарь — нужен пароль приложения типа «Календарь» (id.yandex.ru → Безопасность → Пароли приложений), новый пароль может заработать через 2–3 часа, — и Телемост, если он доступен.",
    ]),
    SetupNotice: new("Настроить Яндекс Почту", "Кроме токена, Почте нужен доступ почтовых программ. В Яндекс Почте откройте «Настройки» → «Почтовые программы» и включите доступ по IMAP и «Пароли приложений и OAuth-токены». Без этого Почта не подключится.", "Открыть настройки почтовых программ", "https://mail.yandex.ru/#setup/client"),
    ServicesStep: new("Почта и Диск уже настроены. Календарю нужен отдельный пароль приложения, Телемосту, если он есть в списке, — свой токен. Без них интеграция подключится, но Календарь и Телемост работать не будут.", "Добавить или заменить эти данные можно и позже: в карточке интеграции откройте «Изменить параметры». Пароль Календаря при подключении не проверяется: если Календарь не заработает через 2–3 часа, замените пароль там же.", "calendar_app_password", "Яндекс 360 подключён, пароль Календаря сохранён", "Принял ли Яндекс пароль приложения, при подключении не проверяется: новый пароль может заработать через 2–3 часа. Если Календарь не заработает, замените пароль в карточке интеграции, раздел «Изменить параметры»."),
    DisplayNameField: "email");

    /// <summary>Форма Яндекс Трекера: токен и ID организации</summary>
    public static readonly SecretForm YandexTracker = new([
        new("oauth_token", "OAuth-токен", SecretFormat.YandexOAuthToken, Placeholder: "Вставьте токен со страницы Яндекса", IsSecure: true, IsRequired: true, RequiredMessage: "Введите токен", InvalidMessage: "Токен — от 20 до 512 латинских букв, цифр и символов . _ -", Link: new("Получить токен", UsesHelpUrl: true)),
        new("org_type", "Тип организации", SecretFormat.CatalogOption, Placeholder: "Выберите тип организации", IsRequired: true, RequiredMessage: "Выберите тип организации", InvalidMessage: "Выберите тип организации из списка", OptionLabels: new(new Dictionary<string, string>
        {
            ["yandex_360"] = "Яндекс 360 для бизнеса",
            ["yandex_cloud"] = "Yandex Cloud Organization",
        })),
        new("org_id", "ID организации", SecretFormat.YandexTrackerOrganization, Placeholder: "Например, 1234567", IsRequired: true, RequiredMessage: "Введите ID организации", InvalidMessage: "ID организации — от 1 до 64 латинских букв и цифр", Hint: "В Трекере: «Администрирование» → «Организации», значение поля «Идентификатор».", Link: new("Открыть список организаций")),
    ], "Токен хранится в зашифрованном виде. Удаление задач и массовые операции отключены.",
    Help: new("oauth_token", "Как подключить Трекер",
    [
        "Нажмите «Получить токен» у поля «OAuth-токен», войдите аккаунтом, у которого есть доступ к Трекеру, и разрешите доступ.",
        "Скопируйте токен со страницы Яндекса и вставьте его в поле «OAuth-токен». Повторно Яндекс его не покажет.",
        "Выберите тип организации, к которой подключён Трекер: «Яндекс 360 для бизнеса» или «Yandex Cloud Organization».",
        "ID организации: в Трекере откройте «Администрирование» → «Организации» и скопируйте значение поля «Идентификатор».",
    ]),
    DisplayNameField: "org_id");

    /// <summary>Форма встроенной интеграции yandex_oauth_stdio: один токен без дополнительных полей</summary>
    public static readonly SecretForm YandexOAuthStdio = new([
        new("token", "OAuth-токен Яндекса", SecretFormat.YandexOAuthToken, Placeholder: "Вставьте токен со страницы Яндекса", IsSecure: true, IsRequired: true, RequiredMessage: "Введите токен", InvalidMessage: "Токен — от 20 до 512 латинских букв, цифр и символов . _ -", Link: new("Получить токен", UsesHelpUrl: true)),
    ], "Токен хранится в зашифрованном виде и виден только при создании.",
    Help: new("token", "Как получить токен",
    [
        "Нажмите «Получить токен» у поля «OAuth-токен Яндекса», войдите аккаунтом, у которого есть доступ к сервису, и разрешите доступ.",
        "Скопируйте токен со страницы Яндекса и вставьте его в поле «OAuth-токен Яндекса». Повторно Яндекс его не покажет.",
    ]));

    /// <summary>Форма Telegram-бота: токен из @BotFather и проверка в формате API</summary>
    public static readonly SecretForm TelegramBot = new([
        new("token", "Токен бота", SecretFormat.TelegramBotToken, Placeholder: "123456789:AA…", IsSecure: true, IsRequired: true, RequiredMessage: "Введите токен бота", InvalidMessage: "Токен бота — это ID бота, двоеточие и не меньше 30 латинских букв, цифр, _ или -, например 123456789:AA… Скопируйте его из ответа @BotFather целиком"),
    ], "Токен хранится в зашифрованном виде и виден только при создании.",
    Help: new("token", "Как получить токен бота",
    [
        "Откройте в Telegram бота @BotFather (t.me/BotFather).",
        "Отправьте ему команду /newbot и задайте имя и username бота — или выберите уже созданного бота командой /mybots.",
        "Скопируйте токен вида 123456789:AA… из ответа @BotFather и вставьте его в поле «Токен бота».",
        "Чтобы бот читал сообщения в группах, отключите ему privacy mode: команда /setprivacy в @BotFather → выберите бота → Disable. Или сделайте бота администратором группы.",
    ]));

    /// <summary>Форма cloud:api-fns: ключ из личного кабинета сервиса</summary>
    public static readonly SecretForm Fns = new([
        new("token", "API-ключ", SecretFormat.FnsApiKey, Placeholder: "", IsSecure: true, IsRequired: true, RequiredMessage: "Введите API-ключ", InvalidMessage: "API-ключ — одна строка без пробелов. Скопируйте его из личного кабинета api-fns.ru целиком", Hint: "Ключ выдаётся в личном кабинете api-fns.ru", Link: new("Открыть api-fns.ru", "https://api-fns.ru")),
    ], "Ключ хранится в зашифрованном виде и виден только при создании.",
    Help: new("token", "Как получить API-ключ",
    [
        "Зарегистрируйтесь или войдите на api-fns.ru.",
        "Скопируйте API-ключ из личного кабинета и вставьте его в поле «API-ключ».",
    ]));

    /// <summary>Форма cloud:consultantplus: учётные данные API v3.2 и проверка входа</summary>
    public static readonly SecretForm ConsultantPlus = new([
        new("login", "Логин", SecretFormat.ConsultantPlusLogin, Placeholder: "", IsRequired: true, RequiredMessage: "Введите логин", InvalidMessage: "Логин — одна строка без пробелов. Скопируйте его из договора целиком", Hint: "Логин и пароль для API выдаёт сервисный центр КонсультантПлюс по договору", Link: new("Открыть consultant.ru", "https://www.consultant.ru")),
        new("token", "Пароль", SecretFormat.ConsultantPlusPassword, Placeholder: "", IsSecure: true, IsRequired: true, RequiredMessage: "Введите пароль", InvalidMessage: "Пароль — одна строка без пробелов, не длиннее 256 символов"),
    ], "Пароль хранится в зашифрованном виде и виден только при создании.",
    Help: new("login", "Где взять логин и пароль",
    [
        "Логин и пароль для API КонсультантПлюс v3.2 выдаёт сервисный центр КонсультантПлюс по договору. Обратитесь в свой сервисный центр.",
        "Это не учётная запись веб-версии (login.consultant.ru): логин и пароль от веб-версии не подойдут.",
        "Введите логин и пароль API в поля «Логин» и «Пароль».",
    ]),
    DisplayNameField: "login");

    /// <summary>Формы встроенных интеграций по ключу</summary>
    public static IReadOnlyDictionary<string, SecretForm> Forms { get; } = new Dictionary<string, SecretForm>
    {
        ["bitrix_native"] = BitrixNative,
        ["google_native"] = GoogleNative,
        ["telegram_native"] = TelegramNative,
        ["yandex_native"] = YandexNative,
        ["yandex_tracker"] = YandexTracker,
    };

    /// <summary>Формат соответствует токену интеграции: до 512 латинских букв, цифр и символов . _ -</summary>
    const string TokenInvalid = "Токен — от 20 до 512 латинских букв, цифр и символов . _ -";
    /// <summary>
    /// Holds the same text that the Yandex token fields above pass directly as their Placeholder
    /// argument. Changing this constant alone does not change what those fields show.
    /// </summary>
    const string TokenPlaceholder = "Вставьте токен со страницы Яндекса";

    /// <summary>
    /// A public name of an environment key for the ConsultantPlus login, exposed for code outside
    /// this record. The ConsultantPlus form itself collects the login under the field key "login",
    /// not under this name.
    /// </summary>
    public const string ConsultantPlusLoginEnvKey = "CONSULTANT_LOGIN";
}
