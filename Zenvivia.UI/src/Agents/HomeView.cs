/*
 * Builds the agent home screen as an Avalonia control tree driven by an AgentHomeModel and a Live
 * scope. Build picks a body from the model's load state, and Loaded assembles the header actions,
 * the identity row, an admin notice and three sections: conversation starters, messenger pairing
 * and the chat list. Visibility, text and enabled state are passed as lambdas over the model to
 * Ui.Visible, Ui.Bind, Ui.Each, Ui.Rows and Ui.Switch rather than computed once, so the view keeps
 * no state of its own. Per-item getters such as connection() and row() are called inside those
 * lambdas, so each read sees the item's current value.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// The agent's home page: identity, conversation starters, linked accounts and the chat history.
/// </summary>
internal static class HomeView
{
    public static Control Build(AgentHomeModel model, Live live)
    {
        // The default arm covers every state other than Loading, Missing and Failed, and it hands
        // the branch's own scope to Loaded. Retry calls LoadAsync again through Ui.Fire.
        return Ui.Switch(live, () => model.State, (state, scope) => state switch
        {
            HomeState.Loading => Page(model, new LoadingState()),
            HomeState.Missing => Page(model, Ui.MessageState(
                "questionmark.circle", "Агент не найден", "Возможно, он удалён или ссылка неверна.",
                "К агентам", model.Back)),
            HomeState.Failed => Page(model, new ErrorState
            {
                Message = "Не удалось открыть агента",
                RetryCommand = new Command(() => Ui.Fire(model.LoadAsync()))
            }),
            _ => Loaded(model, scope)
        });
    }

    /// <summary>
    /// Used only for the loading, missing and failed bodies, so it carries a fixed title. The
    /// loaded page takes its title from Detail instead.
    /// </summary>
    private static SectionPage Page(AgentHomeModel model, Control content)
    {
        return new SectionPage
        {
            Title = "Агент",
            BackCommand = new Command(model.Back),
            Content = content
        };
    }

    private static Control Loaded(AgentHomeModel model, Live live)
    {
        var settings = Ui.Visible(
            Ui.Press("Настройки", model.OpenSettings, style: "secondary"),
            live, () => model.CanEdit);
        // The copy button is disabled while IsCopying is set, so a second press cannot start
        // another copy while the first is still running.
        var copy = Ui.Bind(
            Ui.Tip(Ui.Press("Создать копию", () => Ui.Fire(model.CopyAgentAsync()),
                    style: "secondary"),
                "Личная копия агента: в ней можно менять промпт, средства и воркфлоу"),
            live, button =>
            {
                button.IsVisible = model.CanCopy;
                button.IsEnabled = !model.IsCopying;
            });
        // Platform admins get no new-chat button, no chat sections (partnerContent) and instead
        // the notice below; all three read the same IsPlatformAdmin flag.
        var chat = Ui.Visible(
            Ui.Press("Новый чат", model.NewChat, style: "primary"),
            live, () => !model.IsPlatformAdmin);

        // Shown only when Detail exists, the viewer is foreign and the owner name is non-empty
        // after TrimmedSpaces. With a null Detail the pattern fails and the caption stays hidden.
        var author = Ui.Visible(
            Ui.Text(live, "caption", () => "Автор: " + model.Detail?.OwnerName,
                tint: "Nk.TextSecondary"),
            live, () => model.Detail is { Viewer.IsForeign: true } detail
                        && AgentText.TrimmedSpaces(detail.OwnerName).Length > 0);

        var identity = Ui.H(12, Ui.AgentIconView(live, () => model.Detail?.Agent.Icon ?? "", size: 44),
            Ui.V(6, Ui.Marks(live, () => model.Marks), author));

        var notice = Ui.Visible(
            Ui.Hint("Чаты суперадмину платформы закрыты. Настройте агента и опубликуйте версию — пользователи найдут его в группе «Системные».", AgentTone.Neutral),
            live, () => model.IsPlatformAdmin);

        var partnerContent = Ui.Visible(Ui.V(24, [
            Starters(model, live),
            Pairing(model, live),
            Chats(model, live)
        ]), live, () => !model.IsPlatformAdmin);

        return Ui.Bind(new SectionPage
        {
            BackCommand = new Command(model.Back),
            Actions = { settings, copy, chat },
            Content = new SectionScroll
            {
                Content = Ui.V(24, identity, notice, partnerContent)
            }
        }, live, page =>
        {
            page.Title = model.Detail?.Agent.Name;
            // A whitespace-only or missing description trims to "" and becomes a null subtitle, so
            // no empty subtitle line appears. For example, "  " gives "" and then null.
            var description = model.Detail?.Agent.Description.Trim() ?? "";
            page.Subtitle = description.Length == 0 ? null : description;
        });
    }

    private static Control Starters(AgentHomeModel model, Live live)
    {
        // Kept as a function because it is read both by the row list and by the visibility check
        // at the end. A null Detail or a null starter list falls back to an empty list.
        var prompts = () => Zenvivia.Core.Agents.Starters.Normalized(model.Detail?.Agent.Starters ?? []);
        var list = Ui.Rows(new RowGroup(), live,
            prompts,
            prompt => prompt,
            (scope, prompt) =>
            {
                // The prompt text is read once when the row is built and captured by the Choose
                // command. Rows are keyed by that same text, so a changed prompt yields a new row
                // rather than a stale command.
                var text = prompt();
                return new ListRow
                {
                    Title = text,
                    Leading = { Ui.Glyph("text.bubble", 16, "Nk.TextSecondary") },
                    Command = new Command(() => model.Choose(text))
                };
            });
        // Starters appear only while the agent has no chats and at least one normalized prompt
        // exists.
        return Ui.Visible(Ui.V(12, Ui.GroupLabel("Примеры запросов"), list),
            live, () => model.HasNoChats && prompts().Count > 0);
    }

    private static Control Pairing(AgentHomeModel model, Live live)
    {
        // Cards are keyed by the bot's channel name.
        var connections = Ui.Each(Ui.V(12), live,
            () => model.PairingBots, connection => connection.Bot.Channel.ToString(),
            (item, connection) => PairingCard(model, item, connection));
        // The whole messenger section is hidden from editors (CanEdit) and when there are no
        // pairing bots.
        return Ui.Visible(Ui.V(12,
            Ui.V(4, Ui.GroupLabel("Мессенджер"), Ui.Hint("Привяжите свой аккаунт к боту агента — бот будет отвечать вам от вашего имени.", AgentTone.Neutral)),
            connections
        ), live, () => !model.CanEdit && model.PairingBots.Count > 0);
    }

    private static Control PairingCard(AgentHomeModel model, Live live, System.Func<BotConnection> connection)
    {
        // The channel is read once per card, which matches the channel key used by Each; the other
        // values are re-read through their lambdas.
        var channel = connection().Bot.Channel;
        var issued = () => model.ActiveLink(channel);
        var linked = () => connection().Bot.Status == BotStatus.Connected;
        var count = () => model.PairedCount(channel);

        var title = Ui.Visible(
            Ui.Text(live, "labelStrong", () => connection().Bot.Handle, tint: "Nk.Text"),
            live, () => connection().Bot.Username.Length > 0);
        // The "Привязан" badge shows once PairedCount is above zero. Its tooltip is the name of
        // the first own pairing, or null when there is none.
        var summary = Ui.Bind(Ui.Mark("Привязан", AgentTone.Success), live, badge =>
        {
            badge.IsVisible = count() > 0;
            ToolTip.SetTip(badge, model.OwnPairings(channel).FirstOrDefault()?.Name);
        });

        // Shown only while ActiveLink returns a link. The remaining time comes from the link's
        // SecondsLeft measured against model.Clock.
        var details = Ui.Visible(Ui.V(12,
            Ui.Hint("Ссылка одноразовая и действует 10 минут. Откройте её со своего аккаунта и нажмите «Начать».", AgentTone.Neutral),
            Ui.Hint(live, () => issued() is { } link
                ? "Действует ещё " + BotCopy.Remaining(link.SecondsLeft(model.Clock))
                : null, AgentTone.Neutral),
            Ui.H(8,
                Ui.Press("Открыть " + AgentChannels.Title(channel), () =>
                {
                    // The link is fetched again at click time, so a link that is no longer active
                    // is not opened.
                    if (issued() is { } link) model.OpenLink(link);
                }, style: "secondary"),
                Ui.Press("Скопировать ссылку", () =>
                {
                    if (issued() is { } link) Ui.Fire(model.CopyAsync(link));
                }, style: "secondary"))
        ), live, () => issued() is not null);

        // This warning appears only when no link is active and the model reports the last one as
        // expired, so it never shows alongside the details block.
        var linkExpired = Ui.Visible(
            Ui.Hint("Срок ссылки истёк. Получите новую ссылку и откройте её в мессенджере.", AgentTone.Warning),
            live, () => issued() is null && model.IsLinkExpired(channel));
        var button = Ui.Bind(Ui.Press("", () => Ui.Fire(model.RequestLinkAsync(channel)),
                style: "secondary"),
            live, button =>
            {
                // Label priority: an active link gives "Обновить ссылку", then an existing pairing
                // gives "Привязать другой аккаунт", otherwise "Получить ссылку для привязки".
                button.Content = issued() is not null
                    ? "Обновить ссылку"
                    : count() > 0
                        ? "Привязать другой аккаунт"
                        : "Получить ссылку для привязки";
                // Requires a connected bot, and RequestingLink must be null. Because that field is
                // not checked per channel, a request in flight disables this button on every card.
                button.IsEnabled = linked() && model.RequestingLink == null;
            });
        var unavailable = Ui.Visible(
            Ui.Hint("Бот сейчас не подключён: привязка недоступна.", AgentTone.Neutral),
            live, () => !linked());
        // The model holds a single PairingError, so it is shown only on the card whose channel
        // matches.
        var failure = Ui.Hint(live, () => model.PairingError is { } error && error.Channel == channel
            ? error.Message
            : null, AgentTone.Danger);

        return Ui.Card(Ui.V(12, Ui.H(8, Ui.Mark(AgentChannels.Title(channel), AgentTone.Neutral),
                title, summary),
            details, linkExpired, unavailable, button, failure));
    }

    private static Control Chats(AgentHomeModel model, Live live)
    {
        // Pending wins over an error, and an error wins over an empty row list, so a reload with
        // an old error still shows the loader.
        var content = Ui.Switch(live, () => model.Chats switch
        {
            { IsPending: true } => ChatsBody.Loading,
            { Error: not null } => ChatsBody.Failed,
            _ when model.Rows.Count == 0 => ChatsBody.Empty,
            _ => ChatsBody.Rows
        }, (state, scope) => state switch
        {
            ChatsBody.Loading => (Control)new BrandLoader { IsLarge = true, MinHeight = 160,
                HorizontalAlignment = HorizontalAlignment.Center },
            ChatsBody.Failed => Ui.Card(Ui.InlineError(model.Chats.Error ?? "",
                () => Ui.Fire(model.LoadChatsAsync()))),
            ChatsBody.Empty => Ui.Hint("Чатов пока нет. Начните новый чат — агент ответит в своей роли.", AgentTone.Neutral),
            _ => Ui.Rows(Ui.Named(new RowGroup(), "Чаты агента"), scope,
                () => model.Rows, row => row.Id, (item, row) =>
                {
                    // Rows are keyed by Id, so the date, badge and title are re-read from row() to
                    // follow updates to the same chat.
                    var updated = Ui.Text(item, "caption", () => AgentFormat.DateTime(row().Chat.UpdatedAt),
                        tint: "Nk.TextSecondary");
                    updated.VerticalAlignment = VerticalAlignment.Center;
                    var channel = Ui.Bind(new Badge(), item, badge => badge.Text = row().Channel);
                    var line = new ListRow { Command = new Command(() => model.Open(row().Chat)) };
                    line.Trailing.Add(channel);
                    line.Trailing.Add(updated);
                    // A chat with an empty title is shown as "Новый чат".
                    return Ui.Bind(line, item, line =>
                        line.Title = row().Chat.Title.Length == 0 ? "Новый чат" : row().Chat.Title);
                })
        });
        return Ui.V(12, Ui.GroupLabel("Чаты"), content);
    }

    /// <summary>
    /// Keys for the chat-section switch, so that a new body is built only when the category
    /// changes.
    /// </summary>
    private enum ChatsBody
    {
        Loading,
        Failed,
        Empty,
        Rows
    }
}
