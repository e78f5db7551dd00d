/*
 * Builds the Avalonia views for a scenario's runs and access tabs, plus two sheets: one shows a
 * single run in detail and one grants new access. Every view reads from and writes to a model
 * object (ScenarioRunsModel, ScenarioRunModel, ScenarioAccessModel or ScenarioAccessAddModel).
 * Reactive.Watch, Reactive.Text and Region.Keyed tie controls to model values, and Region.Keyed
 * rebuilds a subtree from a key selector. Loading is started from the views: the runs list loads
 * when its state is Idle, and the run sheet loads when it first enters the visual tree. Filter
 * menus use an empty string as the "all" option, and their handlers turn that into a null filter
 * on the model.
 */
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>Вкладки сценария: запуски и доступ, а также подробный
/// просмотр запуска и добавление доступа.</summary>
internal static class ScenarioTabsViews
{
    /// <summary>Вкладка запусков за выбранный период: фильтры по периоду,
    /// статусу, источнику и пользователю, сводка и история запусков.</summary>
    public static Control Runs(ScenarioRunsModel model)
    {
        // Each period option uses the period's day count as its value, formatted with the
        // invariant culture, and OnSelect parses it back. Selecting "7" calls SetDays(7). A value
        // that does not parse falls back to 30 days. The last lambda writes model.Days into the
        // field's selection in the same format.
        var period = Reactive.Watch(new MenuField
        {
            Options = new MenuOption[] { }.Concat(ScenarioRunsModel.Periods.Select(item => new MenuOption(Number(item.Days), item.Label)))
                .ToArray(),
            IsCompact = true,
            AccessibilityLabel = "Период запусков",
            OnSelect = value =>
                model.SetDays(int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) ? days : 30),
        }, model, field => field.Selection = Number(model.Days));
        // Status options come from Options, which puts an empty value first for "all". OnSelect
        // maps that empty value to a null status, and the selection callback maps a null
        // model.Status back to "", so the "all" entry is shown.
        var status = Reactive.Watch(new MenuField
        {
            Options = ScenarioTabsViews.Options(
                "Статус: все",
                WorkflowRun.StatusLabels),
            IsCompact = true,
            AccessibilityLabel = "Статус",
            OnSelect = value => model.SetStatus(value.Length == 0 ? null : value),
        }, model, field => field.Selection = model.Status ?? "");
        // Source works like status: an empty value clears the source filter, and a null
        // model.Source selects the leading "all" entry.
        var source = Reactive.Watch(new MenuField
        {
            Options = ScenarioTabsViews.Options(
                "Источник: все",
                WorkflowRun.SourceLabels),
            IsCompact = true,
            AccessibilityLabel = "Источник",
            OnSelect = value => model.SetSource(value.Length == 0 ? null : value),
        }, model, field => field.Selection = model.Source ?? "");
        // Unlike status and source, the user options depend on model.UserOptions. For that reason
        // they are assigned inside the watch callback along with the selection, not once in the
        // initializer.
        var user = Reactive.Watch(new MenuField
        {
            IsCompact = true,
            AccessibilityLabel = "Пользователь",
            OnSelect = value => model.SetUser(value.Length == 0 ? null : value),
        }, model, field =>
        {
            // Each option uses the user's Id as its value and the user's Name as its label, and
            // the empty "all" entry comes first.
            field.Options = ScenarioTabsViews.Options(
                "Пользователь: все",
                model.UserOptions.Select(option => (option.Id, option.Name)));
            field.Selection = model.UserId ?? "";
        });

        // The four filter menus sit on one row, spaced 12 apart, and are indented to match the
        // 32-unit side margins used for the toolbar in Access.
        var filters = Ui.Line(12, period, status, source, user);
        filters.Margin = new Thickness(32, 0, 32, 16);

