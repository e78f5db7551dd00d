/*
 * Holds the Russian interface texts of the agent settings as string constants, grouped by screen:
 * the API tab with its key management, the resource lists, and the slug field. Each member is a
 * const, so its value is compiled into every caller, and changing one means rebuilding those
 * callers. Several texts come in pairs for different situations, and choosing between them is left
 * to the caller.
 */
namespace Zenvivia.Core.Agents;

/// Texts of the agent's API tab.
public static class ApiCopy
{
    public const string EndpointTitle = "Адрес API";
    /// <summary>
    /// Tells a user that API turns charge their own credits; EndpointHintOwner is the variant
    /// saying turns run as the agent's owner and charge the owner's credits.
    /// </summary>
    public const string EndpointHint = "Внешнее приложение отправляет агенту сообщения по этому адресу. Ходы через API выполняются от вашего имени и списывают ваши кредиты — выдавайте ключи только приложениям, которым доверяете.";
    public const string EndpointHintOwner = "Внешнее приложение отправляет агенту сообщения по этому адресу. Ходы через API выполняются от имени владельца агента и списывают его кредиты.";
    /// <summary>
    /// Describes the direct protocol: a message and an optional thread_id in the body, a wait of up
    /// to 50 seconds, wait_seconds to shorten it, 0 to get turn_id at once, and 202 with turn_id
    /// for longer turns. It ends on the word that leads into the GET address, so it reads whole
    /// only when that address is shown right after it.
    /// </summary>
    public const string ProtocolText = "Запрос POST с заголовком Authorization: Bearer <ключ> и телом {\"message\": \"...\", \"thread_id\": \"...\"}; thread_id необязателен и продолжает начатый тред. Ответ ждёт итог хода до 50 секунд; wait_seconds сокращает ожидание, 0 — сразу вернуть turn_id. Если ход идёт дольше, вернётся 202 с turn_id — итог забирайте запросом GET на";
    public const string ProtocolQuestion = "Если агент задал уточняющий вопрос, статус будет awaiting_user с полем question — следующее сообщение в том же треде уходит ответом на него.";
    public const string ExampleTitle = "Пример запроса";
    public const string Copy = "Скопировать";
    public const string KeysTitle = "Ключи";
    public const string KeysHint = "Секрет ключа показывается один раз при создании. Потерянный ключ не восстановить — отзовите его и создайте новый.";
    /// <summary>
    /// KeysOwnerOnly and AdminOnly give two different reasons a user cannot issue keys: they are
    /// not the agent's owner, or they are not an organization administrator.
    /// </summary>
    public const string KeysOwnerOnly = "Ключи API выпускает и отзывает владелец агента.";
    public const string KeyNameLabel = "Название ключа";
    public const string KeyNamePlaceholder = "Например, CRM или сайт";
    public const string Create = "Создать ключ";
    public const string CreateError = "Не удалось создать ключ";
    public const string LoadError = "Не удалось загрузить ключи";
    public const string Empty = "Ключей пока нет — создайте первый, чтобы подключить приложение.";
    public const string Unnamed = "Без названия";
    public const string Revoke = "Отозвать";
    public const string RevokeTitle = "Отзыв ключа";
    public const string RevokeError = "Не удалось отозвать ключ";
    public const string AdminOnly = "Ключи выпускает администратор организации.";
    public const string SecretTitle = "Ключ создан";
    public const string SecretNote = "Сохраните ключ сейчас — повторно показать его нельзя. Потеряете — отзовите его и создайте новый.";
    public const string SecretExampleTitle = "Пример запроса с этим ключом";
    public const string GatewayEndpointTitle = "Адрес агента";
    /// <summary>
    /// The gateway texts describe a second protocol: the agent is reached by its slug, the body
    /// carries input instead of message, and conversation_id does the job that thread_id does in
    /// ProtocolText. GatewayEndpointPathHint adds that the address is relative to the
    /// installation's gateway address.
    /// </summary>
    public const string GatewayEndpointHint = "Внешняя система обращается к агенту по его кодовому имени через API-шлюз Нейроключа.";
    public const string GatewayEndpointPathHint = "Внешняя система обращается к агенту по его кодовому имени через API-шлюз Нейроключа. Адрес указан относительно адреса шлюза вашей установки — того же, на который идут запросы с ключами компании.";
    public const string GatewayProtocol = "Запрос POST с заголовком Authorization: Bearer nk_live_… и телом {\"input\": \"...\"}. Ответ — тот же, что в чате: status, route, output и usage. conversation_id из ответа продолжает беседу, stream: true отдаёт ответ потоком.";
    public const string GatewayOwner = "Запросы по ключу идут от имени сервисного аккаунта ключа и списывают кредиты его организации.";
    public const string GatewayKeysHint = "Ключ выпускается на сервисный аккаунт и привязывается к этому агенту. Значение ключа показывается один раз при выпуске. Потерянный ключ не восстановить — отзовите его и выпустите новый.";
    public const string Account = "Сервисный аккаунт";
    public const string AccountPlaceholder = "Выберите сервисный аккаунт";
    /// <summary>
    /// A gateway key needs a service account because requests made with the key run under that
    /// account.
    /// </summary>
    public const string AccountRequired = "Выберите сервисный аккаунт: от его имени идут запросы по ключу.";
    public const string AccountsError = "Не удалось загрузить сервисные аккаунты.";
    public const string AccountsEmpty = "В организации нет активных сервисных аккаунтов. Их создаёт администратор в разделе «Сервисные аккаунты».";
    public const string GatewayCreate = "Выпустить ключ";
    public const string GatewayEmpty = "Ключей пока нет — выпустите первый, чтобы подключить внешнюю систему.";
}

