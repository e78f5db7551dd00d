/*
 * Builds the Avalonia controls for one scenario screen from a ScenarioModel: a page with a back
 * command, header actions, a body that switches between loading, error, empty and tabbed content,
 * and modal sheets layered on top. Control properties and the choice of content come from
 * callbacks passed to Reactive.Watch, Region.Keyed and Region.Of, which read the model, so the
 * views keep almost no state of their own. User actions call model methods or set model flags, and
 * those flags in turn open or close sheets. The first attach of the page to the visual tree starts
 * the model load. SheetKey picks which sheet is open and Sheet maps that same key to a control, so
 * the two must change together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using PageHost = Zenvivia.UI.Kit.SectionPage;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Экран сценария: вкладки схемы, версий, триггеров, запусков, доступа и настроек.
/// В заголовке — действия публикации и сохранения.
/// </summary>
internal static class ScenarioViews
{
    /// <summary>
    /// Symbol name passed to the empty state shown when the loaded scenario has no version.
    /// </summary>
    private const string Symbol = "point.3.connected.trianglepath.dotted";

    /// <summary>Экран сценария с заголовком, действиями и окнами поверх.</summary>
    public static Control Scenario(ScenarioModel model, CustomizationContext context,
        Action onBack)
    {
        var page = Reactive.Watch(new PageHost { BackCommand = new Command(onBack) }, model,
            item =>
            {
                item.Title = model.Title;
                // An empty subtitle is turned into null rather than kept as an empty string.
                item.Subtitle = model.Subtitle.Length == 0 ? null : model.Subtitle;
            });

        // Shared by the menu, publish and save callbacks: the schema header actions apply only
        // when a version has loaded and the Schema tab is selected.
        bool IsSchema() => model.Detail.Value?.Version != null && model.Tab == ScenarioTab.Schema;

        // Watches the canvas as well as the model because ShowsProblems lives on model.Canvas; the
        // entries array is rebuilt from scratch on each run, so entries appear and disappear with
        // the model flags.
        var actionsMenu = Reactive.Watch(new RowMenu("Ещё действия со схемой", Array.Empty<MenuEntry>()),
            new[] { (INotifyPropertyChanged)model, model.Canvas }, item =>
        {
            item.IsVisible = IsSchema();
            var entries = new List<MenuEntry>();
            // One entry toggles the canvas problem overlay, and its label reads the current flag,
            // so it says "hide" while problems are shown and "check" otherwise.
            if (model.CanShowProblems)
                entries.Add(new MenuEntry(
                    model.Canvas.ShowsProblems ? "Скрыть проверку схемы" : "Проверить схему",
                    () => model.Canvas.ShowsProblems = !model.Canvas.ShowsProblems));
            if (model.ShowsUnpublish)
                entries.Add(new MenuEntry("Снять с публикации", () => model.IsConfirmingUnpublish = true));
            // The help entry is added unconditionally, so the menu always has at least one entry
            // whenever it is visible.
            entries.Add(new MenuEntry("Помощь по схеме", () => model.IsShowingHelp = true));
            item.Entries = [.. entries];
        });

        var publish = Reactive.Watch(Ui.Button("Опубликовать", "secondary",
            model.RequestPublish), model, item =>
        {
            item.IsVisible = IsSchema() && model.ShowsPublish;
            item.IsEnabled = model.CanPublish;
            // When publishing is blocked the tooltip gives the model's reason; otherwise it falls
            // back to the generic publish text.
            Ui.Tip(item, model.PublishDisabledReason ?? "Опубликовать воркфлоу");
        });
        // Lets the tooltip appear on hover while the button is disabled, which is when the
        // disabled reason matters.
        ToolTip.SetShowOnDisabled(publish, true);

        var save = Reactive.Watch(Ui.Named(Ui.Button("Сохранить", "primary", async () =>
        {
            // Re-checks the same condition that drives visibility, so a save started through the
            // Ctrl+S hotkey does nothing outside the schema tab or when saving is not offered.
            if (IsSchema() && model.ShowsSave)
                await model.SaveAsync();
        }), "Сохранить изменения"), model, item =>
        {
            item.IsVisible = IsSchema() && model.ShowsSave;
            item.IsEnabled = model.CanSave;
            // Tooltip priority: the model's disabled reason, then a hint that depends on IsDirty,
            // mentioning the hotkey only when there is something to save.
            Ui.Tip(item, model.SaveDisabledReason
                ?? (model.IsDirty ? "Сохранить изменения (Ctrl+S)" : "Нет несохранённых изменений"));
        });
        save.HotKey = new KeyGesture(Key.S, KeyModifiers.Control);
        ToolTip.SetShowOnDisabled(save, true);
        // The order of these Add calls sets the order of the header actions: menu, then publish,
        // then save.
        page.Actions.Add(actionsMenu);
        page.Actions.Add(publish);
        page.Actions.Add(save);

        // The body is keyed on the load state plus whether a version is missing. Loaded with no
        // version gives the empty state, Loaded with a version gives the tabs, Failed gives an
        // error with a retry that calls ReloadAsync, and every other state shows loading.
        page.Content = Parts.NoticeHost(context, Region.Keyed(model,
            () => (model.Detail.State, Missing: model.Detail.Value?.Version == null),
            a => a.State switch
            {
                LoadState.Loaded when a.Missing => new EmptyState
                {
                    Symbol = Symbol,
                    Title = "У сценария пока нет доступной версии.",
                },
                LoadState.Loaded => Tabs(model, context),
                LoadState.Failed => new ErrorState
                {
                    Message = model.Detail.Error,
                    RetryCommand = new Command(() => Detached.Run(model.ReloadAsync)),
                },
                _ => new LoadingState(),
            }));
        // The flag makes LoadAsync start only on the first attach; later attaches to the visual
        // tree do not reload the model.
        var isLoaded = false;
        page.AttachedToVisualTree += (_, _) =>
        {
            if (isLoaded) return;
            isLoaded = true;
            Detached.Run(model.LoadAsync);
        };
        // The sheet layer observes the model, Library, Runs and Access because SheetKey reads
        // properties from all four.
        return SheetLayer.Over(page, SheetLayer.For(new[]
        {
            (INotifyPropertyChanged)model,
            model.Library,
            model.Runs,
            model.Access,
        }, () => SheetKey(model), () => Sheet(model, context)));
    }

    /// <summary>Ключ открытого окна, null, когда окно закрыто.</summary>
    private static object? SheetKey(ScenarioModel model) =>
        model.IsConfirmingLeave ? "leave"
        : model.RestoreTarget is not null ? "restore"
        : model.IsConfirmingUnpublish ? "unpublish"
        : model.IsConfirmingPublish ? "publish"
        : model.IsShowingLibrary ? "library"
        : model.Library.Draft is not null ? "template"
        : model.IsShowingHelp ? "help"
        : model.Tab switch
        {
            ScenarioTab.Runs => (object?)model.Runs.Opened,
            ScenarioTab.Access => (object?)model.Access.AddForm ?? model.Access.Revoking,
            _ => null,
        };

    /// <summary>
    /// Calls SheetKey again and switches on its result. String keys come from model flags. Other
    /// keys are the objects themselves (an opened run, an access add form, a revoke target),
    /// matched by type. Because SheetKey checks in a fixed order, the leave prompt wins over every
    /// other sheet. For example, with IsConfirmingLeave and IsShowingHelp both true, only the leave
    /// sheet is shown. On the Access tab an add form takes precedence over a pending revoke.
    /// </summary>
    private static Control? Sheet(ScenarioModel model, CustomizationContext context) => SheetKey(model) switch
    {
        "leave" => Sheets.UnsavedChanges(model.LeaveMessage,
            () => Detached.Run(model.SaveAndLeaveAsync), model.DiscardAndLeave, model.Stay,
            model, () => model.IsSaving, () => model.CanSave),
        "restore" => Sheets.Confirm("Вернуть выбранное состояние?", model,
            () => new Sheets.ConfirmState(model.RestoreMessage,
                "Вернуть это состояние", model.IsRestoring, model.RestoreError),
            () => Detached.Run(model.RestoreAsync), model.CancelRestore),
        "unpublish" => Sheets.Confirm("Снять воркфлоу с публикации?", model,
            () => new Sheets.ConfirmState("Воркфлоу перейдёт в черновик. Читатели потеряют доступ к запуску, выдачи агентам будут сняты.",
                "Снять с публикации", model.IsUnpublishing, model.UnpublishError),
            () => Detached.Run(model.UnpublishAsync), () => model.IsConfirmingUnpublish = false),
        "publish" => PublishSheet(model),
        "library" => NodeLibraryViews.LibrarySheet(model),
        "template" => NodeLibraryViews.TemplateSheet(model.Library),
        "help" => CanvasOverlays.HelpSheet(!model.IsGraphModel,
            () => model.IsShowingHelp = false),
        ScenarioRunModel run => ScenarioTabsViews.RunSheet(run, context, model.Runs.CloseRun),
        ScenarioAccessAddModel add => ScenarioTabsViews.AccessAddSheet(add,
            () => model.Access.AddForm = null),
        AccessRevokeTarget revoke => Sheets.Confirm("Отозвать доступ?", model.Access,
            () => new Sheets.ConfirmState(model.Access.RevokeMessage(revoke),
                "Отозвать доступ", model.Access.IsChanging),
            () => Detached.Run(model.Access.ConfirmRevokeAsync),
            () => model.Access.Revoking = null),
        _ => null,
    };

    /// <summary>
    /// Окно подтверждения публикации; без модели — статичный вид без действий.
    /// </summary>
    public static SheetScaffold PublishSheet(ScenarioModel? model) => model is null
        ? Sheets.Confirm("Опубликовать воркфлоу?",
            "После публикации воркфлоу увидят пользователи, которым он выдан.",
            "Опубликовать", () => { }, () => { })
        : Sheets.Confirm("Опубликовать воркфлоу?", model,
            () => new Sheets.ConfirmState(
                "После публикации воркфлоу увидят пользователи, которым он выдан.",
                "Опубликовать", model.IsPublishing, model.PublishError),
            () => Detached.Run(model.PublishAsync),
            () => model.IsConfirmingPublish = false);

    /// <summary>Переключатель вкладок сценария и содержимое выбранной вкладки.</summary>
    private static Control Tabs(ScenarioModel model, CustomizationContext context)
    {
        // Tab headers come from ScenarioTabs.All with their titles, and selection goes through
        // model.SelectTab rather than being set directly.
        var tabs = Ui.Tabs(model, () => model.Tab, model.SelectTab,
            ScenarioTabs.All.Select(tab => (tab, ScenarioTabs.Title(tab))).ToArray());
        tabs.Margin = new Thickness(32, 0, 32, 16);
        // Content is rebuilt when model.Tab changes; any tab value not listed here falls through
        // to Settings.
        var content = Region.Keyed(model, () => model.Tab, tab => tab switch
        {
            ScenarioTab.Schema => (Control)Schema(model),
            ScenarioTab.Versions => Versions(model),
            ScenarioTab.Triggers => Triggers(model),
            ScenarioTab.Runs => ScenarioTabsViews.Runs(model.Runs),
            ScenarioTab.Access => ScenarioTabsViews.Access(model.Access),
            _ => Settings(model),
        });
        // The tab strip docks to the top and the content, added last, takes the remaining space.
        return new DockPanel
        {
            Children =
            {
                Ui.Dock(tabs, Dock.Top),
                content,
            },
        };
    }

    /// <summary>
    /// Вкладка «Схема»: уведомления сверху, под ними холст и панель инспектора
    /// выбранного шага или связи.
    /// </summary>
    private static Control Schema(ScenarioModel model)
    {
        // The edge inspector applies only when no step is inspected and the structure is editable;
        // otherwise the selected edge is ignored and null is returned.
        string? EdgeRail() => model.InspectedNodeId is not null || !model.CanEditStructure ? null : model.Canvas.SelectedEdgeId;

        // A node inspector takes precedence over an edge inspector. Closing the node panel calls
        // CloseInspector, while closing the edge panel clears the canvas edge selection, which
        // removes the key and the panel.
        var side = Region.Keyed(new[] { (INotifyPropertyChanged)model, model.Canvas },
            () => (NodeId: model.InspectedNodeId, EdgeId: EdgeRail()),
            key => key.NodeId is { } nodeId
                ? (Control?)NodeInspectorPanel.Create(model, nodeId, model.CloseInspector)
                : key.EdgeId is { } edgeId
                    ? EdgeInspectorPanel.Create(model, edgeId, () => model.Canvas.SelectEdge(null))
                    : null);

        Border rule = new() { Height = 1 };
        // A one-pixel divider whose background comes from the "Hairline" resource, placed between
        // the notices and the canvas.
        rule = Ui.Res(rule, Border.BackgroundProperty, "Hairline");
        var canvas = new ScenarioCanvasView(model);
        // The notices are rebuilt only when this tuple changes, so it lists every value Notices
        // reads, including IsReadOnly. A new read inside Notices must also be added here, or the
        // strip will go stale.
        var notices = Region.Keyed(model, () => (model.HasConflict, model.LatestVersionNumber,
            model.IsGraphModel, model.CanOverwrite, model.IsSaving, model.SaveError,
            model.StatusNotice, IsReadOnly(model)), _ => Notices(model));
        return new DockPanel { Children = { Ui.Dock(notices, Dock.Top), Ui.Dock(rule, Dock.Top), new SchemaLayout(canvas, side) } };
    }

    /// <summary>
    /// Версия только для просмотра: нет права правки, нет конфликта и не идёт сохранение.
    /// </summary>
    private static bool IsReadOnly(ScenarioModel model) =>
        !model.CanEdit && !model.HasConflict && !model.IsSaving;

    /// <summary>
    /// Полоса уведомлений схемы: конфликт сохранения или статус, затем пометка о просмотре.
    /// </summary>
    private static Control? Notices(ScenarioModel model)
    {
        var readOnly = IsReadOnly(model);
        // Returns null when there is no conflict, no status and the version is editable, so no
        // empty notice area is shown.
        if (!model.HasConflict && model.StatusNotice is null && !readOnly) return null;
        StackPanel column = Ui.Stack(8, Array.Empty<Control>());
        column.Margin = new Thickness(32, 0, 32, 12);
        // A conflict hides any status notice. The read-only note cannot accompany a conflict
        // because IsReadOnly requires HasConflict to be false.
        if (model.HasConflict)
        {
            var overwrite = Ui.Tip(Ui.Button("Перезаписать", "secondary", async () => await model.OverwriteAsync()),
                "Сохранить свои правки поверх схемы, которую сохранил другой пользователь");
            // Overwrite is enabled per CanOverwrite and is placed in the callout only for graph
            // models; the accept button is always shown and is disabled while saving.
            overwrite.IsEnabled = model.CanOverwrite;
            var accept = Ui.Button("Отменить правки и обновить", "secondary", model.AcceptLatestAsync);
            accept.IsEnabled = !model.IsSaving;
            // With LatestVersionNumber 7 this appends " Актуальная версия: v7."; with no number
            // nothing is appended.
            var latest = model.LatestVersionNumber is { } number ? $" Актуальная версия: v{number}." : "";
            column.Children.Add(Parts.Callout("Другой пользователь сохранил изменения. Перезапишите текущую схему своими правками или загрузите её с сервера." + latest,
                KitTone.Warning, null, Ui.Line(8, model.IsGraphModel ? overwrite : null, accept)));
            // A save error is shown only inside the conflict branch, under the callout.
            if (model.SaveError is { } saveError)
                column.Children.Add(Parts.InlineNote(saveError, KitTone.Danger));
        }
        else if (model.StatusNotice is { } notice)
        {
            // StatusNotice is a text and flag pair; a true flag renders it in the danger tone,
            // otherwise neutral.
            column.Children.Add(Parts.InlineNote(notice.Item1, notice.Item2 ? KitTone.Danger : KitTone.Neutral));
        }
        if (readOnly) column.Children.Add(Parts.InlineNote("Эта версия доступна только для просмотра.", KitTone.Neutral));
        return column;
    }

    /// <summary>Вкладка «Версии»: список версий сценария с запусками, просмотром и возвратом состояния.</summary>
    private static Control Versions(ScenarioModel model) => new SectionScroll
    {
        Content = Region.Of(model, () =>
        {
            var versions = model.Versions;
            StackPanel column = Ui.Stack(12, Parts.GroupHeader("Версии", versions.Count),
                Parts.InlineNote("Новые запуски используют опубликованную версию, старые сохраняют свою. Изменения вносятся в один рабочий черновик. В сценарии можно хранить до 100 версий.", KitTone.Neutral));
            // With no versions, only the header, the note and an empty-list hint are shown.
            if (versions.Count == 0)
            {
                column.Children.Add(Parts.ListHint("Версий пока нет"));
                return column;
            }
            var rows = new RowGroup();
            foreach (var version in versions)
            {
                // A version counts as current when its Id matches the version open in the schema,
                // which adds the "В схеме" suffix to its title.
                var current = version.Id == model.Version?.Id;
                var row = new ListRow
                {
                    Title = $"v{version.Number}{(current ? " · В схеме" : "")}",
                    Subtitle = VersionSubtitle(version),
                };
                row.Leading.Add(Parts.SymbolAvatar("clock.arrow.circlepath", 32));
                row.Trailing.Add(new Badge
                {
                    Text = WorkflowScenario.StatusLabel(version.Status),
                    Tone = version.Status == "published" ? KitTone.Positive : KitTone.Neutral,
                });
                if (version.RunCount > 0)
                {
                    // Локальной страницы фильтра по версии нет: переход ведёт к запускам
                    // сценария в целом, в подсказке это не обещается.
                    row.Trailing.Add(Ui.Named(Ui.Button($"Запуски: {version.RunCount}", "secondary", model.OpenRuns), $"Запуски версии v{version.Number}"));
                }
                row.Trailing.Add(Ui.Named(Ui.Button("Посмотреть схему", "secondary",
                    () => model.OpenVersion(version.Id)), $"Посмотреть схему v{version.Number}"));
                // The restore button is offered only for versions the model allows restoring; the
                // actual restore waits for the confirmation sheet that RequestRestore opens.
                if (model.CanRestore(version))
                    row.Trailing.Add(Ui.Named(Ui.Button("Вернуть это состояние", "secondary",
                        () => model.RequestRestore(version.Id)), $"Вернуть состояние v{version.Number}"));
                rows.Items.Add(row);
            }
            column.Children.Add(rows);
            return column;
        }),
    };

    /// <summary>
    /// Подзаголовок версии: описание, дата создания, отметка об отсутствии запусков
    /// и начало отпечатка.
    /// </summary>
    internal static string VersionSubtitle(WorkflowVersion version)
    {
        // The summary always comes first; the date and the no-runs mark are added only when they
        // apply.
        List<string> parts = [version.Summary];
        if (version.CreatedAt is { } created)
            parts.Add("создана " + Format.NumericDateTime(created));
        if (version.RunCount == 0)
            parts.Add("запусков нет");
        // The fingerprint is cut to its first 12 characters; a shorter one, such as 8 characters,
        // is kept whole by Math.Min.
        var print = version.Fingerprint.Length == 0
            ? ""
            : "Отпечаток: " + version.Fingerprint[..Math.Min(12, version.Fingerprint.Length)];
        // Produces two lines at most, for example "Fix · создана … · запусков нет" and then
        // "Отпечаток: " plus 12 characters. An empty fingerprint part is filtered out, so no
        // trailing newline is left.
        return string.Join("\n", new[] { string.Join(" · ", parts), print }.Where(part => part.Length > 0));
    }

    /// <summary>
    /// Вкладка «Триггеры»: триггеры агентов, запускающие воркфлоу.
    /// Только чтение: настраиваются в агенте.
    /// </summary>
    private static Control Triggers(ScenarioModel model) => Region.Keyed(model, () => model.Triggers, _ =>
    {
        // The region is keyed on the Triggers value itself, so a new value rebuilds it. Idle
        // starts the load and shows loading, Loading shows loading, and Failed offers a retry of
        // the same load.
        switch (model.Triggers.State)
        {
            case LoadState.Idle:
                Detached.Run(model.LoadTriggersAsync);
                return new LoadingState();
            case LoadState.Loading:
                return new LoadingState();
            case LoadState.Failed:
                return new ErrorState
                {
                    Message = model.Triggers.Error,
                    RetryCommand = new Command(() => Detached.Run(model.LoadTriggersAsync)),
                };
        }
        // A loaded but null value is treated as an empty list.
        var triggers = model.Triggers.Value ?? Array.Empty<WorkflowTrigger>();
        StackPanel column = Ui.Stack(12, Parts.GroupHeader("Триггеры агентов", triggers.Count),
            Parts.InlineNote("Воркфлоу по времени запускают триггеры агентов. Здесь показаны триггеры тех агентов, которыми вы распоряжаетесь; настраиваются они в агенте.", KitTone.Neutral));
        if (triggers.Count == 0)
        {
            column.Children.Add(Parts.ListHint("Этот воркфлоу пока не запускает ни один триггер. Добавьте агенту триггер по расписанию и выберите в нём этот воркфлоу."));
            return new SectionScroll { Content = column };
        }
        var rows = new RowGroup();
        foreach (var trigger in triggers)
        {
            var row = new ListRow { Title = trigger.Title, Subtitle = trigger.Caption };
            row.Leading.Add(Parts.SymbolAvatar("clock", 32));
            row.Trailing.Add(new Badge
            {
                Text = trigger.StateLabel,
                Tone = !trigger.IsConnected ? KitTone.Warning : trigger.IsEnabled ? KitTone.Positive : KitTone.Neutral,
            });
            // The link to agent settings appears only when the model permits opening agent
            // triggers.
            if (model.CanOpenAgentTrigger)
            {
                // A fallback label keeps the button's accessible name readable when the trigger
                // has no agent name.
                var agent = trigger.AgentName.Length == 0 ? "Агент" : trigger.AgentName;
                row.Trailing.Add(Ui.Named(Ui.Button("К настройкам агента", "secondary",
                    () => model.OpenAgentSettings(trigger)), $"К настройкам агента: {agent}, «{trigger.Title}»"));
            }
            rows.Items.Add(row);
        }
        column.Children.Add(rows);
        return new SectionScroll { Content = column };
    });

    /// <summary>Вкладка «Настройки»: основные данные. Выдачи живут на вкладке «Доступ».</summary>
    private static Control Settings(ScenarioModel model) => new SectionScroll
    {
        Content = Region.Keyed(model, () => model.Scenario, scenario =>
        {
            // Everything here is read-only. With no scenario, name and access show empty strings
            // and the description shows a dash. A present scenario also shows a dash when
            // NonEmptyText yields null for its description.
            StackPanel column = Ui.Stack(12, Ui.GroupLabel("Основные данные"),
                Parts.FactList([
                    ("Название", scenario?.Name ?? ""),
                    ("Описание", scenario is not null
                        ? ScenarioStrings.NonEmptyText(scenario.Description) ?? "—" : "—"),
                    ("Доступ", scenario?.VisibilityLabel ?? ""),
                ], 150),
                Parts.InlineNote("Изменение основных данных пока недоступно. Шаги и поля запуска редактируются в разделе «Схема».", KitTone.Neutral));
            return Ui.FormColumn(column);
        }),
    };
}
