/*
 * Builds the detail page for one installed integration. The page has a header with a title, a
 * subtitle and actions, then tabs for skills, agents and settings, then a body that switches on
 * the selected tab. Detail hands one list of change sources to every reactive region, so the
 * header, the actions and the body are rebuilt from IntegrationDetailModel and IntegrationsModel
 * as their state changes. Card and tool data move through Idle, Loading, Failed and loaded states,
 * and the sections turn each state into a loading note, a retry or content. The Telegram sign-in
 * runs its phone, code and password steps through one shared Step helper.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;
using Button = Avalonia.Controls.Button;

namespace Zenvivia.UI.Customization;

internal static partial class IntegrationsViews
{
    /// <summary>
    /// Puts together the header, the tab strip and the body, and starts the first load when the
    /// page is shown. The result is layered under the sheet that owner currently requests.
    /// </summary>
    public static Control Detail(IntegrationDetailModel model, IntegrationsModel owner)
    {
        // The Google model is added only when it exists, so its status changes also refresh the
        // header and the body; otherwise only the detail model and the list model are watched.
        var subscriptions = model.Google is null
            ? new INotifyPropertyChanged[] { model, owner }
            : new INotifyPropertyChanged[] { model, owner, model.Google };
        // The callback fills the title and subtitle from the current model, and it is given the
        // same sources as the action and body regions.
        var page = Reactive.Watch(
            new SectionPage { BackCommand = new Design.Command(owner.CloseDetail) },
            subscriptions,
            item =>
            {
                item.Title = model.Integration.DisplayName;
                item.Subtitle = Subtitle(model);
            });

        // The key holds exactly the values DetailActions reads: the card's actions, the verifying
        // flag and the integration. The builder ignores the key it receives and builds everything
        // again from the model.
        page.Actions.Add(Region.Keyed(
            subscriptions,
            () => (Actions: model.Card.Value?.Actions, model.IsVerifying, model.Integration),
            _ => DetailActions(model, owner)));
        // Tabs appear in the declaration order of IntegrationDetailTab, each labelled by
        // IntegrationDetailTabs.Title.
        var tabs = Ui.Tabs(model, () => model.Tab, value => model.Tab = value,
            Enum.GetValues<IntegrationDetailTab>().Select(tab => (tab, IntegrationDetailTabs.Title(tab))).ToArray());
        tabs.Margin = new Thickness(32, 0, 32, 16);
        // A one-element array made once, outside the body builder, so every rebuild of the
        // Settings tab passes the same instance down to the disclosure in ServiceInfo, and state
        // held in it can outlive a rebuild.
        var isExpanded = new bool[1];
        // The body is built again from scratch whenever a watched source changes. Any tab value
        // other than Agents or Settings falls to Skills.
        var body = new SectionScroll
        {
            Content = Region.Of(subscriptions, () => Ui.FormColumn(model.Tab switch
            {
                IntegrationDetailTab.Agents => Agents(model, owner),
                IntegrationDetailTab.Settings => Settings(model, owner, isExpanded),
                _ => Skills(model, owner),
            })),
        };
        var context = owner.Context;
        var layout = new DockPanel();
        // The tabs are docked at the top, and the body is added last, so it takes the remaining
        // space of the DockPanel.
        layout.Children.Add(Ui.Dock(tabs, Dock.Top));
        layout.Children.Add(body);
        page.Content = Parts.NoticeHost(context, layout);

        // AttachedToVisualTree can fire again each time the page is re-attached. The flag limits
        // LoadAsync to the first attach, so returning to the page does not reload it.
        var isLoaded = false;
        page.AttachedToVisualTree += (_, _) =>
        {
            if (isLoaded)
            {
                return;
            }

            isLoaded = true;
            // The load is handed to Detached.Run instead of being awaited inside the synchronous
            // event handler.
            Detached.Run(model.LoadAsync);
        };
        return SheetLayer.Over(
            page,
            SheetLayer.For(owner, () => owner.Sheet, () => Sheet(owner)));
    }

    /// <summary>
    /// Joins the status label, an optional status detail and an optional added date with " · ".
    /// Example: for an integration that is not connected, has a detail text X and a known date, the
    /// result is label · X · date line; for a connected one the detail is left out.
    /// </summary>
    private static string Subtitle(IntegrationDetailModel model)
    {
        var integration = model.Integration;
        var parts = new List<string> { model.StatusLabel };
        if (!integration.IsConnected && integration.StatusDetail.Length > 0)
        {
            parts.Add(integration.StatusDetail);
        }

        // The card's AddedAt is used first and the integration's CreatedAt second. When both are
        // null, the date part is left out.
        if ((model.Card.Value?.AddedAt ?? integration.CreatedAt) is { } added)
        {
            parts.Add($"Дата добавления: {Format.DayAndTime(added)}");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns null until the card has loaded with actions. The detail header passes no login title
    /// to Menu, so the sign-in entry that the list row shows is left out here.
    /// </summary>
    private static Control? DetailActions(IntegrationDetailModel model, IntegrationsModel owner)
    {
        if (model.Card.Value?.Actions is not { } actions)
        {
            return null;
        }

        var column = Ui.Line(8);
        var menu = Menu(model.Integration, owner, actions, null);
        if (menu is not null)
        {
            column.Children.Add(menu);
        }

        if (actions.CanVerify)
        {
            // The verify button is disabled while a verification is running. Because IsVerifying
            // is part of the region key, the button is rebuilt when that flag changes.
            var verify = Ui.Button("Проверить подключение", "primary", model.VerifyAsync);
            verify.IsEnabled = !model.IsVerifying;
            column.Children.Add(verify);
        }

        // Null is returned when neither a menu nor a verify button was added, so the header shows
        // no empty container.
        return column.Children.Count == 0 ? null : column;
    }

    /// <summary>
    /// Stacks the capabilities, an optional Google block, an optional Telegram block, access tools,
    /// connection parameters and, when available, the service identifiers. isExpanded is passed
    /// through to ServiceInfo.
    /// </summary>
    private static Control Settings(IntegrationDetailModel model, IntegrationsModel owner, bool[] isExpanded)
    {
        var capabilities = model.Capabilities;
        var column = Ui.Stack(24,
            Ui.Stack(12,
                Ui.GroupLabel("Что доступно"),
                Parts.FactList(
                [
                    ("Данные", capabilities.Data),
                    ("Действия", capabilities.Actions ?? "Только чтение: интеграция ничего не меняет в сервисе."),
                ])));
        if (model.Google is { } google)
        {
            column.Children.Add(Ui.Stack(12,
                Ui.GroupLabel("Аккаунт Google"),
                GoogleConnection(google)));
        }

        if (model.Telegram is { } telegram)
        {
            column.Children.Add(Ui.Stack(12,
                Ui.GroupLabel("Аккаунт Telegram"),
                TelegramLogin(telegram)));
        }

        var access = Ui.Stack(12, Ui.GroupLabel("Настройки доступа"));
        AddTools(access, model);
        column.Children.Add(access);

        var connection = Ui.Stack(12, Ui.GroupLabel("Параметры подключения"));
        // Idle is treated like Loading. In the remaining case the loaded card can mark its
        // settings unavailable, and the reason is then shown instead of the parameters.
        switch (model.Card.State)
        {
            case LoadState.Loading or LoadState.Idle:
                connection.Children.Add(Parts.InlineLoading("Загружаем данные интеграции…"));
                break;
            case LoadState.Failed:
                connection.Children.Add(Parts.InlineFailure("Не удалось загрузить данные интеграции.", () => owner.LoadCardAsync(model.Integration.Id)));
                break;
            default:
                if (model.Card.Value?.IsSettingsAvailable == false)
                {
                    // The null-forgiving operator holds because the comparison above is true only
                    // when Card.Value is not null.
                    connection.Children.Add(Parts.ListHint(IntegrationDetailModel.UnavailableText(model.Card.Value!.SettingsUnavailableReason)));
                }

                break;
        }

        // Null is not equal to false, so the connection rows are also added while the card is
        // still idle, loading or failed. They are left out only when a loaded card says settings
        // are unavailable.
        if (model.Card.Value?.IsSettingsAvailable != false)
        {
            connection.Children.Add(Parts.FactList(model.ConnectionRows));
        }

        if (model.CabinetUrl is not null)
        {
            connection.Children.Add(Left(Parts.LinkButton("Открыть кабинет сервиса", model.OpenCabinet)));
        }

        column.Children.Add(connection);

        if (ServiceInfo(model, isExpanded) is { } details)
        {
            column.Children.Add(details);
        }

        return column;
    }

    /// <summary>
    /// Fills the access group in stages. A not-yet-connected integration gets a hint; then the tool
    /// state gives a loading note or a retry; then an empty list gives a hint. Only then are the
    /// tools listed, grouped by ToolGroups.
    /// </summary>
    private static void AddTools(StackPanel column, IntegrationDetailModel model)
    {
        if (!model.Integration.IsConnected)
        {
            column.Children.Add(Parts.ListHint("Инструменты появятся после проверки подключения."));
            return;
        }

        switch (model.Tools.State)
        {
            case LoadState.Loading or LoadState.Idle:
                column.Children.Add(Parts.InlineLoading("Загружаем инструменты…"));
                return;
            case LoadState.Failed:
                // A failed load with no error text shows an empty message, and the retry calls
                // LoadToolsAsync again.
                column.Children.Add(Parts.InlineFailure(model.Tools.Error ?? "", model.LoadToolsAsync));
                return;
        }

        // Reached only after the Loading, Idle and Failed cases have returned, so Value is treated
        // as present.
        var tools = model.Tools.Value!;
        if (tools.Count == 0)
        {
            column.Children.Add(Parts.ListHint("Инструменты пока не найдены."));
            return;
        }

        foreach (var (group, groupTools) in ToolGroups.Grouped(tools))
        {
            var rows = new RowGroup();
            foreach (var tool in groupTools)
            {
                // Each tool shows its display label for the integration kind, wrapped to at most
                // two lines, and not its raw name.
                var toolName = Ui.Text(IntegrationToolLabels.Label(tool, model.Integration.Kind), "label", "Text", wrap: true, maxLines: 2);
                toolName.Margin = new Thickness(16, 10);
                rows.Items.Add(toolName);
            }
            column.Children.Add(Ui.Stack(8, Ui.Text(ToolGroups.Title(group), "captionStrong", "TextSecondary"), rows));
        }
    }

    /// <summary>Service identifiers, kept behind a collapsed disclosure.</summary>
    private static Control? ServiceInfo(IntegrationDetailModel model, bool[] isExpanded)
    {
        // Tools that have not loaded count as an empty list. The section is dropped only when
        // there is no connector and no tools either.
        var connector = model.Card.Value?.Connector;
        var tools = model.Tools.Value ?? [];
        if (connector is null && tools.Count == 0)
        {
            return null;
        }

        var column = Ui.Stack(12);
        if (connector is not null)
        {
            column.Children.Add(Parts.FactList(
            [
                ("Пакет", connector.Package),
                ("Версия пакета", connector.PinnedVersion),
            ]));
        }

        if (tools.Count > 0)
        {
            column.Children.Add(Ui.Text("Инструменты сервера", "captionStrong", "TextSecondary"));
            var names = Ui.Stack(12);
            foreach (var tool in tools)
            {
                // Raw tool names and descriptions can be selected so they can be copied. A
                // description is added only when it is not empty.
                var entry = Ui.Stack(2, Ui.Text(tool.Name, "codeSmall", "Text", selectable: true));
                if (tool.Description.Length > 0)
                {
                    entry.Children.Add(Ui.Text(tool.Description, "caption", "TextSecondary", wrap: true, selectable: true));
                }

                names.Children.Add(entry);
            }

            column.Children.Add(names);
        }

        return new DisclosureSection("Служебная информация", column, isExpanded);
    }

    /// <summary>
    /// Lists the agents from the loaded card. A missing section and an unavailable one both show
    /// the unavailable text; a null section passes a null reason.
    /// </summary>
    private static Control Agents(IntegrationDetailModel model, IntegrationsModel owner) => CardSection(model, owner, card =>
    {
        if (card.Agents is not { IsAvailable: true } section)
        {
            return EmptyHintCard(IntegrationDetailModel.UnavailableText(card.Agents?.Reason));
        }

        if (section.Items.Count == 0)
        {
            return EmptyHintCard("Агентов с доступом к этой интеграции пока нет.");
        }

        var rows = new RowGroup();
        foreach (var agent in section.Items)
        {
            var row = new ListRow
            {
                Title = agent.Name,
                Subtitle = agent.IsExplicit ? "Интеграция выбрана в настройках агента" : "Доступны все инструменты",
            };
            row.Leading.Add(new LetterAvatar { Text = agent.Name, Size = 28 });
            rows.Items.Add(row);
        }

        return rows;
    });

    /// <summary>
    /// Same pattern as Agents for linked skills: an unavailable section or an empty one gives a
    /// hint card, and otherwise one row per skill.
    /// </summary>
    private static Control Skills(IntegrationDetailModel model, IntegrationsModel owner) => CardSection(model, owner, card =>
    {
        if (card.Skills is not { IsAvailable: true } section)
        {
            return EmptyHintCard(IntegrationDetailModel.UnavailableText(card.Skills?.Reason));
        }

        if (section.Items.Count == 0)
        {
            return EmptyHintCard("Связанных скиллов пока нет.");
        }

        var rows = new RowGroup();
        foreach (var skill in section.Items)
        {
            var row = new ListRow { Title = skill.Name };
            row.Leading.Add(Parts.SymbolAvatar("book.closed", 28));
            rows.Items.Add(row);
        }

        return rows;
    });

    /// <summary>
    /// Shared state switch for the card-based tabs. Only Loaded calls the content builder, Failed
    /// offers a reload of this integration's card through owner, and every other state shows the
    /// loading note.
    /// </summary>
    private static Control CardSection(IntegrationDetailModel model, IntegrationsModel owner, Func<IntegrationCard, Control> content) => model.Card.State switch
    {
        LoadState.Loaded => content(model.Card.Value!),
        LoadState.Failed => Parts.InlineFailure("Не удалось загрузить данные интеграции.", () => owner.LoadCardAsync(model.Integration.Id)),
        _ => Parts.InlineLoading("Загружаем данные интеграции…"),
    };

    private static Border EmptyHintCard(string text) => Ui.Card(Ui.Text(text, "label", "TextSecondary", wrap: true), 16);

    /// <summary>The Google sign-in status and its actions.</summary>
    public static Control GoogleConnection(GoogleConnectionModel model)
    {
        // The whole block is rebuilt from the model. Idle and Loading show a checking note, Failed
        // retries through RefreshAsync, and a loaded active status shows its fact rows.
        return Region.Of(model, () =>
        {
            switch (model.Status.State)
            {
                case LoadState.Loading or LoadState.Idle:
                    return Parts.InlineNote("Проверяем вход в Google…", KitTone.Neutral);
                case LoadState.Failed:
                    return Parts.InlineFailure(model.Status.Error ?? "", async () => await model.RefreshAsync());
            }

            var status = model.Status.Value!;
            if (status.IsActive)
            {
                return Parts.FactList(GoogleConnectionModel.Rows(status));
            }

            // For an inactive account the notes for waiting, timed out and unopened link are
            // checked one by one, so more than one can appear together.
            var card = Ui.Stack(12, Ui.Text("Требуется вход в Google", "labelStrong"));
            if (model.IsWaiting)
            {
                card.Children.Add(Parts.InlineNote("Вход открыт в браузере. Статус обновится сам, когда вход завершится.", KitTone.Neutral));
            }

            if (model.IsTimedOut)
            {
                card.Children.Add(Parts.InlineNote("Вход не подтверждён. Нажмите «Войти в Google», чтобы попробовать ещё раз.", KitTone.Warning));
            }

            if (model.UnopenedUrl is not null)
            {
                card.Children.Add(Parts.InlineNote("Не удалось открыть браузер. Скопируйте ссылку входа и откройте её сами.", KitTone.Warning));
            }

            // The check button is disabled while a check is running. The copy-link button is
            // passed only when a sign-in link could not be opened.
            var check = Ui.Button("Проверить вход", "secondary", model.CheckAsync);
            check.IsEnabled = !model.IsChecking;
            card.Children.Add(Ui.Line(8,
                Ui.Button("Войти в Google", "secondary", model.SignInAsync),
                check,
                model.UnopenedUrl is null ? null : Ui.Button("Скопировать ссылку", "secondary", model.CopyLink)));
            return Ui.Card(card, 16);
        });
    }

    /// <summary>
    /// The inline Telegram sign-in: its status and the phone, code and cloud password steps.
    /// Enter submits the focused step. <paramref name="isPrimary"/> makes the submit button
    /// primary and the default action.
    /// </summary>
    public static Control TelegramLogin(TelegramLoginModel model, bool isPrimary = false)
    {
        // The block is rebuilt only when the stage, the account, the password hint or the code
        // hint changes. Typed phone, code and password values are not in the key; they are bound
        // to the inputs through Reactive.Text, so typing does not rebuild the inputs.
        return Region.Keyed(
            model,
            () => (model.Stage, model.Account, model.PasswordHint, model.CodeHint),
            _ => model.Stage switch
            {
                TelegramStage.Loading => Parts.InlineNote("Проверяем вход в Telegram…", KitTone.Neutral),
                TelegramStage.LoadFailed => Parts.InlineFailure("Не удалось получить статус входа в Telegram.", model.RefreshAsync),
                TelegramStage.Active => Ui.Card(Ui.Stack(8,
                    Ui.Text(model.Account is { } account ? $"Подключено: {account.Summary}" : "Аккаунт подключён", "labelStrong", wrap: true),
                    Parts.InlineNote("Нейроключ читает чаты аккаунта и может отправлять, пересылать, править и удалять ваши сообщения — каждое действие только после вашего подтверждения в чате. Закрыть доступ: удалите интеграцию или завершите сеанс в Telegram, «Настройки» → «Устройства».", KitTone.Neutral)), 16),
                TelegramStage.Reauth => Ui.Card(Ui.Stack(12,
                    Ui.Text("Telegram завершил сеанс Нейроключа. Чтобы агент снова читал чаты и мог писать от вашего имени после подтверждения, войдите заново.", "label", wrap: true),
                    Left(Ui.Button("Войти заново", "secondary", model.Restart))), 16),
                TelegramStage.Phone => Ui.Stack(12,
                    Parts.Callout("Нейроключ получит доступ ко всем чатам, группам и каналам аккаунта. Отправлять, пересылать, править и удалять ваши сообщения он будет только после вашего подтверждения в чате. Сеанс появится в Telegram в «Настройки» → «Устройства»: завершите его там или удалите интеграцию, чтобы закрыть доступ.", KitTone.Warning, "Доступ ко всем чатам и отправка от вашего имени"),
                    Step(model, isPrimary, "Номер телефона", "Получить код", false,
                        Reactive.Text(new TextInput { PlaceholderText = "+7 900 123-45-67" }, model, () => model.Phone, value => model.Phone = value),
                        model.SubmitPhoneAsync)),
                TelegramStage.Code => Ui.Stack(12,
                    Parts.InlineNote(model.CodeHint, KitTone.Neutral),
                    Step(model, isPrimary, "Код входа", "Войти", true,
                        Reactive.Text(new TextInput { PlaceholderText = "Код из Telegram" }, model, () => model.Code, value => model.Code = value),
                        model.SubmitCodeAsync)),
                _ => Ui.Stack(12,
                    Parts.InlineNote("В аккаунте включена двухэтапная проверка. Введите пароль облачной защиты Telegram.", KitTone.Neutral),
                    model.PasswordHint is null ? null : Parts.InlineNote($"Подсказка к паролю: {model.PasswordHint}", KitTone.Neutral),
                    Step(model, isPrimary, "Пароль облачной защиты", "Войти", true,
                        Reactive.Text(new TextInput { PlaceholderText = "Пароль двухэтапной проверки", IsSecure = true }, model, () => model.Password, value => model.Password = value),
                        model.SubmitPasswordAsync)),
            });
    }

    /// <summary>
    /// Builds one sign-in step: a labelled input with the model's error, a submit button, an
    /// optional change-number button and a retry countdown caption.
    /// </summary>
    private static Control Step(TelegramLoginModel model, bool isPrimary, string label, string submit, bool canChangePhone,
        TextInput input, Func<System.Threading.Tasks.Task> action)
    {
        // The input stays disabled while a submission is in progress.
        Reactive.Enabled(input, model, () => !model.IsSubmitting);
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking Enter as handled stops it from bubbling further, so a default button higher
            // up does not run the same action a second time.
            e.Handled = true;
            Detached.Run(action);
        };
        var field = Reactive.Watch(
            new FormField { Label = label, Content = input },
            model,
            item => item.Error = model.Error);
        // The submit button follows IsBlocked, while the input and the change-number button follow
        // IsSubmitting.
        var send = Reactive.Enabled(Ui.Button(submit, isPrimary ? "primary" : "secondary", action), model, () => !model.IsBlocked);
        // Only a primary step becomes the default button that Enter activates on the surrounding
        // form.
        send.IsDefault = isPrimary;
        var actions = Ui.Line(8, send, canChangePhone ? Reactive.Enabled(Ui.Button("Изменить номер", "secondary", model.Restart), model, () => !model.IsSubmitting) : null);
        var retry = Reactive.Watch(
            Ui.Text(null, "caption", "TextSecondary", wrap: true),
            model,
            block =>
            {
                // The caption is hidden when RetryIn is zero or less, but its text is still
                // refreshed on every change.
                block.IsVisible = model.RetryIn > 0;
                block.Text = $"Повторить можно через {TelegramLoginModel.RetryLabel(model.RetryIn)}";
            });
        return Ui.Stack(12, field, actions, retry);
    }
}