/// Texts of the agent's resource lists.
public static class ResourceCopy
{
    /// <summary>
    /// ListsPersonal and ListsExact give the two meanings of an empty resource list. For a personal
    /// agent it means everything available, including resources added later. For a published or
    /// system agent it means nothing.
    /// </summary>
    public const string ListsPersonal = "У личного агента пустой список значит «все доступные»: пока вы ничего не исключили, агент пользуется всеми вашими скиллами, плагинами, интеграциями и инструментами, включая добавленные позже.";
    public const string ListsExact = "У опубликованного агента списки точные: он пользуется только отмеченным, а пустой список значит «ничего». Системные агенты работают так же.";
    /// <summary>
    /// An empty personal list grants full access, so switching off the last selected item would
    /// widen access instead of narrowing it. LastTool and LastIntegration apply the same rule to
    /// tools and integrations.
    /// </summary>
    public const string LastResource = "Пустой список означает полный доступ, поэтому последний ресурс отключить нельзя.";
    public const string ExactResource = "Список точный: агент пользуется только отмеченным.";
    public const string SkillsHint = "Скиллы, доступные агенту. Скиллы плагинов выбираются списком «Плагины».";
    public const string SkillsEmpty = "Нет доступных скиллов.";
    public const string PluginsHint = "Плагины, скиллы которых сможет использовать агент.";
    public const string PluginsEmpty = "В «Кастомизации» пока нет включённых плагинов со скиллами.";
    public const string PluginDisabled = "Плагин выключен в «Кастомизации».";
    public const string PluginUnavailable = "Сервер не предоставил скиллы этого плагина для агентов.";
    public const string PluginsRestricted = "Доступ к плагинам отключён для вашего аккаунта.";
    public const string LastTool = "Чтобы выключить эту возможность, оставьте включённой другую.";
    public const string LastIntegration = "Чтобы снять отметку, оставьте агенту другое средство.";
}

/// Texts of the agent's slug field.
public static class SlugCopy
{
    public const string Label = "Кодовое имя";
    /// <summary>
    /// The stated rule is 3 to 40 characters of lowercase Latin letters, digits and hyphens,
    /// starting with a letter; the placeholder ai-lawyer fits it.
    /// </summary>
    public const string Hint = "Используется в адресе API агента. Латинские буквы в нижнем регистре, цифры и дефис, от 3 до 40 знаков; первый знак — буква.";
    public const string CreateHint = "Предлагается из имени. Используется в адресе API агента: латинские буквы в нижнем регистре, цифры и дефис, от 3 до 40 знаков.";
    public const string Placeholder = "ai-lawyer";
    /// <summary>
    /// Points the user to the Main tab, where the slug field sits.
    /// </summary>
    public const string Required = "Укажите кодовое имя на вкладке «Основное».";
}
