namespace Zenvivia.Core.Agents;

/// <summary>Screen wording of bot connections.</summary>
public static class BotCopy
{
    /// <summary>
    /// Shown when the server has messenger bot connections switched off. The text points to an
    /// administrator because the setting is server-side.
    /// </summary>
    public const string ChannelOff =
        "Подключение ботов мессенджеров выключено на сервере — обратитесь к администратору.";

    /// <summary>
    /// The wording states how the server keeps the token, so it has to change if that handling
    /// changes.
    /// </summary>
    public const string TokenHint =
        "Токен даёт полный контроль над ботом: он хранится зашифрованным и наружу не отдаётся. " +
        "Не используйте его в других сервисах.";

    /// <summary>
    /// Outcome texts of connecting and disconnecting. Disconnected is the only success message of
    /// the three.
    /// </summary>
    public const string ConnectError = "Не удалось подключить бота";
    public const string Disconnected = "Бот отключён";
    public const string DisconnectError = "Не удалось отключить бота";

    /// <summary>Warning shown before disconnecting.</summary>
    public const string DisconnectHint =
        "Токен будет стёрт, владелец и группы отвязаны. Сам бот в мессенджере останется — " +
        "его можно подключить снова.";

    /// <summary>Warning shown before disconnecting.</summary>
    public const string DisconnectPause =
        "Триггеры этого канала встанут на паузу, их настройки сохранятся.";

    /// <summary>
    /// Failure texts of saving a channel setting and of unpairing a member.
    /// </summary>
    public const string SettingError = "Не удалось сохранить настройку";
    public const string RevokeError = "Не удалось отвязать участника";

    /// <summary>Heading above the paired members.</summary>
    public const string Members = "Участники";

    /// <summary>What the member list below is.</summary>
    public const string MembersHint =
        "Пользователи общего агента, которые привязали свой аккаунт к боту: бот отвечает каждому " +
        "от его имени.";

    /// <summary>How to pin a Telegram group for group triggers.</summary>
    public const string GroupHint =
        "Добавьте бота в группу и отправьте /enable с привязанного аккаунта владельца.";

    /// <summary>How to pin a MAX conversation: the bot must be its administrator.</summary>
    public const string MaxGroupHint =
        "Назначьте бота администратором беседы с правом «читать все сообщения» — без него MAX не " +
        "передаёт боту сообщения беседы — и отправьте там /enable; команду примет только владелец.";

    /// <summary>How to bind an account (shown above the link button).</summary>
    public const string PairingHint =
        "Привяжите свой аккаунт к боту агента — бот будет отвечать вам от вашего имени.";

    /// <summary>Warning shown below the link.</summary>
    public const string PairingLinkHint = "Ссылка одноразовая и действует 10 минут. Откройте её со " +
                                          "своего аккаунта и нажмите «Начать».";

    /// <summary>
    /// PairingLinkHint promises ten minutes, which matches LinkLifetime of 600 seconds. Change the
    /// text and the constant together.
    /// </summary>
    public const string PairingExpired =
        "Срок ссылки истёк. Получите новую ссылку и откройте её в мессенджере.";

    /// <summary>
    /// Shown when a pairing link is requested while the bot has no live connection.
    /// </summary>
    public const string PairingDisconnected =
        "Бот сейчас не подключён: привязка недоступна.";

    public const string PairingDone = "Аккаунт привязан: можно писать боту";
    /// <summary>
    /// PairingError invites an immediate retry of fetching the link, while PairingUnavailable asks
    /// to try later.
    /// </summary>
    public const string PairingError = "Не удалось получить ссылку. Попробуйте ещё раз.";
    public const string PairingUnavailable = "Привязка сейчас недоступна. Попробуйте позже.";
    /// <summary>
    /// Confirmation after the pairing link is copied.
    /// </summary>
    public const string LinkCopied = "Ссылка скопирована";

    /// <summary>Screen wording of <see cref="BotStatus"/>.</summary>
    public static string StatusTitle(BotStatus status) => status switch
    {
        BotStatus.Connected => "подключён",
        BotStatus.Error => "ошибка",
        _ => "отключён",
    };

    /// <summary>Heading above the token field.</summary>
    public static string TokenLabel(BotChannel channel) =>
        channel == BotChannel.Telegram ? "Токен из BotFather" : "Токен из настроек бота на dev.max.ru";

    /// <summary>Placeholder of the token field.</summary>
    public static string TokenPlaceholder(BotChannel channel) =>
        channel == BotChannel.Telegram ? "123456789:AAH…" : "токен бота MAX";

    /// <summary>Short setup steps of a channel, in display order.</summary>
    public static IReadOnlyList<string> Steps(BotChannel channel) => channel == BotChannel.Telegram
        ? ["Откройте в Telegram @BotFather и отправьте /newbot.",
           "Придумайте имя и username (должен заканчиваться на «bot»).",
           "Скопируйте токен вида 123456789:AAH… и вставьте в поле выше.",
           "После подключения откройте ссылку привязки — и можно писать боту."]
        : ["В MAX откройте @MasterBot (или кабинет на dev.max.ru) и создайте бота.",
           "Задайте имя и username бота.",
           "В настройках бота скопируйте токен доступа и вставьте в поле выше.",
           "После подключения откройте ссылку привязки — MAX отправит боту ваш код."];

    /// <summary>Bot name mention: prefer the username, otherwise the generic word.</summary>
    static string Mention(ChannelBot bot) => bot.Username.Length != 0 ? bot.Username : "бота";

    /// <summary>Warning shown when a Telegram bot keeps the privacy mode.</summary>
    public static string PrivacyWarning(ChannelBot bot) =>
        "У бота включён режим приватности Telegram: сообщения с упоминанием @" + Mention(bot) +
        " в группах ему не приходят — работают только ответы на его сообщения и команды. Чтобы " +
        "бот отвечал и на упоминания, в @BotFather отправьте /setprivacy, выберите этого бота и " +
        "Disable, затем удалите бота из группы и добавьте заново. После этого снова отправьте " +
        "/enable в группе.";

    /// <summary>Explanation of the group policy: what works, what is always forbidden.</summary>
    public static string GroupPolicyHint(ChannelBot bot) =>
        "Настройка действует во всех подключённых группах. Бот отвечает на упоминание @" + Mention(bot) +
        " и на ответы на его сообщения. Владелец — привязанный аккаунт в мессенджере. " +
        "Изменения во внешних сервисах в группах всегда запрещены.";

    /// <summary>Time left of a link, "m:ss".</summary>
    public static string Remaining(int seconds) => $"{seconds / 60}:{seconds % 60:00}";

    /// <summary>How long a server-issued pairing link stays alive, in seconds.</summary>
    public const int LinkLifetime = 600;
}

/// <summary>Usable pairing link: the address, its term and how many people had paired with
/// this bot before the link was issued (to wait for the next one to appear).</summary>
public sealed record IssuedLink(string Url, DateTimeOffset ExpiresAt, int PairedBefore = 0)
{
    /// <summary>Whole seconds of life left, counted up; never negative.</summary>
    public int SecondsLeft(DateTimeOffset now) =>
        Math.Max(0, (int)Math.Ceiling((ExpiresAt - now).TotalSeconds));
}

/// <summary>One selectable capability bundle.</summary>
public sealed record PluginChoice(
    string Id,
    string Name,
    string Description,
    bool Available)
{
    /// <summary>Why the plugin cannot be chosen, if it cannot.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Skill ids of the plugin.</summary>
    public IReadOnlyList<string> SkillIds { get; init; } = Array.Empty<string>();
}
