/*
 * Builds the Avalonia control tree for an agent's settings page from an AgentSettingsModel,
 * binding each displayed value, visibility and enabled flag to the model through a Live instance.
 * Build adds the header actions and picks loading, error or loaded content from the model's load
 * state. Loaded and Form then nest Switch regions keyed on the current tab and form section, and
 * each region gets its own scope. Sheet turns the model's current SettingsSheet into an
 * unsaved-changes, delete, publish or archive sheet. Form field handlers never change model.Values
 * in place: each one assigns a new copy made with a `with` expression.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Settings of an agent: status and maintenance row, presentation, tabs.
/// Each tab is its own Switch region, so switching tabs renders one subtree.
/// The dirty-changes sheet asks for confirmation when the visitor leaves a page
/// or switches tabs with unsaved edits.
/// </summary>
internal static class SettingsView
{
    /// <summary>
    /// Sentinel id for the "no project" option. Main writes it back as a null ProjectId and reads a
    /// null ProjectId as this id, so the select always has a matching option.
    /// </summary>
    private const string NoProject = "__none__";
    /// <summary>
    /// In this view the limit is enforced only by disabling the add button once the count reaches
    /// it, and the hint text quotes it.
    /// </summary>
    private const int StartersLimit = 6;

    /// <summary>
    /// Each header action stays hidden until model.Agent is non-null. The title falls back to a
    /// fixed placeholder while the agent is missing.
    /// </summary>
    public static Control Build(AgentSettingsModel model, Live live)
    {
        var page = new SectionPage { BackCommand = new Command(model.Back) };
        // Both the label and the toggle read Agent?.Enabled == true, so a missing agent reads as
        // disabled. The whole row is hidden until the agent is loaded.
        page.Actions.Add(Ui.Visible(Ui.Margin(Ui.H(8,
            Ui.Text(live, "label", () => model.Agent?.Enabled == true ? "Включён" : "Выключен", "Nk.TextSecondary"),
            Ui.Toggle(live, "Агент включён", () => model.Agent?.Enabled == true,
                value => Ui.Fire(model.SetEnabledAsync(value)), () => model.IsToggling)), 0, 0, 8, 0),
            live, () => model.Agent != null));
        // The copy button needs a loaded agent and CanCopy to be visible. It is disabled while
        // IsCopying is set, which blocks a second copy request during the first.
        page.Actions.Add(Ui.Bind(Ui.Tip(Ui.Press("Создать копию", model.CopyAgent, "secondary"),
            "Личная копия агента: тот же промпт, модель, средства и воркфлоу"), live,
            button =>
            {
                button.IsVisible = model.Agent != null && model.CanCopy;
                button.IsEnabled = !model.IsCopying;
            }));
        // Save is visible once the agent loads, but it is enabled only while CanSave holds.
        page.Actions.Add(Ui.Bind(Ui.Press("Сохранить", () => Ui.Fire(model.SaveAsync()), "primary"), live,
            button =>
            {
                button.IsVisible = model.Agent != null;
                button.IsEnabled = model.CanSave;
            }));
        // The content is keyed on State.Kind. Loaded builds the tabbed view, and Failed shows the
        // error with a retry that re-runs LoadAsync. Any other kind, including one added later,
        // shows the loading placeholder.
        page.Content = Ui.Switch(live, () => model.State.Kind, (kind, scope) => kind switch
        {
            LoadKind.Loaded => Loaded(model, scope),
            LoadKind.Failed => new ErrorState { Message = model.State.Error,
                RetryCommand = new Command(() => Ui.Fire(model.LoadAsync())) },
            _ => new LoadingState()
        });
        // Rebound on each update. The subtitle becomes null when Detail or its Bot is missing.
        return Ui.Bind(page, live, p =>
        {
            p.Title = model.Agent?.Name ?? "Агент";
            p.Subtitle = model.Detail?.Bot?.Handle;
        });
    }

    /// <summary>
    /// The tab strip is hidden when model.Tabs has one entry or none. The body is keyed on
    /// model.Tab: Triggers and Runs get their own views, and every other tab falls back to the
    /// settings form.
    /// </summary>
    private static Control Loaded(AgentSettingsModel model, Live live)
    {
        Control tabs = Ui.Visible(Ui.Dock(Ui.Margin(Ui.Tabs(live,
            () => [.. model.Tabs.Select(tab => new SegmentedTabs.Tab(tab, SettingsCopy.Title(tab)))],
            () => model.Tab, value => model.Select(value)), 32, 0, 32, 16), Dock.Top),
            live, () => model.Tabs.Count > 1);
        Control body = Ui.Switch(live, () => model.Tab, (tab, scope) => tab switch
        {
            SettingsTab.Triggers => TriggersView.Build(model.Triggers, scope),
            SettingsTab.Runs => new RunsView(model.Runs, model.OpenChat),
            _ => Form(model, scope)
        });
        // The tabs are added before the body and docked to the top. The DockPanel then lets the
        // last child, the body, fill the remaining space, so swapping this order would break the
        // layout.
        DockPanel page = new();
        page.Children.Add(tabs);
        page.Children.Add(body);
        return page;
    }

    /// <summary>
    /// Unsaved, DeleteAgent and Publish are matched explicitly. Every other kind falls through to
    /// the archive confirmation, whose text adds an owner-only warning when
    /// Access.LosesAgentOnArchive is true. Cancelling any confirmation sets model.Sheet to null.
    /// </summary>
    public static Control Sheet(AgentSettingsModel model, SettingsSheet sheet, Live live) => sheet.Kind switch
    {
        SettingsSheetKind.Unsaved => UnsavedSheet(model, sheet.Question, live),
        SettingsSheetKind.DeleteAgent => Ui.ConfirmSheet(live, "Удаление агента",
            $"Удалить агента «{model.Agent?.Name}»? Бот будет отключён, прогоны удалены, треды уйдут в архив чатов.",
            "Удалить", () => model.IsDeleting, () => model.Sheet = null,
            () => Ui.Fire(model.DeleteAgentAsync()), "Отмена"),
        SettingsSheetKind.Publish => PublishSheet(model, live),
        _ => Ui.ConfirmSheet(live, "Отправить агента в архив?",
            model.Access.LosesAgentOnArchive
                ? "Агент перестанет отвечать в чатах, ботах и по API, его триггеры не сработают. Выдачи сохранятся. Архивный агент виден только владельцу: вернуть его из архива сможет только он."
                : "Агент перестанет отвечать в чатах, ботах и по API, его триггеры не сработают. Выдачи сохранятся.",
            "В архив", () => model.Access.IsArchiving, () => model.Sheet = null,
            () => Ui.Fire(model.Access.ArchiveAsync()), "Отмена")
    };

    /// <summary>
    /// Both footer buttons are disabled while IsSaving, so save and discard can't overlap. Closing
    /// the sheet calls CancelLeave. The hint shows the validation issue's message first and falls
    /// back to FormError.
    /// </summary>
    public static SheetScaffold UnsavedSheet(AgentSettingsModel model, DraftQuestion question, Live live)
    {
        TextBlock message = Ui.Text("label", SettingsCopy.Message(question), "Nk.Text");
        message.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        Button save = Ui.Enabled(Ui.Press("Сохранить", () => Ui.Fire(model.SaveAndLeaveAsync()), "primary"),
            live, () => !model.IsSaving);
        // IsDefault lets the Enter key trigger save.
        save.IsDefault = true;
        SheetScaffold sheet = new()
        {
            Title = "Несохранённые изменения",
            Width = 460,
            MinHeight = 210,
            CloseCommand = new Command(model.CancelLeave),
            Content = Ui.V(12, message, Ui.Hint(live, () => model.ValidationIssue?.Message ?? model.FormError,
                AgentTone.Danger))
        };
        sheet.Footer.Add(Ui.Enabled(Ui.Press("Отменить изменения", model.DiscardAndLeave, "secondary"),
            live, () => !model.IsSaving));
        sheet.Footer.Add(save);
        return sheet;
    }

    /// <summary>
    /// The subtitle depends on whether the agent's scope is Platform. A null agent also takes the
    /// non-platform text.
    /// </summary>
    public static SheetScaffold PublishSheet(AgentSettingsModel model, Live live)
    {
        // The sheet reads and writes only the AccessEditor, apart from the scope check and
        // closing.
        AccessEditor editor = model.Access;
        Button publish = Ui.Enabled(Ui.Press("Опубликовать", () => Ui.Fire(editor.PublishAsync()), "primary"),
            live, () => !editor.IsPublishing);
        publish.IsDefault = true;
        SheetScaffold sheet = new()
        {
            Title = "Публикация версии",
            Subtitle = model.Agent?.Scope == AgentScope.Platform
                ? "С этой версии начнут работать пользователи всех организаций."
                : "С этой версии начнут работать все, кому агент доступен.",
            Width = 520,
            MinHeight = 330,
            CloseCommand = new Command(() => model.Sheet = null),
            Content = Ui.V(12,
                Ui.Field("Что изменилось", Ui.Area(live, () => editor.PublishSummary,
                        text => editor.PublishSummary = AgentText.Prefix(text, AgentLimits.VersionSummary),
                    "Например: добавил проверку доверенностей и новый воркфлоу.", minHeight: 88),
                    "Описание видно в истории версий. Его можно не заполнять."),
                Ui.Hint(live, () => editor.PublishError, AgentTone.Danger))
        };
        // Cancel is disabled while publishing, like the publish button.
        sheet.Footer.Add(Ui.Enabled(Ui.Press("Отмена", () => model.Sheet = null, "secondary"),
            live, () => !editor.IsPublishing));
        sheet.Footer.Add(publish);
        return sheet;
    }

    /// <summary>
    /// The section tabs list every SettingsSection value in the order Enum.GetValues returns them.
    /// The tabs are docked outside the scroll, so they stay in place while the section content
    /// scrolls, with FormError shown above it.
    /// </summary>
    private static Control Form(AgentSettingsModel model, Live live)
    {
        Control tabs = Ui.Dock(Ui.Margin(Ui.Tabs(live,
            () => [.. Enum.GetValues<SettingsSection>().Select(section =>
                new SegmentedTabs.Tab(section, SettingsSections.Title(section)))],
            () => model.Section, section => model.Select(section)), 32, 0, 32, 16), Dock.Top);
        // Any section not matched here, including the one that comes first by default, renders
        // Main.
        Control content = Ui.Switch(live, () => model.Section, (section, scope) => section switch
        {
            SettingsSection.Skills => SettingsSectionsView.Skills(model, scope),
            SettingsSection.Plugins => SettingsSectionsView.Plugins(model, scope),
            SettingsSection.Integrations => SettingsSectionsView.Integrations(model, scope),
            SettingsSection.Tools => SettingsSectionsView.Tools(model, scope),
            SettingsSection.Workflows => SettingsSectionsView.Workflows(model, scope),
            SettingsSection.Access => SettingsSectionsView.Access(model, scope),
            _ => Main(model, scope)
        });
        SectionScroll scroll = new()
        {
            Content = Ui.FormColumn(Ui.Hint(live, () => model.FormError, AgentTone.Danger), content)
        };
        DockPanel page = new();
        page.Children.Add(tabs);
        page.Children.Add(scroll);
        return page;
    }

    /// <summary>
    /// The main form has four groups plus a delete group. The delete group is visible only when
    /// CanDelete is true and opens the DeleteAgent sheet. Text fields are cut to their AgentLimits
    /// length on each edit, except Brief, which is stored as typed.
    /// </summary>
    private static Control Main(AgentSettingsModel model, Live live) => Ui.V(24,
        Ui.FormGroup("Об агенте", null,
            Ui.Field(live, "Имя", Ui.Input(live, () => model.Values.Name,
                text => model.Values = model.Values with { Name = AgentText.Prefix(text, AgentLimits.Name) }, "Например, «ИИ Юрист»"),
                error: () => model.Error(AgentField.Name)),
            CatalogView.SlugField(live, () => model.Values.Slug,
                text => model.Values = model.Values with { Slug = AgentText.Prefix(text.ToLowerInvariant(), AgentLimits.Slug) },
                () => model.SlugState, () => model.SlugError,
                "Используется в адресе API агента. Латинские буквы в нижнем регистре, цифры и дефис, от 3 до 40 знаков; первый знак — буква.",
                () =>
                {
                    // The offered slug is applied only when SlugState.Offer is non-null. It is
                    // written as is, without lowercasing or truncation.
                    string? offer = model.SlugState.Offer;
                    if (offer != null) model.Values = model.Values with { Slug = offer };
                }),
            Ui.Field(live, "Описание", Ui.Area(live, () => model.Values.Description,
                    text => model.Values = model.Values with { Description = AgentText.Prefix(text, AgentLimits.Description) },
                    "Например: проверяет договоры и готовит сводки по юридическим вопросам.", minHeight: 64),
                () => "Коротко о том, что агент умеет: описание видно в каталоге и на странице агента.",
                error: () => model.Error(AgentField.Description)),
            Ui.Field(live, "Значок", IconPicker(model, live), error: () => model.Error(AgentField.Icon))),
        Ui.FormGroup("Ответы агента", null,
            Ui.Field(live, "Системный промпт", Ui.Area(live, () => model.Values.Brief,
                    text => model.Values = model.Values with { Brief = text },
                    "Кто этот агент и что он делает. Например: «Ты дежурный по поддержке. Следи за очередью тикетов в Jira, отвечай на вопросы владельца о статусах и напоминай о просроченных.»", minHeight: 140),
                () => "Роль агента, тон, границы и что делать при нехватке данных. Целиком уходит в каждый ход.",
                error: () => model.Error(AgentField.Brief)),
            Ui.Field(live, "Модель", SelectFields.Select(live, () =>
                    [.. model.Models.Select(option => new SelectOption(option.Id, option.Name))],
                () => model.Values.ModelId, id => model.Values = model.Values with { ModelId = id ?? "" },
                "Модель", "Выберите модель", () => ModelOption.TitleFor(model.Values.ModelId, model.Models),
                true, null, null, () => model.Values.ModelId.Length > 0),
                error: () => model.Error(AgentField.Model)),
            StartersField(model, live)),
        Ui.FormGroup("Контекст и данные", null,
            Ui.Field(live, "Проект", SelectFields.Select(live, () =>
                [new SelectOption(NoProject, "Без проекта"),
                 .. (model.Projects.Value ?? []).Select(project => new SelectOption(project.Id, project.Name))],
                () => model.Values.ProjectId ?? NoProject,
                id => model.Values = model.Values with { ProjectId = id == NoProject ? null : id }, "Проект",
                "Выберите", () => model.Values.ProjectId, required: true),
                () => "Агент использует инструкции, файлы и базы знаний выбранного проекта в диалогах и при запусках.",
                error: () => model.Error(AgentField.Project)),
            new RowGroup
            {
                Items =
                {
                    Ui.SwitchRow(live, "Персональная память", () => model.Values.UseMemory,
                        value => model.Values = model.Values with { UseMemory = value },
                        "Агент учитывает сохранённые факты о вас и запоминает новые."),
                    Ui.SwitchRow(live, "Маскирование персональных данных",
                        () => !model.CanDisableMasking || model.Values.MaskingEnabled,
                        value => model.Values = model.Values with { MaskingEnabled = value },
                        "Персональные данные заменяются обезличенными перед отправкой в модель.",
                        () => model.Error(AgentField.Masking) ?? (model.CanDisableMasking ? null : "Обязательно по политике организации."),
                        () => model.Error(AgentField.Masking) == null ? AgentTone.Neutral : AgentTone.Danger,
                        disabled: () => !model.CanDisableMasking)
                }
            }),
        Ui.FormGroup("Заметки агента", null,
            Ui.Field(live, "Рабочие заметки", Ui.Area(live, () => model.Values.Notes,
                    text => model.Values = model.Values with { Notes = AgentText.Prefix(text, AgentLimits.Notes) },
                    "Агент сохранит здесь важное из своей работы.", minHeight: 80),
                () => "Рабочие заметки между запусками. Агент обновляет их сам, а вы можете внести правки.",
                error: () => model.Error(AgentField.Notes))),
        Ui.Visible(Ui.FormGroup("Удаление", "Бот будет отключён, прогоны удалены, треды уйдут в архив чатов.",
            Ui.Danger("Удалить агента", () => model.Sheet = new SettingsSheet(SettingsSheetKind.DeleteAgent, DraftQuestion.Leave))),
            live, () => model.CanDelete));

    /// <summary>
    /// Adds one 36×36 button per icon in AgentIcon.All to a wrapping panel.
    /// </summary>
    private static Control IconPicker(AgentSettingsModel model, Live live)
    {
        // MaxWidth limits how many buttons fit on one line before the panel wraps.
        WrapPanel grid = new() { ItemSpacing = 6, LineSpacing = 6, MaxWidth = 498, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (AgentIcon icon in AgentIcon.All)
        {
            Icon glyph = Ui.Glyph(icon.Symbol, 17, "Nk.TextSecondary");
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            Button button = Ui.Bind(Ui.Named(Ui.Tip(new Button { Classes = { "ghost" }, Width = 36, Height = 36, Content = glyph }, icon.Label), icon.Label), live,
                target =>
                {
                    // The selection compares the resolved stored icon with each icon's value. A
                    // stored value that Resolve maps to another icon therefore highlights the icon
                    // it resolves to.
                    bool selected = AgentIcon.Resolve(model.Values.Icon).Value == icon.Value;
                    target.Classes.Set("selected", selected);
                    // The glyph's foreground is rebound on each update so the tint follows the
                    // selected state.
                    glyph.Bind(Icon.ForegroundProperty, Ui.Tint(selected ? "Nk.AccentText" : "Nk.TextSecondary"));
                });
            // A click stores icon.Value directly, without going through Resolve.
            button.Click += (_, _) => model.Values = model.Values with { Icon = icon.Value };
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>
    /// Edits a list of up to StartersLimit starter prompts, one input row per entry.
    /// </summary>
    private static Control StartersField(AgentSettingsModel model, Live live)
    {
        bool Full() => model.Values.Starters.Count >= StartersLimit;
        // Rows are keyed by their index as a string, so a row's identity is its position in the
        // list. The rows container is hidden while the list is empty.
        Control rows = Ui.Visible(Ui.Each(Ui.V(8), live, () => Enumerable.Range(0, model.Values.Starters.Count),
            index => index.ToString(), (scope, row) =>
            {
                // The index is read once when the row is created and captured by the handlers
                // below.
                int index = row();
                // The bounds check returns an empty string when the list has shrunk but this row
                // has not yet been removed.
                Control input = Ui.Input(scope, () => index < model.Values.Starters.Count ? model.Values.Starters[index] : "",
                    text =>
                    {
                        // Edits to an index that no longer exists are dropped. Otherwise only the
                        // item at this index is replaced, truncated to Starters.MaxLength.
                        if (index < model.Values.Starters.Count)
                            model.Values = model.Values with
                            {
                                Starters = [.. model.Values.Starters.Select((item, at) => at == index
                                    ? AgentText.Prefix(text, Starters.MaxLength) : item)]
                            };
                    }, "Например: «Проверь договор поставки»");
                // Removal filters by position, and the label numbers rows from 1. For example,
                // removing index 1 from [a, b, c] gives [a, c]: the row keyed "2" goes away and
                // row "1" now reads c.
                Control remove = Ui.IconPress("trash", $"Убрать пример {index + 1}",
                    () => model.Values = model.Values with
                    {
                        Starters = [.. model.Values.Starters.Where((_, at) => at != index)]
                    });
                return Ui.Split(input, remove, 8);
            }), live, () => model.Values.Starters.Count > 0);
        // Adds an empty entry at the end. The button is disabled while Full() holds.
        Button add = Ui.Enabled(Ui.Press("Добавить пример", () => model.Values = model.Values with
        {
            Starters = [.. model.Values.Starters, ""]
        }, "secondary"), live, () => !Full());
        // Once the list is full, the hint switches to the limit notice. Field errors come from
        // model.Error for Starters.
        return Ui.Field(live, "Примеры запросов", Ui.V(8, rows, add),
            () => Full() ? $"Больше {StartersLimit} примеров добавить нельзя."
                : $"Подсказки на пустом экране чата с агентом: до {StartersLimit}, по одной в строке.",
            () => model.Error(AgentField.Starters));
    }
}
