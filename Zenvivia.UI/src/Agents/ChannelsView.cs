/*
 * Builds the Avalonia controls for reaching an agent from outside: one tab per messenger bot, plus
 * an API tab with the endpoint and its keys. Controls keep no state of their own. Each one reads a
 * TriggerFormModel or ApiKeysModel through lambdas passed with a Live, so it re-reads the model
 * rather than holding a copy. Bot picks a body from the bot load state; Connected stacks status,
 * owner pairing, groups, participants and disconnect. Api stacks endpoint text, a key list and an
 * issue form that switches between gateway and non-gateway variants, and SecretSheet shows a
 * just-created key once. Every action goes to a model async method through Ui.Fire or to a sheet
 * set on model.Sheet.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using Kit = Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// The chat-reachability step. One tab per channel: «Ключ API» — the endpoint, the example request and the keys — and
/// one «Бот · …» tab per messenger. Everything here is about reaching the agent from outside.
/// </summary>
static class ChannelsView
{
    //
    // Messenger bots — one tab per channel, the connection behind that channel's triggers.
    //

    const double BotGap = 16.0;

    /// <summary>
    /// The server-off warning is gated by the channel in model.Values, not by the channel argument,
    /// and the bot error message sits below whichever body is chosen.
    /// </summary>
    public static Control Bot(TriggerFormModel model, BotChannel channel, Live live) =>
        Ui.FormGroup(
            "Бот · " + AgentChannels.Title(channel),
            null,
            Ui.Visible(
                Ui.Hint("Подключение ботов мессенджеров выключено на сервере — обратитесь к администратору.", AgentTone.Warning),
                live,
                () => !model.IsChannelAvailable(model.Values.Channel)),
            Ui.Switch(
                live,
                () =>
                {
                    // Order matters: a reload in flight shows the loading hint even if an older
                    // value or error is still held.
                    if (model.Bots.IsPending)
                        return BotBody.Loading;
                    // Failure is shown only when nothing was ever loaded. If a refresh fails while
                    // Value is still set, the last known Connect or Connected body stays on
                    // screen.
                    if (model.Bots.Value is null && model.Bots.Error is not null)
                        return BotBody.Failed;
                    // With no connection the token form is shown; any existing connection,
                    // whatever its status, gets the connected panel.
                    return model.Connection is null ? BotBody.Connect : BotBody.Connected;
                },
                (state, scope) => state switch
                {
                    BotBody.Loading => Ui.Hint("Проверяем подключение бота…"),
                    BotBody.Failed => Ui.InlineError(model.Bots.Error ?? "", () => Ui.Fire(model.LoadBotsAsync(true))),
                    BotBody.Connected => Connected(model, channel, scope),
                    _ => Connect(model, channel, scope),
                }),
            Ui.Hint(live, () => model.Message(TriggerField.Bot), AgentTone.Danger));

    /// <summary>
    /// Token entry and connect button, both disabled when the model's channel is unavailable,
    /// followed by numbered channel-specific setup steps.
    /// </summary>
    static Control Connect(TriggerFormModel model, BotChannel channel, Live live)
    {
        var token = Ui.Enabled(
            Ui.Input(live, () => model.Token, text => model.Token = text, BotCopy.TokenPlaceholder(channel), true),
            live,
            () => model.IsChannelAvailable(model.Values.Channel));
        // Return in the token box starts the same ConnectBotAsync call as the button.
        token.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
                Ui.Fire(model.ConnectBotAsync());
        };

        // Example: a token of only spaces trims to length 0, so the button stays disabled; it is
        // also disabled while IsConnecting is true.
        var connect = Ui.Enabled(
            Ui.Press("Подключить", () => Ui.Fire(model.ConnectBotAsync())),
            live,
            () => model.IsChannelAvailable(model.Values.Channel)
                && AgentText.TrimmedSpaces(model.Token).Length > 0
                && !model.IsConnecting);

        var steps = Ui.V(8.0,
            Ui.Text("labelStrong", "Как создать бота"));
        // Post-increment numbers the steps from 1, so the first step reads "1. …", the second "2.
        // …".
        var number = 1;
        foreach (var step in BotCopy.Steps(channel))
        {
            steps.Children.Add(Ui.Hint($"{number++}. {step}"));
        }

        // The help text under the field is fixed; the error slot is bound to model.BotError.
        return Ui.V(16.0,
            Ui.Field(
                live,
                BotCopy.TokenLabel(channel),
                Ui.Split(token, connect, 8.0),
                () => "Токен даёт полный контроль над ботом: он хранится зашифрованным и наружу не отдаётся. Не используйте его в других сервисах.",
                () => model.BotError),
            steps);
    }

    /// <summary>
    /// The local functions re-read model.Connection on every call, so each binding follows the
    /// latest connection. When the connection is gone, Bot() falls back to a fresh ChannelBot for
    /// this channel so the bindings still have a value to read.
    /// </summary>
    static Control Connected(TriggerFormModel model, BotChannel channel, Live live)
    {
        ChannelBot Bot() => model.Connection?.Bot ?? new ChannelBot(channel);
        // Active peers are split by role: Allowed peers are listed as participants, Group peers as
        // groups. Peers with any other role appear in neither list.
        IReadOnlyList<ChannelPeer> Users() => (model.Connection?.ActivePeers ?? []).Where(peer => peer.Role == PeerRole.Allowed).ToList();
        IReadOnlyList<ChannelPeer> GroupPeers() => (model.Connection?.ActivePeers ?? []).Where(peer => peer.Role == PeerRole.Group).ToList();

        var status = Ui.H(8.0,
            Ui.Text(live, "labelStrong", () => Bot().Handle),
            Ui.Bind<ToneDot>(
                new ToneDot(),
                live,
                dot => dot.Tone = Bot().Status == BotStatus.Connected ? KitTone.Success : KitTone.Danger),
            Ui.Text(live, "caption", () => BotCopy.StatusTitle(Bot().Status), "Nk.TextSecondary"));

        // The whole participants section is hidden while no Allowed peer exists.
        var users = Ui.Visible(Ui.V(8.0,
            Ui.Text("labelStrong", "Участники"),
            Ui.Hint("Пользователи общего агента, которые привязали свой аккаунт к боту: бот отвечает каждому от его имени."),
            PeerList(model, live, Users, "Отвязать", "Отвязать участника")),
            live,
            () => Users().Count > 0);

        var disconnect = Ui.V(8.0,
            Ui.Text("labelStrong", "Отключение"),
            Ui.Hint("Токен будет стёрт, владелец и группы отвязаны. Сам бот в мессенджере останется — его можно подключить снова."),
            Ui.Danger("Отключить бота", () => model.Sheet = new TriggerSheet(TriggerSheetKind.DisconnectBot, null, null)));

        // LastError is bound as a danger hint, so it shows only when the bot reports an error.
        return Ui.V(BotGap,
            status,
            Ui.Hint(live, () => Bot().LastError, AgentTone.Danger),
            Owner(model, channel, live),
            Groups(model, channel, live, Bot, GroupPeers),
            users,
            disconnect);
    }

    /// <summary>
    /// Owner pairing. The attached block and the pending block use opposite conditions on
    /// Connection.Owner, so exactly one of them is visible at a time.
    /// </summary>
    static Control Owner(TriggerFormModel model, BotChannel channel, Live live)
    {
        var owner = Ui.H(8.0,
            Ui.Text("labelStrong", "Владелец"),
            Ui.Bind(new Badge(), live, badge =>
            {
                badge.Text = model.Connection?.Owner is null ? "Не привязан" : "Привязан";
                badge.Tone = model.Connection?.Owner is null ? KitTone.Neutral : KitTone.Success;
            }));

        var attached = Ui.Visible(
            Ui.V(8.0,
                Ui.Text(live, "label", () =>
                {
                    // Name priority: a display name comes first, with " (@username)" appended when
                    // a username exists. A bare username is shown without the @, and a peer with
                    // neither shows the generic «Ваш аккаунт».
                    var peer = model.Connection?.Owner;
                    if (peer is null)
                        return "";
                    if (peer.DisplayName.Length > 0)
                        return peer.DisplayName + (peer.Username.Length > 0 ? " (@" + peer.Username + ")" : "");
                    if (peer.Username.Length > 0)
                        return peer.Username;
                    return "Ваш аккаунт";
                }),
                Ui.Enabled(
                    Ui.Press("Отвязать", () =>
                    {
                        // The owner is read at click time, so a click after the owner vanished
                        // does nothing. The button is disabled while any peer revoke is running.
                        if (model.Connection?.Owner is { } owner)
                            Ui.Fire(model.RevokeAsync(owner));
                    }),
                    live,
                    () => !model.RevokingPeer.HasValue)),
            live,
            () => model.Connection?.Owner is not null);

        // While the instruction is on screen the account is not attached yet — that is the only time the link is shown.
        var pending = Ui.Visible(
            Ui.V(8.0,
                Ui.Hint("Ссылка одноразовая и действует 10 минут. Откройте её со своего аккаунта в " + AgentChannels.Title(channel) + " и нажмите «Начать»."),
                Ui.Visible(
                    Ui.Hint("Срок ссылки истёк. Она больше не подходит для привязки. Получите новую ссылку и откройте её в мессенджере.", AgentTone.Warning),
                    live,
                    () => model.IsLinkExpired),
                Ui.Hint(live,
                    () => model.Link is not null && !model.IsLinkExpired ? "Ожидаем подтверждение из мессенджера. Действует ещё " + BotCopy.Remaining(model.LinkSecondsLeft) : null,
                    AgentTone.Neutral),
                Ui.Visible(
                    Ui.H(8.0,
                        Ui.Press("Открыть " + AgentChannels.Title(channel), model.OpenLink),
                        Ui.Press("Скопировать ссылку", () => Ui.Fire(model.CopyLinkAsync()))),
                    live,
                    () => model.Link is not null && !model.IsLinkExpired),
                Ui.H(8.0,
                    Ui.Bind<Button>(
                        Ui.Press("", () => Ui.Fire(model.RequestLinkAsync())),
                        live,
                        button =>
                        {
                            // Three labels: an expired link asks for a new one, no link asks for a
                            // first one, and a live link offers to refresh it.
                            button.Content = model.IsLinkExpired
                                ? "Получить новую ссылку"
                                : model.Link is null ? "Получить ссылку для привязки" : "Обновить ссылку";
                            // A link can be requested only while the bot is connected and no
                            // request is already in flight.
                            button.IsEnabled = model.Connection?.Bot.Status == BotStatus.Connected && !model.IsRequestingLink;
                        }),
                    Ui.Bind<Button>(
                        Ui.Press("Проверить привязку", () => Ui.Fire(model.CheckOwnerAsync())),
                        live,
                        button =>
                        {
                            // Checking the pairing makes sense only after a link was issued, so
                            // the button stays hidden until model.Link is set.
                            button.IsVisible = model.Link is not null;
                            button.IsEnabled = !model.IsCheckingOwner;
                        })),
                Ui.Visible(
                    Ui.Hint("Сначала восстановите подключение бота, затем получите ссылку."),
                    live,
                    () => model.Connection?.Bot.Status != BotStatus.Connected),
                Ui.Visible(
                    Ui.Hint("Не удалось проверить привязку. Нажмите «Проверить привязку», чтобы повторить.", AgentTone.Danger),
                    live,
                    () => model.OwnerCheckFailed)),
            live,
            () => model.Connection?.Owner is null);

        // PairingError sits under both blocks, so it shows whether or not an owner is attached.
        return Ui.V(8.0,
            owner,
            attached,
            pending,
            Ui.Hint(live, () => model.PairingError, AgentTone.Danger));
    }

    /// <summary>The reply-to-group switch, the privacy warning and the connected groups.</summary>
    static Control Groups(TriggerFormModel model, BotChannel channel, Live live, Func<ChannelBot> bot, Func<IReadOnlyList<ChannelPeer>> active)
    {
        // MAX needs the bot made a chat administrator with read-all rights before /enable works.
        // Every other channel only needs the bot added and /enable sent from the owner's account.
        var connectionHint = channel == BotChannel.Max
            ? "Назначьте бота администратором беседы с правом «читать все сообщения» — без него MAX не передаёт боту сообщения беседы — и отправьте там /enable; команду примет только владелец."
            : "Добавьте бота в группу и отправьте /enable с привязанного аккаунта владельца.";

        // Two segment keys, "owner" and "all", match bot().GroupReplyMode. Both tabs receive
        // model.IsUpdatingBot, and picking one calls SetGroupModeAsync with its key.
        var mode = Ui.Field(
            live,
            "Кому отвечает бот",
            Ui.Named(Ui.Tabs<string>(
                    live,
                    () =>
                    [
                        new SegmentedTabs.Tab("owner", "Владельцу", null, model.IsUpdatingBot),
                        new SegmentedTabs.Tab("all", "Всем участникам", null, model.IsUpdatingBot),
                    ],
                    () => bot().GroupReplyMode,
                    mode => Ui.Fire(model.SetGroupModeAsync(mode))),
                "Кому отвечает бот в группах"),
            () => BotCopy.GroupPolicyHint(bot()));

        return Ui.V(8.0,
            Ui.Text("labelStrong", "Группы"),
            Ui.Hint(live, () => bot().ReadsGroupMessages == false ? BotCopy.PrivacyWarning(bot()) : null, AgentTone.Warning),
            mode,
            Ui.Hint(live, () => active().Count == 0 ? "Нет подключённых групп. " + connectionHint : connectionHint),
            Ui.Visible(
                PeerList(model, live, active, "Отключить", "Отключить группу"),
                live,
                () => active().Count > 0));
    }

    /// <summary>Rows over a peer list, each with its own revoke action.</summary>
    static RowGroup PeerList(
        TriggerFormModel model,
        Live live,
        Func<IReadOnlyList<ChannelPeer>> peers,
        string action,
        string label) =>
        Ui.Rows(
            new RowGroup(),
            live,
            peers,
            peer => peer.ExternalChatId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            (row, peer) =>
            {
                // Each row gets peer as a function and reads it on every update, so the title,
                // accessible name and revoke target track the current peer for that chat id. The
                // chat id, as invariant text, keys the rows.
                var line = new ListRow();
                line.Trailing.Add(Ui.Bind<Button>(
                    Ui.Press(action, () => Ui.Fire(model.RevokeAsync(peer()))),
                    row,
                    button =>
                    {
                        // The accessible name adds the peer's name in «», which tells screen
                        // readers apart rows that share the same button text.
                        Ui.Named(button, label + " «" + peer().Name + "»");
                        // Revokes are serialised across the whole form: while any peer is being
                        // revoked, every revoke button is disabled.
                        button.IsEnabled = !model.RevokingPeer.HasValue;
                    }));
                return Ui.Bind<ListRow>(line, row, value => value.Title = peer().Name);
            });

    //
    // API access — the outer endpoint: address, example request, and the keys that authenticate it.
    //

    /// <summary>
    /// The chat endpoint in full: address, copyable example and key lifecycle.
    /// </summary>
    public static Control Api(TriggerFormModel model, Live live)
    {
        // Every binding below closes over this one ApiKeysModel instance.
        var api = model.Api;

        // The active-trigger switch lives with the trigger fields; here we only explain what the switch action does.
        var activeHint = Ui.Hint(live,
            () => model.Editing switch
            {
                { Enabled: false } => "Триггер на паузе: запросы по API агент не принимает.",
                null => "Канал начнёт принимать запросы после создания триггера.",
                _ => null,
            });

        // Label and request description both switch on UsesGateway. The gateway text describes
        // input/output with conversation_id; the non-gateway text describes message/thread_id, 202
        // with turn_id and polling by GET.
        var access = Ui.FormGroup(
            Ui.V(4.0,
                Ui.Bind<TextBlock>(Ui.GroupLabel(""), live, label => label.Text = api.UsesGateway ? "Адрес агента" : "Адрес API"),
                Ui.Hint(live, () => api.EndpointHint)),
            Copyable(api, live, () => api.Endpoint, "Скопировать адрес API"),
            Ui.Hint(live,
                () => api.UsesGateway
                    ? "Запрос POST с заголовком Authorization: Bearer nk_live_… и телом {\"input\": \"...\"}. Ответ — тот же, что в чате: status, route, output и usage. conversation_id из ответа продолжает беседу, stream: true отдаёт ответ потоком. Запросы по ключу идут от имени сервисного аккаунта ключа и списывают кредиты его организации."
                    : "Запрос POST с заголовком Authorization: Bearer <ключ> и телом {\"message\": \"...\", \"thread_id\": \"...\"}; thread_id необязателен и продолжает начатый тред. Ответ ждёт итог хода до 50 секунд; wait_seconds сокращает ожидание, 0 — сразу вернуть turn_id. Если ход идёт дольше, вернётся 202 с turn_id — итог забирайте запросом GET на " + api.Endpoint + "/{turn_id}. " +
                      "Если агент задал уточняющий вопрос, статус будет awaiting_user с полем question — следующее сообщение в том же треде уходит ответом на него."),
            Ui.Text("labelStrong", "Пример запроса"),
            Copyable(api, live, () => api.Example(), "Скопировать пример запроса"));

        // Unlike the bot body, any key error wins over a loaded value, so a failed reload replaces
        // the rows with the retry error.
        var list = Ui.Switch(
            live,
            () =>
            {
                if (api.Keys.IsPending)
                    return KeysBody.Loading;
                if (api.Keys.Error is not null)
                    return KeysBody.Failed;
                // A null or empty list both fall to the empty-state hint.
                return api.Keys.Value is { Count: > 0 } ? KeysBody.Rows : KeysBody.Empty;
            },
            (state, scope) => state switch
            {
                KeysBody.Loading => Ui.Hint("Загружаем ключи…"),
                KeysBody.Failed => Ui.InlineError(api.Keys.Error ?? "", () => Ui.Fire(api.LoadAsync(true))),
                KeysBody.Rows => Ui.Rows(
                    Ui.Named(new RowGroup(), "Ключи API агента"),
                    scope,
                    () => api.Keys.Value ?? [],
                    key => key.Id,
                    (row, key) =>
                    {
                        // Rows are keyed by key.Id. Revoke does not act directly; it opens a Key
                        // sheet carrying the current key.
                        var line = new ListRow();
                        line.Trailing.Add(Ui.Bind<Button>(
                            Ui.Press("Отозвать", () => model.Sheet = new TriggerSheet(TriggerSheetKind.Key, key(), null)),
                            row,
                            button => Ui.Named(button, "Отозвать ключ «" + (key().Name.Length == 0 ? "Без названия" : key().Name) + "»")));
                        return Ui.Bind<ListRow>(line, row, value =>
                        {
                            // An empty name shows as «Без названия», the same fallback used in the
                            // revoke button's accessible name. The subtitle is built by
                            // ApiRules.Meta with the loaded accounts, or an empty list while none
                            // are loaded.
                            value.Title = key().Name.Length == 0 ? "Без названия" : key().Name;
                            value.Subtitle = ApiRules.Meta(key(), api.Accounts.Value ?? []);
                        });
                    }),
                _ => Ui.Hint(scope, () => api.UsesGateway
                    ? "Ключей пока нет — выпустите первый, чтобы подключить внешнюю систему."
                    : "Ключей пока нет — создайте первый, чтобы подключить приложение."),
            });

        // The issue form is rebuilt when UsesGateway flips, swapping the service-account form for
        // the plain name form.
        var issue = Ui.Switch(
            live,
            () => api.UsesGateway,
            (usesGateway, scope) => usesGateway ? GatewayIssue(api, scope) : LegacyIssue(api, scope));

        // Key management is the agent owners' job — a user keeping the address sees the endpoint without the lifecycle.
        var keys = Ui.FormGroup(
            Ui.V(4.0,
                Ui.GroupLabel("Ключи"),
                Ui.Hint(live, () => !api.KeysAllowed
                    ? "Ключи API выпускает и отзывает владелец агента."
                    : api.UsesGateway
                        ? "Ключ выпускается на сервисный аккаунт и привязывается к этому агенту. Значение ключа показывается один раз при выпуске. Потерянный ключ не восстановить — отзовите его и выпустите новый."
                        : "Секрет ключа показывается один раз при создании. Потерянный ключ не восстановить — отзовите его и создайте новый.")),
            Ui.Visible(
                Ui.V(16.0,
                    issue,
                    Ui.Hint(live, () => api.Error, AgentTone.Danger),
                    list),
                live,
                () => api.KeysAllowed));

        // Order on screen: trigger state hint, endpoint group, then keys. Without KeysAllowed the
        // keys group shows only its explanation, and the form, error and list are hidden.
        return Ui.V(24.0, activeHint, access, keys);
    }

    /// <summary>
    /// A value beside the button that copies it; the button sits at the top of the value.
    /// </summary>
    static Control Copyable(ApiKeysModel api, Live live, Func<string> text, string label, string? name = null)
    {
        // text() is called at click time, so the copy takes the value shown at that moment rather
        // than the one at build time.
        var copy = Ui.IconPress("doc.on.doc", label, () => Ui.Fire(api.CopyAsync(text())));
        copy.VerticalAlignment = VerticalAlignment.Top;
        // The value is rendered as code; name, when given, goes to Ui.Code.
        return Ui.Split(Ui.Code(live, text, name), copy, 8.0);
    }

    /// <summary>The key form for agents without the gateway: a name and the create button.</summary>
    static Control LegacyIssue(ApiKeysModel api, Live live)
    {
        // Every edit passes through AgentText.Prefix with AgentLimits.ApiKeyName before it is
        // stored. Return creates the key just like the button.
        var name = Ui.Input(live, () => api.Name, text => api.Name = AgentText.Prefix(text, AgentLimits.ApiKeyName), "Например, CRM или сайт");
        name.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
                Ui.Fire(api.CreateAsync());
        };

        // Only IsCreating blocks this button; an empty name is not checked here.
        var create = Ui.Enabled(
            Ui.Press("Создать ключ", () => Ui.Fire(api.CreateAsync())),
            live,
            () => !api.IsCreating);

        return Ui.Field("Название ключа", Ui.Split(name, create, 8.0));
    }

    /// <summary>The gateway key form: service account, name and three limits.</summary>
    static Control GatewayIssue(ApiKeysModel api, Live live)
    {
        // noAccounts is true only after the account list has loaded and holds no active account,
        // so the «none» hint never appears while loading. blocked also covers a failed account
        // load and is shared by the select and the issue button.
        var noAccounts = () => api.Accounts.Value is not null && api.ActiveAccounts.Count == 0;
        var blocked = () => api.IsCreating || noAccounts() || api.Accounts.Error is not null;

        // The field hint tells the user no active accounts exist, and AccountIssue fills its error
        // slot.
        var account = Ui.Field(
            live,
            "Сервисный аккаунт",
            SelectFields.Select(
                live,
                () => [.. api.ActiveAccounts.Select(item => new SelectOption(item.Id, item.Name))],
                () => api.Gateway.ServiceAccountId,
                id => api.Gateway = api.Gateway with { ServiceAccountId = id },
                "Сервисный аккаунт",
                "Выберите сервисный аккаунт",
                null,
                false,
                blocked,
                null,
                () => api.Gateway.ServiceAccountId is not null),
            () => noAccounts()
                ? "В организации нет активных сервисных аккаунтов. Их создаёт администратор в разделе «Сервисные аккаунты»."
                : null,
            () => api.AccountIssue);
        // An unreadable account list is a load problem, not a «you have none» problem.
        var loadError = Ui.When(
            live,
            () => api.Accounts.Error is not null,
            _ => Ui.InlineError(api.Accounts.Error ?? "", () => Ui.Fire(api.LoadAsync(true))));

        // The gateway name is stored on the api.Gateway record through a with-copy, after the same
        // prefix limit as the plain form.
        var name = Ui.Field("Название ключа", Ui.Input(live, () => api.Gateway.Name, text => api.Gateway = api.Gateway with { Name = AgentText.Prefix(text, AgentLimits.ApiKeyName) }, "Например, CRM"));

        // Five columns: fields sit in columns 0, 2 and 4, and the fixed 12-pixel columns between
        // them are gutters. The first field stays in the default column 0.
        var limits = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*") };
        // Spend limit and requests per minute are kept as raw text; an empty box leaves the «Без
        // лимита» placeholder.
        limits.Children.Add(Ui.Field("Лимит трат, кр.", Ui.Input(live, () => api.Gateway.SpendLimit, text => api.Gateway = api.Gateway with { SpendLimit = text }, "Без лимита")));
        limits.Children.Add(TriggerFormView.Column(2, Ui.Field("Запросов в минуту", Ui.Input(live, () => api.Gateway.RequestsPerMinute, text => api.Gateway = api.Gateway with { RequestsPerMinute = text }, "Без лимита"))));
        limits.Children.Add(TriggerFormView.Column(4, Ui.Field(
            "Срок действия",
            SelectFields.Select(
                live,
                () => [.. GatewayKeyForm.TtlOptions.Select(option => new SelectOption(option.Days?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", option.Label))],
                () => api.Gateway.TtlDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                id => api.Gateway = api.Gateway with { TtlDays = string.IsNullOrEmpty(id) ? (int?)null : int.Parse(id, System.Globalization.CultureInfo.InvariantCulture) },
                "Срок действия",
                "Выберите"))));

        // Issuing is disabled under the same blocked conditions as the account select.
        var issue = Ui.Enabled(
            Ui.Press("Выпустить ключ", () => Ui.Fire(api.CreateAsync())),
            live,
            () => !blocked());

        return Ui.V(16.0, account, loadError, name, limits, issue);
    }

    /// <summary>The secret, shown once after a key is created.</summary>
    public static SheetScaffold SecretSheet(ApiKeysModel api, AgentApiKeySecret created, Live live, Action onClose)
    {
        // IsDefault lets Enter trigger «Готово»; the button and the sheet's close command both
        // call onClose.
        var done = Ui.Press("Готово", onClose, "primary");
        done.IsDefault = true;

        // The example request is built with the new secret embedded, so it can be copied and run
        // as is.
        var content = Ui.V(12.0,
            Copyable(api, live, () => created.Secret, "Скопировать секрет ключа", "Секрет ключа API"),
            Ui.Hint("Сохраните ключ сейчас — повторно показать его нельзя. Потеряете — отзовите его и создайте новый.", AgentTone.Warning),
            Ui.Text("labelStrong", "Пример запроса с этим ключом"),
            Copyable(api, live, () => api.Example(created.Secret), "Скопировать пример запроса с ключом"));

        return new SheetScaffold
        {
            Title = "Ключ создан",
            Width = 600.0,
            MinHeight = 400.0,
            CloseCommand = new Command(onClose),
            Content = content,
            Footer = { done },
        };
    }

    /// <summary>
    /// BotBody drives the switch in Bot, and KeysBody drives the key-list switch in Api.
    /// </summary>
    enum BotBody { Loading, Failed, Connected, Connect }
    enum KeysBody { Loading, Failed, Rows, Empty }
}