        // The region is keyed on model.Rows, and its content depends on Rows.State. Idle starts
        // model.LoadAsync without awaiting it and shows a spinner, so the first display of the tab
        // triggers the load. Failed shows the error with a retry that calls ReloadAsync. Any other
        // state renders the overview and the history.
        var rows = Region.Keyed(model, () => model.Rows, _ =>
        {
            switch (model.Rows.State)
            {
                case LoadState.Idle:
                    Detached.Run(model.LoadAsync);
                    return new LoadingState();
                case LoadState.Loading:
                    return new LoadingState();
                case LoadState.Failed:
                    return new ErrorState
                    {
                        Message = model.Rows.Error,
                        RetryCommand = new Command(() => Detached.Run(model.ReloadAsync)),
                    };
                // The default branch covers every state not listed above, so the overview and
                // history are rendered only once the rows are neither idle, loading nor failed.
                default:
                    return new SectionScroll
                    {
                        Content = Ui.Stack(24,
                            Overview(model),
                            History(model)),
                    };
            }
        });
        // The filters are docked to the top, and the rows region, added last, fills the remaining
        // space under DockPanel's default last-child fill.
        return new DockPanel
        {
            Children =
            {
                Ui.Dock(filters, Dock.Top),
                rows,
            },
        };
    }

    /// <summary>
    /// Invariant formatting keeps option values such as "30" identical in every culture, so the
    /// int.TryParse in the period handler always reads them back.
    /// </summary>
    private static string Number(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Сводка за период: четыре счётчика, каждый окрашен тоном
    /// статуса, и график по дням.</summary>
    private static Control Overview(ScenarioRunsModel model)
    {
        // Four equal star columns hold the metrics, and 12-unit spacer columns sit between them.
        // The cards therefore go into columns 0, 2, 4 and 6, and the first card stays in the
        // default column 0.
        var metrics = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*,12,*") };
        // The total is the number of runs in model.List. The other three counters are taken per
        // series through model.Count.
        metrics.Children.Add(ScenarioTabsViews.Metric(Number(model.List.Count), "всего запусков", KitTone.Neutral));
        // The success card's caption adds model.SuccessShare as a percentage next to the word for
        // successful runs.
        metrics.Children.Add(Ui.Column(
            ScenarioTabsViews.Metric(
                Number(model.Count(WorkflowRunSeries.Success)),
                $"успешно · {model.SuccessShare}%",
                KitTone.Success),
            2));
        metrics.Children.Add(Ui.Column(
            ScenarioTabsViews.Metric(
                Number(model.Count(WorkflowRunSeries.Error)), "с ошибкой", KitTone.Danger),
            4));
        metrics.Children.Add(Ui.Column(
            ScenarioTabsViews.Metric(
                Number(model.Count(WorkflowRunSeries.Running)), "выполняются", KitTone.Warning),
            6));
        return Ui.Stack(
            12,
            Ui.GroupLabel("Обзор за период"),
            metrics,
            RunActivityChart.Create(model.Activity));
    }

    /// <summary>
    /// A neutral tone passes null in place of a ToneDot, so the total counter has no colored dot.
    /// The accessible name joins value and label, for example "12 всего запусков".
    /// </summary>
    private static Border Metric(string value, string label, KitTone tone) => Ui.Named(
        Ui.Card(
            Ui.Stack(
                2,
                Ui.Text(value, "title"),
                Ui.Line(
                    6,
                    tone == KitTone.Neutral ? null : new ToneDot { Tone = tone },
                    Ui.Text(label, "caption", "TextSecondary", false, false, 1))),
            12),
        value + " " + label);

    /// <summary>
    /// Builds a header that carries the run count and period label, an optional limit note, and
    /// then one row per run, or an empty-list hint.
    /// </summary>
    private static Control History(ScenarioRunsModel model)
    {
        var rows = model.List;
        var stack = Ui.Stack(
            12,
            Parts.GroupHeader(
                "История запусков",
                rows.Count,
                Ui.Text($"за {model.PeriodLabel} · последние сверху", "caption", "TextSecondary")));
        // When the model reports that the limit was reached, a note says that only the latest 200
        // runs of the period are shown.
        if (model.IsLimitReached)
            stack.Children.Add(
                Parts.InlineNote(
                    "Показаны последние 200 запусков за период",
                    KitTone.Neutral));
        // With no runs, the hint replaces the row group and the method returns early, so an empty
        // RowGroup is never added.
        if (rows.Count == 0)
        {
            stack.Children.Add(Parts.ListHint("Запуски не найдены"));
            return stack;
        }
        var group = new RowGroup();
        foreach (var run in rows)
        {
            // Each row shows the start time as its title, and user, source and duration joined by
            // " · " as its subtitle. Its command hands this run to model.Open. The accessible name
            // repeats the start time so screen readers can tell the rows apart.
            var row = Ui.Named(
                new ListRow
                {
                    Title = Format.NumericDateTime(run.StartedAt),
                    Subtitle = $"{run.UserName} · {run.SourceLabel} · {run.DurationLabel}",
                    Command = new Command(() => model.Open(run)),
                },
                "Открыть запуск от " + Format.NumericDateTime(run.StartedAt));
            row.Leading.Add(Parts.SymbolAvatar("play", 32));
            // The status badge gets its tone from RunTone.Status, the same mapping the run sheet
            // uses for its header badge.
            row.Trailing.Add(new Badge { Text = run.StatusLabel, Tone = RunTone.Status(run.Status) });
            group.Items.Add(row);
        }
        stack.Children.Add(group);
        return stack;
    }

    /// <summary>Подробный просмотр запуска: статус, сведения и схема
    /// запуска; карточка загружается при первом показе листа.</summary>
    public static SheetScaffold RunSheet(
        ScenarioRunModel model,
        CustomizationContext context,
        Action onClose)
    {
        // IsDefault makes the close button respond to Enter. The button and the sheet's own
        // CloseCommand both call onClose.
        var close = Ui.Button("Закрыть подробности", "primary", onClose);
        close.IsDefault = true;
        var status = new Badge
        {
            Text = model.Run.StatusLabel,
            Tone = RunTone.Status(model.Run.Status),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var sheet = new SheetScaffold
        {
            Title = model.Title,
            Width = 640,
            Height = 700,
            CloseCommand = new Command(onClose),
        };
        sheet.Footer.Add(close);
        // The sheet body is the status badge, then the run facts with a 130-unit label column,
        // then a region for the loaded card.
        sheet.Content = Ui.Stack(
            16,
            status,
            Parts.FactList(model.Facts, 130),
            Region.Keyed(model, () => (model.Card, model.SelectedNodeId, model.Node), _ => model.Card.State switch
            {
                LoadState.Loaded when model.Card.Value is { } card =>
                    RunDetails(model, card, context, sheet),
                LoadState.Failed => Parts.InlineNote(model.Card.Error ?? "", KitTone.Danger),
                _ => Parts.InlineLoading("Загружаем запуск…"),
            }));
        // AttachedToVisualTree can fire again if the sheet is detached and reattached. The flag
        // limits model.LoadAsync to the first attach of this sheet instance.
        var isLoaded = false;
        sheet.AttachedToVisualTree += delegate
        {
            if (isLoaded)
                return;
            isLoaded = true;
            Detached.Run(model.LoadAsync);
        };
        return sheet;
    }

    /// <summary>Значения полей, схема узлов с путём и ошибкой, выбранный
    /// узел и результат запуска; нажатие на узел загружает его
    /// подробности.</summary>
    private static Control RunDetails(
        ScenarioRunModel model, WorkflowRunCard card, CustomizationContext context, Visual origin)
    {
        var stack = Ui.Stack(16);
        // The field values block appears only when the card has at least one field value, and it
        // shows each key and value pair as a fact.
        if (card.FieldValues.Count > 0)
            stack.Children.Add(
                Ui.Stack(
                    8,
                    Ui.GroupLabel("Значения полей"),
                    Parts.FactList(card.FieldValues.Select(pair => (pair.Key, pair.Value)), 130)));
        var structure = Ui.Stack(8, Ui.GroupLabel("Схема запуска"));
        // When the run's progress was not found, a neutral note appears above the node list, and
        // the path note below it is suppressed.
        if (!card.IsProgressFound)
            structure.Children.Add(Parts.InlineNote("Ход недоступен", KitTone.Neutral));
        var nodeList = new RowGroup();
        foreach (var node in card.Nodes)
        {
            // The subtitle keeps only the non-empty parts. A node on the path with branch "A"
            // gives "на пути · Ветка: A", and a node with neither gives an empty subtitle. Tapping
            // the row starts SelectNodeAsync for that node without awaiting it.
            var row = new ListRow
            {
                Title = node.Title,
                Subtitle = string.Join(" · ", new[]
                    {
                        node.IsOnPath ? "на пути" : "",
                        node.Branch is { } branch ? "Ветка: " + branch : "",
                    }.Where(part => part.Length > 0)),
                Command = new Command(() => Detached.Run(() => model.SelectNodeAsync(node.Id))),
            };
            // A node with a status gets a badge. Its label is looked up in NodeStatusLabels, and
            // an unknown status falls back to the raw status string.
            if (node.Status is { } step)
            {
                row.Trailing.Add(new Badge
                {
                    Text = WorkflowRunCard.NodeStatusLabels.GetValueOrDefault(step, step),
                    Tone = RunTone.Node(step),
                });
            }
            // The selected node's row gets the "Selected" background resource. This is refreshed
            // whenever the region rebuilds after SelectedNodeId changes.
            if (model.SelectedNodeId == node.Id)
                Ui.Res(row, TemplatedControl.BackgroundProperty, "Selected");
            nodeList.Items.Add(row);
        }
        structure.Children.Add(nodeList);
        // The path note needs both found progress and a non-empty path, and card.PathLabel
        // supplies its text.
        if (card.IsProgressFound && card.Path.Count > 0)
            structure.Children.Add(Parts.InlineNote("Путь: " + card.PathLabel, KitTone.Neutral));
        // The failure note names the failing node by its title, looked up through card.TitleOf,
        // followed by the failure text and code.
        if (card.Failure is { } failure)
        {
            structure.Children.Add(Parts.InlineNote(
                $"Ошибка узла «{card.TitleOf(failure.NodeId)}»: {failure.Text} ({failure.Code})",
                KitTone.Danger));
        }
        stack.Children.Add(structure);

        // The node section appears only while a node is selected. A loaded node without a status
        // shows "Ход недоступен" in place of facts. A failure shows the error, and any other state
        // shows a loading note.
        if (model.SelectedNodeId is { } nodeId)
        {
            Control body = model.Node.State switch
            {
                LoadState.Loaded when model.Node.Value is { } node =>
                    node.Status is null
                        ? Parts.InlineNote("Ход недоступен", KitTone.Neutral)
                        : Parts.FactList(NodeFacts(node), 130),
                LoadState.Failed => Parts.InlineNote(model.Node.Error ?? "", KitTone.Danger),
                _ => Parts.InlineLoading("Загружаем узел…"),
            };
            stack.Children.Add(Ui.Stack(
                8,
                Ui.GroupLabel("Узел «" + card.TitleOf(nodeId) + "»"),
                body));
        }

        // The result block is shown only when there is a preview. Copy calls model.CopyResult.
        // Download saves model.ResultFile relative to origin and raises a danger notification when
        // SaveAsync returns false. When ResultFile is null, the download button does nothing.
        if (model.ResultPreview is { } preview)
        {
            var actions = Ui.Line(
                8,
                Ui.Button("Копировать", "secondary", model.CopyResult),
                Ui.Button("Скачать JSON", "secondary", async () =>
                {
                    if (model.ResultFile is { } file && !await FileExport.SaveAsync(origin, file))
                        context.Notify(KitTone.Danger, "Не удалось сохранить файл");
                }));
            var block = Ui.Surface(
                Ui.Text(preview.Text, "codeSmall", "Text", selectable: true, wrap: true),
                10, "SurfaceSunken", "Hairline", new(12));
            var result = Ui.Stack(8, Parts.GroupHeader("Результат", null, actions), block);
            // A truncated preview gets a note saying that only the first 32 KB are shown and that
            // the full result is in the file.
            if (preview.Truncated)
                result.Children.Add(
                    Parts.InlineNote(
                        "Показаны первые 32 КБ. Полный результат доступен в файле.",
                        KitTone.Neutral));
            stack.Children.Add(result);
        }
        return stack;
    }

    /// <summary>
    /// Status always comes first, with "—" when the node has none. Start, end and tools, plus
    /// branch and failure if present, are added only for detailed nodes, while a result is added in
    /// either case. A non-detailed node with a result therefore yields two facts.
    /// </summary>
    private static List<(string, string)> NodeFacts(WorkflowRunNodeCard node)
    {
        var facts = new List<(string, string)>
        {
            ("Статус", node.Status is { } status
                ? WorkflowRunCard.NodeStatusLabels.GetValueOrDefault(status, status)
                : "—"),
        };
        if (node.IsDetailed)
        {
            facts.Add(("Начало", node.StartedAt is { } started ? Format.Clock(started) : "—"));
            facts.Add(("Конец", node.FinishedAt is { } finished ? Format.Clock(finished) : "—"));
            facts.Add(("Инструменты", node.Tools.Count == 0 ? "—" : string.Join(", ", node.Tools)));
            if (node.Branch is { } branch)
                facts.Add(("Ветка", branch));
            if (node.Failure is { } failure)
                facts.Add(("Ошибка", failure));
        }
        if (node.Result is { } result)
            facts.Add(("Результат", result));
        return facts;
    }

    /// <summary>Вкладка доступа: поиск, операторы и агенты; для сценария
    /// в архиве показывается предупреждение.</summary>
    public static Control Access(ScenarioAccessModel model)
    {
        // The region is keyed on View.State alone. Idle and Loading both show a spinner, and this
        // view never starts the load itself. Failed shows the error without a retry command.
        return Region.Keyed(model, () => model.View.State, state =>
        {
            switch (state)
            {
                case LoadState.Idle:
                case LoadState.Loading:
                    return new LoadingState();
                case LoadState.Failed:
                    return new ErrorState { Message = model.View.Error };
            }
            // The search field is bound two ways to model.Query: the getter supplies the text and
            // the setter writes each edit back.
            var search = Reactive.Text(
                new SearchField { PlaceholderText = "Найти человека или агента" },
                model, () => model.Query, value => model.Query = value);
            // The add button is visible only when model.CanManage is true. StartAdd(false) opens
            // the operator flow, while the agents section calls StartAdd(true).
            var add = Reactive.Visible(
                Ui.Named(
                    Ui.Button("Добавить", "secondary", () => model.StartAdd(false)),
                    "Добавить доступ"),
                model, () => model.CanManage);
            add.VerticalAlignment = VerticalAlignment.Center;
            // The toolbar has three columns: search in a star column capped at 360, an empty star
            // column that pushes the button right, and an auto-sized column for the button.
            var toolbar = new Grid();
            toolbar.ColumnDefinitions.Add(new(GridLength.Star) { MaxWidth = 360 });
            toolbar.ColumnDefinitions.Add(new(GridLength.Star));
            toolbar.ColumnDefinitions.Add(new(GridLength.Auto));
            toolbar.Margin = new Thickness(32, 0, 32, 16);
            toolbar.Children.Add(search);
            toolbar.Children.Add(Ui.Margin(Ui.Column(add, 2), 12, 0, 0, 0));

            // The archived notice is keyed on IsArchived and returns null, which means no content,
            // when the scenario is not archived.
            var notice = Region.Keyed(model, () => model.IsArchived, isArchived =>
                !isArchived
                    ? null
                    : Parts.InlineNote(
                        "Сценарий в архиве: доступ к нему не выдаётся.", KitTone.Neutral));
            // Operators and Agents are wrapped in Region.Of with builder lambdas, so each list is
            // rebuilt from the model as a separate region under the shared toolbar.
            return new DockPanel
            {
                Children =
                {
                    Ui.Dock(toolbar, Dock.Top),
                    new SectionScroll
                    {
                        Content = Ui.Stack(
                            24,
                            notice,
                            Region.Of(model, () => Operators(model)),
                            Region.Of(model, () => Agents(model))),
                    },
                },
            };
        });
    }

    private static Control Operators(ScenarioAccessModel model)
    {
        // The header count comes from model.Operators, while the rows below come from
        // model.VisibleOperators.
        var stack = Ui.Stack(
            12,
            Parts.GroupHeader("Операторы", model.Operators.Count),
            Parts.InlineNote("Люди с правом запуска или редактирования.", KitTone.Neutral));
        var shown = model.VisibleOperators;
        if (shown.Count == 0)
        {
            stack.Children.Add(Parts.ListHint("Операторы не найдены"));
            return stack;
        }
        var group = new RowGroup();
        foreach (var item in shown)
        {
            var row = new ListRow
            {
                Title = item.Name,
                Subtitle = item.Caption,
            };
            row.Leading.Add(new LetterAvatar { Text = item.Name, Size = 28 });
            // A null Level marks the owner, who gets a plain badge and no controls. Managers get a
            // role menu and a revoke button for everyone else. Other users see the role as a
            // badge.
            if (item.Level is not { } level)
                row.Trailing.Add(new Badge { Text = "Владелец" });
            else if (model.CanManage)
            {
                // Choosing a role starts ChangeLevelAsync without awaiting it. The menu is
                // disabled while model.IsChanging is true, so a second change cannot start
                // mid-flight.
                var field = LevelMenu.Create(
                    level,
                    "Роль: " + item.Name,
                    next => Detached.Run(() => model.ChangeLevelAsync(item, next)),
                    ScenarioAccessModel.Levels);
                field.IsEnabled = !model.IsChanging;
                row.Trailing.Add(field);
                // The trash button only sets model.Revoking to the subject's kind, id and name,
                // and this view performs no revoke itself.
                row.Trailing.Add(new IconButton
                {
                    Symbol = "trash",
                    Help = "Отозвать доступ: " + item.Name,
                    Command = new Command(() =>
                        model.Revoking = new(item.SubjectKind, item.SubjectId, item.Name)),
                });
            }
            else
            {
                // The badge uses the title from ScenarioAccessModel.Levels and falls back to
                // AccessLevels.Title when that list has no entry for the level.
                row.Trailing.Add(new Badge
                {
                    Text = ScenarioAccessModel.Levels
                               .Where(entry => entry.Level == level)
                               .Select(entry => entry.Title)
                               .FirstOrDefault()
                           ?? AccessLevels.Title(level),
                });
            }
            group.Items.Add(row);
        }
        stack.Children.Add(group);
        return stack;
    }

    private static Control Agents(ScenarioAccessModel model)
    {
        // The grant button exists only for managers. It is still disabled until the scenario is
        // published, which matches the hint shown when the list is empty.
        Control? add = null;
        if (model.CanManage)
        {
            add = Ui.Button("Выдать агенту", "secondary", () => model.StartAdd(true));
            add.IsEnabled = model.IsPublished;
        }
        var stack = Ui.Stack(
            12,
            Parts.GroupHeader("Агенты", model.GrantedAgents.Count, add),
            Parts.InlineNote(
                "Агентам доступна только опубликованная версия. Выдача сценария не расширяет их права: "
                    + "действия проверяются по разрешениям агента.",
                KitTone.Neutral));
        // The empty-list hint depends on publication: published scenarios say that no agents were
        // found, and unpublished ones ask for a version to be published first.
        var shown = model.VisibleAgents;
        if (shown.Count == 0)
        {
            stack.Children.Add(Parts.ListHint(
                model.IsPublished ? "Агенты не найдены" : "Опубликуйте версию, чтобы выдать Workflow агенту."));
            return stack;
        }
        var group = new RowGroup();
        foreach (var agent in shown)
        {
            // Every agent row shows the same model.AgentCaption as its subtitle and a green
            // "Выдано" badge.
            var row = new ListRow { Title = agent.Label, Subtitle = model.AgentCaption };
            row.Leading.Add(Parts.SymbolAvatar("cpu", 28));
            row.Trailing.Add(new Badge { Text = "Выдано", Tone = KitTone.Success });
            if (model.CanManage)
            {
                // Revoking an agent sets model.Revoking with AccessSubjectKind.Agent, because
                // agent rows carry no kind of their own.
                row.Trailing.Add(new IconButton
                {
                    Symbol = "trash",
                    Help = "Отозвать доступ: " + agent.Label,
                    Command = new Command(() =>
                        model.Revoking = new(AccessSubjectKind.Agent, agent.SubjectId, agent.Label)),
                });
            }
            group.Items.Add(row);
        }
        stack.Children.Add(group);
        return stack;
    }

    /// <summary>Выдача доступа пользователю или команде с выбранной ролью
    /// либо агенту; уже выданные варианты отмечены в списке.</summary>
    public static SheetScaffold AccessAddSheet(ScenarioAccessAddModel model, Action onClose)
    {
        // The kind menu uses "person" and "agent" as values. Any value other than "agent" maps to
        // Operator, and the selection is written back from model.Kind.
        var kind = Reactive.Watch(new MenuField
        {
            Options = new MenuOption[]
            {
                new("person", AccessAddTitles.Title(AccessAddKind.Operator)),
                new("agent", AccessAddTitles.Title(AccessAddKind.Agent)),
            },
            AccessibilityLabel = "Кому выдать",
            OnSelect = value => model.Kind = value == "agent" ? AccessAddKind.Agent : AccessAddKind.Operator,
        }, model, field => field.Selection = model.Kind == AccessAddKind.Agent ? "agent" : "person");
        // The target region is keyed on (Kind, Audience). Switching kind or the people/teams tab
        // rebuilds the pickers with the matching labels and options.
        var target = Region.Keyed(
            model,
            () => (model.Kind, model.Audience),
            key =>
            {
                if (key.Kind == AccessAddKind.Agent)
                {
                    // Agent options pass whether model.GrantedAgents already contains the agent as
                    // the third MenuOption argument. The selection is taken from model.AgentId.
                    var agent = Reactive.Watch(new MenuField
                    {
                        Options = new MenuOption[]
                        {
                        }.Concat(model.Agents.Select(item => new MenuOption(
                            item.Value, item.Label, model.GrantedAgents.Contains(item.Value)))).ToArray(),
                        Placeholder = "Выберите агента",
                        AccessibilityLabel = "Агент",
                        OnSelect = value => model.AgentId = value,
                    }, model, field => field.Selection = model.AgentId);
                    return new FormField { Label = "Агент", Content = agent };
                }
                // The team flag only switches labels and placeholders, because the options always
                // come from model.SubjectOptions, each with its own Granted flag.
                var team = key.Audience == AccessAddAudience.Teams;
                var picker = Reactive.Watch(new MenuField
                {
                    Options = new MenuOption[]
                    {
                    }.Concat(model.SubjectOptions.Select(item => new MenuOption(item.Id, item.Label, item.Granted))).ToArray(),
                    Placeholder = team ? "Команда организации" : "Пользователь организации",
                    AccessibilityLabel = team ? "Команда" : "Пользователь",
                    OnSelect = value => model.SubjectId = value,
                }, model, field => field.Selection = model.SubjectId);
                var tabs = Ui.Tabs(
                    model,
                    () => model.Audience,
                    value => model.Audience = value,
                    (AccessAddAudience.People, AccessAddTitles.Title(AccessAddAudience.People)),
                    (AccessAddAudience.Teams, AccessAddTitles.Title(AccessAddAudience.Teams)));
                // Role values are the raw enum strings produced by RawEnum.Raw. A value that
                // RawEnum.Parse cannot read sets the level to Editor.
                var role = Reactive.Watch(new MenuField
                {
                    Options = new MenuOption[]
                    {
                    }.Concat(ScenarioAccessModel.Levels.Select(item => new MenuOption(
                        RawEnum.Raw(item.Level), item.Title))).ToArray(),
                    AccessibilityLabel = "Роль нового оператора",
                    OnSelect = value => model.Level = RawEnum.Parse<AccessLevel>(value) ?? AccessLevel.Editor,
                }, model, field => field.Selection = RawEnum.Raw(model.Level));
                return Ui.Stack(
                    16,
                    new FormField
                    {
                        Label = team ? "Команда" : "Пользователь",
                        Content = Ui.Stack(8, tabs, picker),
                    },
                    new FormField { Label = "Роль", Content = role });
            });
        // The submit button, Cancel and the sheet's close command all check model.IsAdding. While
        // an add is running, none of them can start a second submit or close the sheet.
        var submit = Reactive.Enabled(
            Ui.Button("Добавить", "primary", model.SubmitAsync),
            model,
            () => !model.IsAdding);
        submit.IsDefault = true;
        var sheet = new SheetScaffold
        {
            Title = "Добавить доступ",
            Width = 500,
            CloseCommand = new Command(() =>
            {
                if (!model.IsAdding)
                    onClose();
            }),
        };
        // Below the pickers, a region keyed on model.Error shows the error as a danger note and
        // collapses to nothing when the error is null.
        sheet.Content = Ui.Stack(
            16,
            new FormField { Label = "Кому выдать", Content = kind },
            target,
            Region.Keyed(model, () => model.Error, error =>
                error is null ? null : Parts.InlineNote(error, KitTone.Danger)));
        sheet.Footer.Add(Reactive.Enabled(
            Ui.Button("Отмена", "secondary", onClose), model, () => !model.IsAdding));
        sheet.Footer.Add(submit);
        return sheet;
    }

    /// <summary>
    /// The empty-string option always comes first and carries the given "all" label, and the filter
    /// handlers in Runs map that empty value to a null filter. The remaining items keep their
    /// order.
    /// </summary>
    internal static MenuOption[] Options(string all, IEnumerable<(string Value, string Label)> items)
    {
        var options = new List<MenuOption> { new("", all) };
        options.AddRange(items.Select(item => new MenuOption(item.Value, item.Label)));
        return options.ToArray();
    }
}
