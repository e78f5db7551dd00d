/*
 * Builds an agent's triggers page as an Avalonia control tree bound to an AgentTriggersModel
 * through a Live source. Build chooses one of four Body states from the model's pending flag,
 * error and list count, and in the Rows state renders each trigger through Card, keyed by trigger
 * Id. Card reads its trigger through a delegate, so every binding re-reads the current item, and
 * it takes its button states from the model's RunBlock, RunningId and TogglingId. Facts yields
 * label/value pairs that Fact lays out, and Budget edits the shared daily limit through the
 * model's draft and save members.
 */
using Avalonia.Controls;
using Avalonia.Media;

using Zenvivia.Core.Agents;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Страница «Триггеры»: что заставляет агента работать. Строка плоская:
/// название, метки, запуск «сейчас» (только для запускающих на время, у
/// каждого своя кнопка), вход в настройки и «Вкл/Выкл». Ниже — общий лимит
/// запусков по времени.
/// </summary>
internal static class TriggersView
{
    public static Control Build(AgentTriggersModel model, Live live)
    {
        // IsPending is checked first, so a reload shows the loader even if an old error is still
        // set; the error is checked before the count. For example, IsPending false, Error null and
        // Count 0 give Empty. The Failed card's retry calls LoadAsync(true).
        var body = Ui.Switch<Body>(live,
            () => !model.State.IsPending ? model.State.Error is null
                ? model.List.Count == 0 ? Body.Empty : Body.Rows
                : Body.Failed
                : Body.Loading,
            (state, scope) => state switch
            {
                Body.Loading => new BrandLoader
                {
                    IsLarge = true, MinHeight = 200,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                },
                Body.Failed => Ui.Card(Ui.InlineError(model.State.Error ?? "",
                    () => Ui.Fire(model.LoadAsync(true)))),
                Body.Empty => Ui.Hint("Триггеров пока нет. Добавьте первый, чтобы агент начал работать в канале.", AgentTone.Neutral),
                _ => Ui.Each<StackPanel, AgentTrigger>(
                    Ui.Named(Ui.V(12), "Триггеры агента"), scope, () => model.List, trigger => trigger.Id,
                    (card, trigger) => Card(model, card, trigger)),
            });

        // Both warnings and the budget group appear only while HasTimed is true, so channels with
        // only ordinary triggers see none of them.
        Control form = Ui.FormColumn(
            Ui.V(12,
                Ui.Hint("Триггер — пара «канал + тип запуска». Обычный триггер на канал один: агент либо отвечает в этом канале, либо нет. Триггеров по времени может быть несколько.", AgentTone.Neutral),
                Ui.Enabled(Ui.Press("Добавить триггер", model.StartCreating, "secondary"),
                    live, () => model.CanAdd)),
            Ui.Visible(Ui.Hint("Запуски по времени выключены на сервере: триггеры по расписанию и проактивные сохраняются, но не срабатывают.", AgentTone.Warning),
                live, () => model.HasTimed && model.IsProactiveOff),
            Ui.Visible(Ui.Hint("Агент выключен: триггеры по времени не срабатывают, пока его не включат.", AgentTone.Warning),
                live, () => model.HasTimed && model.Owner.Agent?.Enabled == false),
            body,
            Ui.Visible(Budget(model, live), live, () => model.HasTimed));

        return new SectionScroll { Content = form };
    }

