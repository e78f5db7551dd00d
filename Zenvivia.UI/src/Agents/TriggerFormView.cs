/*
 * Builds the Avalonia sheet that creates, edits and deletes a trigger, binding every control to a
 * TriggerFormModel through a Live scope so the controls refresh as the model changes. Build stacks
 * the error hint, the channel and kind pair, the bot or API channel section and, for timed
 * triggers only, the schedule, action and delivery groups, then adds the delete, cancel and save
 * buttons to the footer. Inputs never mutate fields in place: each one assigns a `with` copy of
 * model.Values. Confirmations are driven by model.Sheet: a button sets it, Sheet renders the
 * matching confirmation or secret sheet, and closing sets it back to null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using static Zenvivia.UI.Kit.SegmentedTabs;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Форма триггера: создание, правка и удаление.
/// </summary>
internal static class TriggerFormView
{
    /// <summary>
    /// Select-option id meaning "no explicit target". Delivery maps it to a null PeerId or ChatId
    /// and maps null back to it, so the default entry stays selected when nothing is chosen.
    /// </summary>
    private const string DefaultTarget = "__default__";

    public static SheetScaffold Build(TriggerFormModel model, Live live)
    {
        // Ui.When builds this block under its own scope only while model.IsTimed is true. A plain
        // channel trigger therefore shows no schedule, action or delivery settings.
        var timing = Ui.When(live, () => model.IsTimed, scope => Ui.V(24, [Timing(model, scope), TriggerActionView.Build(model, scope), Delivery(model, scope)]));
        var body = Ui.V(24, [
            Ui.Hint(live, () => model.Error, AgentTone.Danger),
            Pair(model, live),
            Ui.Switch(live, () => model.BotChannel, (channel, scope) => channel is { } bot ? ChannelsView.Bot(model, bot, scope) : (Control?)null),
            Ui.When(live, () => model.Values.Channel == AgentChannel.Api, scope => ChannelsView.Api(model, scope)),
            timing]);

        // Pressing this button does not delete anything. It sets model.Sheet to a Delete sheet,
        // and Sheet then shows the confirmation that calls DeleteAsync. The button is visible only
        // for an already saved timed trigger.
        var remove = Ui.Bind(Ui.Danger("Удалить триггер", () => model.Sheet = new TriggerSheet(TriggerSheetKind.Delete)), live,
            (Button button) =>
            {
                button.IsVisible = model.Editing is not null && model.IsTimed;
                button.IsEnabled = !model.IsBusy;
            });
        // The content is passed empty because the binding below sets it on every refresh: "Создать
        // триггер" while Editing is null, otherwise "Сохранить".
        var save = Ui.Bind(Ui.Press("", () => Ui.Fire(model.SaveAsync()), "primary"), live,
            (Button button) =>
            {
                button.Content = model.Editing is null ? "Создать триггер" : "Сохранить";
                // Saving is also blocked while RunFields is loading, in addition to while the
                // model is busy.
                button.IsEnabled = !model.IsBusy && !model.RunFields.IsLoading;
                // Enter triggers Save only while no confirmation sheet is set on the model.
                button.IsDefault = model.Sheet is null;
            });

        var sheet = new SheetScaffold { Width = 640, MinHeight = 560, MaxHeight = 680, CloseCommand = new Command(model.Close), Content = body };
        sheet.FooterLeading.Add(remove);
        sheet.Footer.Add(Ui.Enabled(Ui.Press("Отмена", model.Close, "secondary"), live, () => !model.IsBusy));
        sheet.Footer.Add(save);
        // The title is bound rather than set once, because it is read from model.Title on every
        // refresh.
        return Ui.Bind(sheet, live, (SheetScaffold node) => node.Title = model.Title);
    }

    /// <summary>Подтверждения: удаление триггера, отключение бота и повторный показ ключа.</summary>
    public static Control Sheet(TriggerFormModel model, TriggerSheet sheet, Live live) => sheet.Kind switch
    {
        TriggerSheetKind.Delete => Ui.ConfirmSheet(live, "Удаление триггера", model.DeleteMessage, "Удалить",
            () => model.IsDeleting, () => model.Sheet = null, () => Ui.Fire(model.DeleteAsync()), "Отмена"),
        TriggerSheetKind.DisconnectBot => Ui.ConfirmSheet(live, "Отключение бота", model.DisconnectMessage, "Отключить",
            () => model.IsDisconnecting, () => model.Sheet = null, () => Ui.Fire(model.DisconnectBotAsync()), "Отмена"),
        TriggerSheetKind.Key when sheet.Key is { } key => Ui.ConfirmSheet(live, "Отзыв ключа",
            ApiRules.RevokeText(key.Name.Length == 0 ? "Без названия" : key.Name, ApiRules.Prefix(key)), "Отозвать",
            () => model.Api.IsRevoking, () => model.Sheet = null, () => Ui.Fire(model.Api.RevokeAsync(key)), "Отмена"),
        _ => ChannelsView.SecretSheet(model.Api, sheet.Created, live, () => model.Sheet = null),
    };

    /// <summary>Канал и тип запуска: у нового триггера — списки (сочетание проверяется в <see cref="TriggerRules"/>),
    /// у созданного — не меняются: новая пара означает другой триггер.</summary>
    private static Control Pair(TriggerFormModel model, Live live)
    {
        // For a saved trigger, channel and kind appear as read-only badges, and the row is named
        // by TriggerRules.PairLabel. The hint depends on IsTimed. For a new trigger, a tab is
        // shown for every AgentChannel and TriggerKind value, disabled when CanChoose rejects it
        // or the model is busy. A channel change goes through model.SetChannel, while a kind
        // change only replaces Values.Kind. PairNotes appear only when the list is non-empty.
        var pair = Ui.Switch(live, () => model.Editing is not null,
            (bool isEditing, Live scope) => isEditing
                ? Ui.Field(scope, "Канал и тип запуска", Ui.Bind(Ui.H(6,
                    Ui.Bind(new Badge(), scope, (Badge badge) => badge.Text = ChannelCopy.Title(model.Values.Channel)),
                    Ui.Bind(new Badge(), scope, (Badge badge) => badge.Text = TriggerCopy.KindTitle(model.Values.Kind))),
                    scope, (StackPanel row) => Ui.Named(row, TriggerRules.PairLabel(model.Values.Channel, model.Values.Kind))),
                    () => model.IsTimed
                        ? "Канал и тип у созданного триггера не меняются: это другая пара — добавьте новый триггер."
                        : "Обычный триггер канала не удаляется: чтобы агент не отвечал в канале, поставьте его на паузу.",
                    null)
                : Ui.V(16,
                    Ui.Field(scope, "Канал", Ui.Tabs(scope,
                        () => [.. Enum.GetValues<AgentChannel>().Select(channel => new Tab(channel, ChannelCopy.Title(channel),
                            IsDisabled: !model.CanChoose(channel) || model.IsBusy))],
                        () => model.Values.Channel, model.SetChannel),
                        null, () => model.Message(TriggerField.Channel)),
                    Ui.Field(scope, "Тип запуска", Ui.Tabs(scope,
                        () => [.. Enum.GetValues<TriggerKind>().Select(kind => new Tab(kind, TriggerCopy.KindTitle(kind),
                            IsDisabled: !model.CanChoose(kind) || model.IsBusy))],
                        () => model.Values.Kind, (TriggerKind kind) => model.Values = model.Values with { Kind = kind }),
                        () => TriggerCopy.KindHint(model.Values.Kind), () => model.Message(TriggerField.Kind)),
                    Ui.Visible(Ui.Each(Ui.V(4), scope, () => model.PairNotes, note => note,
                        (Live _, Func<string?> note) => Ui.Hint(note(), AgentTone.Neutral)), scope, () => model.PairNotes.Count > 0)));
        // Every keystroke is cut to TriggerLimits.NameLength by AgentText.Prefix before it is
        // stored. The placeholder is an example name for timed triggers and the pair label for the
        // others.
        var name = Ui.Field(live, "Название", Ui.Bind(Ui.Input(live, () => model.Values.Name,
            (string text) => model.Values = model.Values with { Name = AgentText.Prefix(text, TriggerLimits.NameLength) }),
            live, (TextInput input) => input.PlaceholderText = model.IsTimed
                ? "Например, «Утренняя сводка»"
                : TriggerRules.PairLabel(model.Values.Channel, model.Values.Kind)),
            () => "Название видно в списке триггеров и в журнале запусков.", () => model.Message(TriggerField.Name));
        return Ui.V(16, pair, name);
    }

    /// <summary>Расписание с часовым поясом и тихими часами — только у триггера по времени.</summary>
    private static Control Timing(TriggerFormModel model, Live live)
    {
        // A Cron kind shows the calendar schedule editor with the cron error under it. Any other
        // kind shows a minutes field whose hint adds "Сейчас — …" only when WholeNumber yields an
        // int and IntervalText returns a non-empty string. The field error prefers the local
        // IntervalIssue over the model's message.
        var kind = Ui.Switch(live, () => model.Values.Kind == TriggerKind.Cron,
            (bool isCron, Live scope) => isCron
                ? Ui.V(16, new CalendarScheduleField(model, scope).View, Ui.Hint(scope,
                    () => model.Message(TriggerField.Cron), AgentTone.Danger))
                : Ui.Field(scope, "Интервал проверки, минут",
                    Ui.Sized(Ui.Input(scope, () => model.Values.Interval, (string text) => model.Values = model.Values with { Interval = text }), 140),
                    () => $"От 5 минут до {TriggerFormRules.IntervalLimitText} (7 суток).{((TriggerFormRules.WholeNumber(model.Values.Interval) is int minutes ? TriggerRules.IntervalText(minutes) : "") is { Length: > 0 } text ? " Сейчас — " + text + "." : "")}",
                    () => TriggerFormRules.IntervalIssue(model.Values) ?? model.Message(TriggerField.Interval)));

        // When the stored timezone id is missing from the cached list, it is appended as an extra
        // option labelled with its own id, so the current value can still be shown and selected.
        // Clearing the selection stores an empty string.
        var timezone = Ui.Field(live, "Часовой пояс", SelectFields.Select(live,
            () => Timezones.Value.Any(option => option.Id == model.Values.Timezone)
                ? Timezones.Value
                : [.. Timezones.Value, new SelectOption(model.Values.Timezone, model.Values.Timezone)],
            () => model.Values.Timezone, id => model.Values = model.Values with { Timezone = id ?? "" },
            "Часовой пояс", "Выберите",
            () => model.Values.Timezone,
            true), null, () => model.Message(TriggerField.Timezone));
        // The quiet-hours switch only toggles QuietEnabled. The start and end fields below stay in
        // Values even while hidden.
        var quiet = new RowGroup
        {
            Items =
            {
                Ui.SwitchRow(live, "Тихие часы",
                    () => model.Values.QuietEnabled,
                    value => model.Values = model.Values with { QuietEnabled = value },
                    "В это время регулярные проверки откладываются, а запуски в заданное время пропускаются."),
            },
        };
        // Three columns: From and To take equal shares, with a fixed 16-pixel gap in column 1.
        // From stays in the default column 0, and To is moved to column 2.
        var window = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        window.Children.Add(Ui.Field(live, "С", Ui.Input(live, () => model.Values.QuietStart, (string text) => model.Values = model.Values with { QuietStart = text }, "ЧЧ:ММ"), null, () => model.Message(TriggerField.QuietStart)));
        window.Children.Add(Column(2, Ui.Field(live, "До", Ui.Input(live, () => model.Values.QuietEnd, (string text) => model.Values = model.Values with { QuietEnd = text }, "ЧЧ:ММ"), null, () => model.Message(TriggerField.QuietEnd))));
        // The time inputs are visible only while quiet hours are enabled.
        var times = Ui.Visible(window, live, () => model.Values.QuietEnabled);
        return Ui.FormGroup("Расписание", null, kind, timezone, quiet, times);
    }

    /// <summary>
    /// Sets the attached Grid.Column property and returns the same control, so placement can be
    /// written inline inside Children.Add.
    /// </summary>
    public static T Column<T>(int column, T control) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>Куда писать ответ и сколько запусков в сутки допускает этот триггер.</summary>
    private static Control Delivery(TriggerFormModel model, Live live)
    {
        // Non-web channels pick a recipient. The first option is the trigger owner
        // (DefaultTarget), followed by the connection's active peers, or none if there is no
        // connection. Peer ids are written as invariant-culture strings and read back with
        // long.Parse, so selecting "12345" stores PeerId 12345. DefaultTarget or null stores null.
        // The web channel instead chooses between one chat and a new chat each run. The chat
        // picker is hidden while NewChatEachRun is set, and an untitled chat is listed under its
        // id.
        var output = Ui.Switch(live, () => model.Values.Channel == AgentChannel.Web,
            (bool isWeb, Live scope) => !isWeb
                ? Ui.Field(scope, "Получатель",
                    SelectFields.Select(scope, () => [new SelectOption(DefaultTarget, "Владелец триггера"), .. (model.Connection?.ActivePeers ?? [])
                        .Select(peer => new SelectOption(peer.ExternalChatId.ToString(System.Globalization.CultureInfo.InvariantCulture), TriggerFormRules.PeerLabel(peer)))],
                        () => model.Values.PeerId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? DefaultTarget,
                        id => model.Values = model.Values with { PeerId = id == DefaultTarget || id is null ? null : long.Parse(id, System.Globalization.CultureInfo.InvariantCulture) },
                        "Получатель", "Выберите", () => "Получатель не привязан", false, () => model.IsBusy),
                    () => "Получатель — тот, кто привязан к боту, или подключённая группа.", () => model.Message(TriggerField.Target))
                : Ui.V(16,
                    Ui.Named(Ui.Tabs<bool>(scope,
                        () => [new Tab(false, "В один чат"), new Tab(true, "Каждый раз в новый")],
                        () => model.Values.NewChatEachRun, value => model.Values = model.Values with { NewChatEachRun = value }), "Куда писать"),
                    Ui.Visible(Ui.Hint("Каждый запуск создаёт новый чат агента.", AgentTone.Neutral), scope, () => model.Values.NewChatEachRun),
                    Ui.Visible(Ui.Field(scope, "Чат",
                        SelectFields.Select(scope, () => [new SelectOption(DefaultTarget, "Журнал агента"),
                            .. (model.Chats.Value ?? []).Select(chat => new SelectOption(chat.Id, chat.Title.Length == 0 ? chat.Id : chat.Title))],
                        () => model.Values.ChatId ?? DefaultTarget,
                        id => model.Values = model.Values with { ChatId = id == DefaultTarget ? null : id },
                        "Чат", "Выберите", () => model.Values.ChatId, true, () => model.IsBusy),
                        () => "Без выбранного чата результат пишется в журнал агента.", () => model.Message(TriggerField.Target)), scope, () => !model.Values.NewChatEachRun)));

        // Разрешение на «рискованные» действия, которые триггер выполняет без подтверждения.
        var delivery = new RowGroup
        {
            Items =
            {
                Ui.SwitchRow(live, "Разрешить рискованные действия",
                    () => model.Values.AllowWriteTools,
                    value => model.Values = model.Values with { AllowWriteTools = value },
                    "Запись во внешние системы и скрипты без подтверждения: при запуске по времени подтвердить их некому.",
                    () => model.Values.AllowWriteTools && model.Agent?.AllowWriteTools == false
                        ? "У агента изменения во внешних сервисах запрещены (вкладка «Интеграции»): разрешение триггера без них не действует."
                        : null,
                    () => AgentTone.Warning,
                    () => model.IsBusy),
            },
        };
        // The run-limit error prefers the local RunLimitIssue over the model's message, which
        // mirrors the interval field.
        var limits = Ui.Field(live, "Лимит запусков в сутки", Ui.Sized(Ui.Input(live, () => model.Values.MaxRuns, (string text) => model.Values = model.Values with { MaxRuns = text }), 140), () => "От 1 до 288. Действует вместе с общим лимитом агента.", () => TriggerFormRules.RunLimitIssue(model.Values) ?? model.Message(TriggerField.MaxRuns));
        // The warning is suppressed while RunLimitIssue reports an error, so a value never shows
        // both an error and a warning at once.
        var warning = Ui.Hint(live, () => TriggerFormRules.RunLimitIssue(model.Values) is not null ? null : TriggerFormRules.RunLimitWarning(model.Values), AgentTone.Warning);

        // Group order fixes the on-screen order: target, daily limit, its warning, then the
        // risky-actions switch.
        return Ui.FormGroup("Доставка", null, output, limits, warning, delivery);
    }

    /// <summary>Список пояса собирается один раз: это сотни строк.</summary>
    private static readonly Lazy<IReadOnlyList<SelectOption>> Timezones = new(() =>
        [.. TimezoneOption.All().Select(option => new SelectOption(option.Id, option.Label))]);
}