    private static StackPanel Budget(AgentTriggersModel model, Live live)
    {
        TextInput input = Ui.Input(live, () => model.BudgetText, text => model.BudgetDraft = text);
        // Pressing Return calls SaveBudgetAsync directly, without the validity, dirty and
        // in-flight conditions that gate the button below.
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Return)
            {
                Ui.Fire(model.SaveBudgetAsync());
            }
        };
        // The button is enabled only when the draft is valid, differs from the saved value and no
        // budget save is in flight.
        Button save = Ui.Enabled(Ui.Press("Сохранить лимит", () => Ui.Fire(model.SaveBudgetAsync()), "secondary"), live,
            () => model.IsBudgetValid && model.IsBudgetDirty && !model.IsSavingBudget);
        // The field's error callback returns null while the budget is valid, which hides the
        // message.
        return Ui.FormGroup("Общий лимит запусков по времени", "Сколько запусков без запроса агент делает за сутки по всем триггерам. У каждого триггера есть и свой лимит.",
            Ui.Field(live, "Запусков в сутки по всем триггерам", Ui.H(8, Ui.Sized(input, 120), save),
                error: () => model.IsBudgetValid ? null : TriggerCopy.BudgetInvalid));
    }

    /// <summary>
    /// The trigger is passed as a Func so that each binding re-reads the current item that Each
    /// holds for this Id, instead of capturing one snapshot.
    /// </summary>
    private static Control Card(AgentTriggersModel model, Live live, Func<Zenvivia.Core.Agents.AgentTrigger> trigger)
    {
        TextBlock title = Ui.Text(live, "labelStrong", () => TriggerRules.Title(trigger()), "Nk.TextStrong");
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        StackPanel badges = Ui.H(6,
            Ui.Bind(new Badge(), live, item => item.Text = ChannelCopy.Title(trigger().Channel)),
            Ui.Bind(new Badge(), live, item => item.Text = TriggerCopy.KindTitle(trigger().Kind)),
            Ui.Mark(live, () => TriggerRules.State(trigger())));

        // Кнопка на каждый запускающий на время триггер. Пока прошлый запуск
        // этого триггера не вернулся, кнопка недоступна.
        IconButton run = Ui.Bind(Ui.IconPress("play", "", () => Ui.Fire(model.RunNowAsync(trigger()))),
            live, button =>
            {
                string? block = model.RunBlock(trigger());
                // While this trigger's run is in flight, the icon switches from play to hourglass.
                button.Symbol = AgentsIcons.Symbol(model.RunningId == trigger().Id ? "hourglass" : "play");
                // If RunBlock gives a reason, it becomes the help text; otherwise the help text
                // names the trigger to run.
                button.Help = block ?? "Запустить сейчас: " + TriggerRules.Title(trigger());
                // The button is built for every card but stays hidden unless the trigger kind is
                // timed.
                button.IsVisible = TriggerKinds.IsTimed(trigger().Kind);
                // Enabled only when RunBlock returns null and this trigger is not the one
                // currently running.
                button.IsEnabled = block is null && model.RunningId != trigger().Id;
            });

        IconButton settings = Ui.Bind(
            Ui.IconPress("gearshape", "", () => model.Configure(trigger())),
            live, button => button.Help = "Настроить: " + TriggerRules.Title(trigger()));

        // The toggle is disabled while its own toggle request is in flight or while
        // NeedsConnection holds for the trigger.
        Avalonia.Controls.Primitives.ToggleButton toggle = Ui.Bind(
            Ui.Toggle(live, "", () => trigger().Enabled, value => Ui.Fire(model.ToggleAsync(trigger(), value)),
                () => model.TogglingId == trigger().Id || NeedsConnection(trigger())),
            live,
            item =>
            {
                // a11y-имя: подсказка не входит в дерево доступности, а голый
                // «Вкл/выкл» в списке из десятка таких кнопок бесполезен.
                Ui.Named(item, "Включить: " + TriggerRules.Title(trigger()));
                // A null tip removes the tooltip once the trigger no longer needs a connection.
                Ui.Tip(item, NeedsConnection(trigger()) ? "Сначала подключите бота этого канала в настройках триггера." : null);
            });

        // Вторая строка — только у запускающих на время: расписание, действие,
        // последний и следующий запуск.
        StackPanel facts = Ui.Visible(Ui.Each<StackPanel, (string, string)>(
                Ui.V(4), live,
                () => Facts(model, trigger()), fact => fact.Item1,
                (row, fact) => Fact(row, fact().Item1, () => fact().Item2, 130)),
            live, () => TriggerKinds.IsTimed(trigger().Kind));

        return Ui.Card(Ui.V(12,
            Ui.Split(Ui.V(6, title, badges), Ui.H(8, run, settings, toggle), 8),
            facts));
    }

    // Строка перечисления факта: подпись колонкой слева, значение растягивается.
    public static Control Fact(Live live, string label, Func<string> value, double labelWidth)
    {
        // The caption is docked left at a fixed width (Card passes 130) with an 8-unit right gap;
        // the value fills the rest and wraps.
        TextBlock caption = Ui.Dock(Ui.Sized(Ui.Text("caption", label, "Nk.TextSecondary"), labelWidth), Dock.Left);
        caption.Margin = new Avalonia.Thickness(0, 0, 8, 0);
        TextBlock text = Ui.Text(live, "caption", value, "Nk.Text");
        text.TextWrapping = TextWrapping.Wrap;
        return new DockPanel
        {
            Children =
            {
                caption,
                text,
            },
        };
    }

    /// <summary>
    /// Yields nothing for non-timed kinds. Otherwise the order is schedule (only if non-empty),
    /// action, last run (only if LastRunAt is set) and next run (only if enabled). Each label
    /// appears at most once, so it can serve as the Each key.
    /// </summary>
    private static IEnumerable<(string, string)> Facts(AgentTriggersModel model, Zenvivia.Core.Agents.AgentTrigger item)
    {
        if (!TriggerKinds.IsTimed(item.Kind))
        {
            yield break;
        }

        string? schedule = TriggerRules.ScheduleText(item);
        if (schedule is { Length: > 0 })
        {
            yield return ("Расписание", schedule);
        }

        // Only the action "workflow" names a workflow, falling back to a not-found text when
        // WorkflowName returns null; any other action reads as running an instruction.
        yield return ("Действие", item.Action == "workflow"
            ? "Запускает воркфлоу «" + (model.WorkflowName(item) ?? "воркфлоу не найден") + "»"
            : "Выполняет инструкцию");

        if (item.LastRunAt is { } lastRun)
        {
            // When a status is present, its text is lowercased and appended after " · " to the
            // formatted time; otherwise only the time is shown.
            string outcome = item.LastStatus is { } status ? " · " + RunRules.StatusText(status).ToLowerInvariant() : "";
            yield return ("Последний запуск", AgentFormat.DateTime(lastRun) + outcome);
        }

        if (item.Enabled)
        {
            // An enabled trigger with no NextRunAt shows a placeholder instead of a time.
            yield return ("Следующий запуск", item.NextRunAt is { } next ? AgentFormat.DateTime(next) : "Время следующего запуска пока не назначено");
        }
    }

    // Выключенный триггер без подключённого бота канала включить нельзя:
    // сначала нужно подключение в настройках триггера.
    private static bool NeedsConnection(Zenvivia.Core.Agents.AgentTrigger item) =>
        !item.Connected && !item.Enabled;

    /// <summary>
    /// The values are produced only by the selector in Build and mapped there to loader, error
    /// card, hint or rows.
    /// </summary>
    private enum Body
    {
        Loading,
        Failed,
        Empty,
        Rows,
    }
}
