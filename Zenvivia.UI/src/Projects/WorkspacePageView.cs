/*
 * Builds the workspace screen as Avalonia controls bound to a WorkspaceScreenModel and its
 * sub-models for files, diff, terminal and services. Build wraps a SectionPage whose content
 * switches between loading, error and the loaded tab view. Loaded places a tab strip over a
 * per-tab body chosen from model.Tab. Most values reach the controls through Ui.Watch, Ui.Switch,
 * Ui.When and Ui.Enabled selectors, which read the model through lambdas. Edits go back through
 * model methods such as Edit, Select and ToggleResource. Two sheet hosts are layered over the
 * page, one for the screen model's sheet and one for the files model's sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

/// <summary>
/// Собирает экран воркспейса из уже готовых кирпичей, как ProjectPageView —
/// проекта.
/// </summary>
internal static class WorkspacePageView
{
    public static Control Build(WorkspaceScreenModel model)
    {
        // The back command leaves only when model.RequestLeave() returns true, so the model can
        // refuse or hold back navigation before Hub.Back runs.
        var page = new SectionPage { BackCommand = Ui.Do(() => { if (model.RequestLeave()) model.Hub.Back(); }) };
        Ui.Watch(() => model.Title, (string title) => page.Title = title);
        Ui.Watch(() => model.Subtitle, (string subtitle) => page.Subtitle = subtitle);
        // The "new chat" action is shown only once Detail is loaded and the Chats tab is selected;
        // on any other tab it is hidden, not disabled.
        page.Actions.Add(
            Ui.Visible(
                Ui.Button("Новый чат", "primary", model.StartNewChat),
                () => model.Detail is not null && model.Tab == WorkspaceTab.Chats));
        // Detail wins over LoadError: a loaded Detail shows the tabs even if LoadError is set.
        // Without Detail, a null LoadError means loading and a non-null one means the error view.
        // The null-forgiving read of LoadError is only reached in the Error state, where it is
        // known to be non-null.
        page.Content = Ui.Switch(
            () => model.Detail is not null
                ? PageState.Loaded
                : model.LoadError is null ? PageState.Loading : PageState.Error,
            (PageState state) => state switch
            {
                PageState.Loading => new LoadingState(),
                PageState.Error => Ui.With(
                    new ErrorState { RetryCommand = Ui.Do(model.ReloadAsync) },
                    () => model.LoadError!,
                    (ErrorState view, string error) => view.Message = error),
                _ => Loaded(model),
            });
        // Registers the model's AppearAsync and WatchAsync through Ui.Live in this order, before
        // the layered control is returned.
        Ui.Live(model.AppearAsync);
        Ui.Live(model.WatchAsync);
        // The page is layered under two sheet hosts. The first is keyed by model.Sheet?.Id and the
        // second by model.Files.Sheet. Each builder returns null when its sheet is absent.
        return Ui.Layers(
            page,
            Ui.Sheets(() => model.Sheet?.Id, () => model.Sheet is { } sheet ? WorkspaceSheets.Build(model, sheet) : null),
            Ui.Sheets(() => model.Files.Sheet, () => model.Files.Sheet is { } sheet ? WorkspaceSheets.Build(model.Files, sheet) : null));
    }

    private static Control Loaded(WorkspaceScreenModel model)
    {
        // The tab strip lists every entry of WorkspaceTabs.All with its title. It reads the
        // current tab from model.Tab and reports clicks to model.Select.
        var tabs = Ui.Tabs(
            () => model.Tab,
            model.Select,
            [.. WorkspaceTabs.All.Select(tab => (tab, WorkspaceTabs.Title(tab)))]);
        tabs.HorizontalAlignment = HorizontalAlignment.Left;
        tabs.Margin = new Thickness(32, 0, 32, 16);

        // Picks the body from model.Tab. Any tab without its own arm, including Settings, falls
        // through to SettingsTab.
        var content = Ui.Switch(() => model.Tab, (WorkspaceTab tab) => tab switch
        {
            WorkspaceTab.Chats => ChatsTab(model),
            WorkspaceTab.Files => WorkspaceTools.FilesTab(model.Files),
            WorkspaceTab.Diff => WorkspaceTools.DiffTab(model.Diff,
                path => { model.Select(WorkspaceTab.Files); Ui.Guard(model.Files.SelectAsync(path)); }),
            WorkspaceTab.Terminal => WorkspaceTools.TerminalTab(model.Terminal),
            WorkspaceTab.Services => ServicesTab(model),
            _ => SettingsTab(model),
        });

        // The tab strip is docked at the top, and the tab body, as the last child, takes the
        // remaining space.
        return new DockPanel
        {
            Children =
            {
                Ui.Docked(tabs, Dock.Top),
                content,
            },
        };
    }

    private static Control ChatsTab(WorkspaceScreenModel model)
    {
        // The order of checks matters. Loaded chats always show the list, even while reloading or
        // after an error. Only with zero chats do loading, then error, then empty apply.
        var rows = Ui.Switch(
            () => model.Chats.Count > 0 ? ChatsState.List
                : model.IsLoadingChats ? ChatsState.Loading
                : model.ChatsError is not null ? ChatsState.Error : ChatsState.Empty,
            (ChatsState state) => state switch
            {
                ChatsState.Loading => new BrandLoader { MinHeight = 160, HorizontalAlignment = HorizontalAlignment.Center },
                ChatsState.Error => Parts.InlineFailure(() => model.ChatsError!, model.ReloadChatsAsync),
                ChatsState.Empty => Ui.Classes(
                    new Border
                    {
                        Height = 260,
                        Padding = new Thickness(0),
                        Child = Ui.With(
                            new EmptyState { Symbol = "bubble.left", Title = "Задач пока нет" },
                            () => model.Workspace?.IsSandbox == false,
                            (EmptyState view, bool filesOnly) => view.Message = filesOnly
                                ? "Начните новый чат и опишите задачу: агент прочитает файлы и внесёт правки. Файловая среда работает без выполнения команд."
                                : "Начните новый чат и опишите, что нужно сделать — агент выполнит задачу в песочнице воркспейса: прочитает код, внесёт правки, прогонит команды и отчитается."),
                    },
                    "card"),
                _ => Ui.Column(
                    12,
                    Ui.When(
                        () => model.ChatsError is not null,
                        () => Parts.InlineFailure(() => model.ChatsError!, model.ReloadChatsAsync)),
                    Ui.Classes(
                        Ui.Each(
                            new RowGroup(),
                            () => model.Chats.Select(chat => (Chat: chat, Task: model.LatestTasks.GetValueOrDefault(chat.Id))),
                            item => item.Chat.Id,
                            item => ProjectPageView.ChatRow(
                                item.Chat,
                                hasMachine: true,
                                detail: item.Task is { } task
                                    ? (WorkspaceRules.TaskSummary(task), WorkspaceRules.TaskStatusTone(task.Status))
                                    : null,
                                () => model.BusyChatId == item.Chat.Id,
                                () => model.Open(item.Chat),
                                () => model.TogglePinAsync(item.Chat),
                                () => model.PresentRename(item.Chat),
                                () => model.PresentDelete(item.Chat))),
                        "card")),
            });

        // The chats column scrolls on its own, with bottom padding of 24 so the last row clears
        // the edge.
        var chatsColumn = new ScrollViewer
        {
            Content = Ui.Margin(
                Ui.Column(12, Parts.GroupLabel("Чаты"), rows),
                0, 0, 0, 24),
        };
        // The resources column has a fixed width of 300 and scrolls separately from the chats
        // column.
        var resourcesColumn = new ScrollViewer
        {
            Width = 300,
            Margin = new Thickness(24, 0, 0, 0),
            Content = Ui.Margin(ResourcesPanel(model), 0, 0, 0, 24),
        };
        // Puts the resources column into grid column 1, the Auto column, and hides it while
        // model.ResourcesUnsupported is true. The chats column then fills the star column alone.
        Grid.SetColumn(Ui.Visible(resourcesColumn, () => !model.ResourcesUnsupported), 1);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(32, 0),
            Children = { chatsColumn, resourcesColumn },
        };
    }

    /// <summary>
    /// Builds the session-resources card: a header with a link to the Settings tab and a body that
    /// follows model.Resources and model.ResourcesError.
    /// </summary>
    private static Control ResourcesPanel(WorkspaceScreenModel model)
    {
        // This button does not edit anything here; it only switches to the Settings tab, where
        // skills and integrations are chosen.
        var settings = Ui.Named(
            Ui.Classes(new Button
            {
                Content = Ui.Brush(Ui.Text("Настроить", "caption"), Avalonia.Controls.TextBlock.ForegroundProperty, "Nk.AccentText"),
                Command = Ui.Do(() => model.Select(WorkspaceTab.Settings)),
            }, "plain"),
            "Настроить");

        // The selector returns a tuple of both values, so the body is rebuilt when either the
        // resources or the error changes.
        var body = Ui.Switch(
            () => (Resources: model.Resources, model.ResourcesError),
            ((WorkspaceResources? Resources, string? Error) state) =>
            {
                // Loaded resources take precedence over an error. With neither set, a loading
                // caption is shown.
                if (state.Resources is { } resources)
                    return Ui.Column(
                        12,
                        ChipRow("Скиллы", SkillChips(resources)),
                        ChipRow("Интеграции", ToolsetChips(resources)),
                        Ui.Wrapped(Ui.Text("Агент использует интеграции только для чтения.", "caption secondary")));
                if (state.Error is { } error)
                    return Ui.Column(12, Ui.Wrapped(Ui.Text(error, "caption secondary")), Ui.Button("Повторить", "secondary", model.LoadResourcesAsync));
                return Ui.Text("Загружаем подключённые ресурсы…", "caption secondary");
            });

        return Ui.Classes(
            new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                Child = Ui.Column(
                    12,
                    Ui.Spread(Parts.GroupLabel("Подключено к сессии"), settings),
                    body),
            },
            "card");
    }

    /// <summary>Фишка в рамке сессии: идентификатор, текст и подсказка.</summary>
    private sealed record Chip(string Id, string Text, KitTone Tone = KitTone.Neutral, string? Help = null);

    /// <summary>
    /// Turns the skill selection into chips. Without AllSkills there is one chip per skill. With
    /// AllSkills and, for example, three skills, there is a single "all" chip titled with the count
    /// 3, whose help lists the three names comma-separated. With AllSkills and no skills the list
    /// is empty.
    /// </summary>
    private static IReadOnlyList<Chip> SkillChips(WorkspaceResources resources)
    {
        if (!resources.AllSkills)
            return [.. resources.Skills.Select(skill => new Chip(skill, skill))];
        if (resources.Skills.Count == 0)
            return [];
        return [new Chip("all", $"Все доступные ({resources.Skills.Count})", KitTone.Neutral, string.Join(", ", resources.Skills))];
    }

    private static IReadOnlyList<Chip> ToolsetChips(WorkspaceResources resources)
    {
        // Available toolsets get a neutral chip whose help joins the description and the tool
        // count with " · ", dropping empty parts, so an empty description leaves only the count.
        // Unavailable ones get a warning chip with the error, or a fixed fallback when Error is
        // null.
        static Chip Item(ResourceToolset toolset) =>
            new(
                toolset.Name,
                toolset.Title,
                toolset.IsAvailable ? KitTone.Neutral : KitTone.Warning,
                toolset.IsAvailable
                    ? string.Join(" · ", new[] { toolset.Description, $"{toolset.ToolsCount} {Format.Plural(toolset.ToolsCount, "инструмент", "инструмента", "инструментов")}" }.Where(part => part.Length > 0))
                    : "Недоступна: " + (toolset.Error ?? "сервер интеграции не ответил"));

        // With AllToolsets, one summary chip is followed by a warning chip for each unavailable
        // toolset, so failures stay visible. For example, four toolsets with one unavailable give
        // two chips.
        if (!resources.AllToolsets)
            return [.. resources.Toolsets.Select(Item)];
        if (resources.Toolsets.Count == 0)
            return [];
        return [
            new Chip("all", $"Все доступные ({resources.Toolsets.Count})", KitTone.Neutral, string.Join(", ", resources.Toolsets.Select(toolset => toolset.Title))),
            .. resources.Toolsets.Where(toolset => !toolset.IsAvailable).Select(Item),
        ];
    }

    /// <summary>
    /// Ряд заголовка и столбика фишек.
    /// </summary>
    private static Control ChipRow(string title, IReadOnlyList<Chip> chips)
    {
        // The title is shown in every case; with no chips it is followed by the caption "Нет" and
        // nothing else.
        var stack = Ui.Column(
            6,
            Ui.Brush(Ui.Text(title, "captionStrong"), Avalonia.Controls.TextBlock.ForegroundProperty, "Nk.TextStrong"));
        if (chips.Count == 0)
        {
            stack.Children.Add(Ui.Text("Нет", "caption secondary"));
            return stack;
        }

        var bar = Ui.Column(4);
        // At most six chips get their own badge. The rest are folded into one counter badge below.
        const int shown = 6;
        foreach (var chip in chips.Take(shown))
        {
            var badge = new Badge
            {
                Text = chip.Text,
                Tone = chip.Tone,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Help is attached only when a chip has non-empty help text, so plain skill chips
            // carry no tooltip.
            if (!string.IsNullOrEmpty(chip.Help))
                Ui.Help(badge, chip.Help);
            bar.Children.Add(badge);
        }
        // Сколько сверх строки, показывается и не молчит о том, что выбор шире.
        if (chips.Count > shown)
            bar.Children.Add(Ui.Help(
                new Badge
                {
                    Text = $"+{chips.Count - shown}",
                    HorizontalAlignment = HorizontalAlignment.Left,
                },
                string.Join(", ", chips.Skip(shown).Select(chip => chip.Text))));
        stack.Children.Add(bar);
        return stack;
    }

    /// <summary>
    /// A null Detail counts as services disabled. Disabled services show an empty state whose
    /// action opens the Settings tab.
    /// </summary>
    private static Control ServicesTab(WorkspaceScreenModel model)
        => Ui.Switch(
            () => model.Detail?.ServicesEnabled ?? false,
            (bool enabled) => enabled
                ? EnabledServices(model.Services)
                : new EmptyState
                {
                    Symbol = "shippingbox",
                    Title = "В этой среде запуск сервисов недоступен.",
                    ActionTitle = "Открыть настройки",
                    Command = Ui.Do(() => model.Select(WorkspaceTab.Settings)),
                });

    /// <summary>
    /// Builds the services tab for an enabled environment: a toolbar, a state-driven list, a logs
    /// section, and the loading and watching tasks of the services model.
    /// </summary>
    private static Control EnabledServices(WorkspaceServicesModel services)
    {
        // The compose file input writes straight into services.ComposeFile and is locked while the
        // services model is busy.
        var compose = Ui.Enabled(
            Ui.Bound(Ui.Named(new TextInput { PlaceholderText = "docker-compose.yml", Width = 240 }, "Compose-файл"), () => services.ComposeFile, value => services.ComposeFile = value),
            () => !services.IsBusy);
        var start = Ui.Enabled(Ui.Classes(new Button { Command = Ui.Do(services.StartAsync) }, "primary"), () => !services.IsBusy);
        // The start button relabels itself by IsAnyRunning: with anything running it offers a
        // restart, otherwise a start from compose. Its help text changes with it.
        Ui.Watch(() => services.IsAnyRunning, (bool running) =>
        {
            start.Content = running ? "Перезапустить" : "Запустить";
            Ui.Help(start, running ? "Пересобрать и перезапустить" : "Поднять из compose");
        });
        // Stopping is possible only while at least one service runs and no other operation is in
        // progress.
        var stop = Ui.Help(Ui.Enabled(Ui.Button("Остановить", "secondary", services.StopAsync), () => services.IsAnyRunning && !services.IsBusy), "Остановить все");
        var actions = Ui.Spread(
            Ui.Row(8, compose, start, stop, Ui.When(() => services.IsStarting, () => Parts.BusyLabel("Запускаем сервисы…")), Ui.When(() => services.IsStopping, () => Parts.BusyLabel("Останавливаем сервисы…"))),
            Ui.Enabled(Ui.IconButton("arrow.clockwise", "Обновить список сервисов", services.LoadAsync), () => !services.IsLoading));

        // Error takes precedence over everything. Until HasLoaded is true or an error arrives, the
        // loader is shown. After that, zero services show the hint and otherwise the rows, keyed
        // by service id.
        var content = Ui.Switch(
            () => services.HasLoaded || services.Error is not null
                ? services.Error is not null ? ServicesState.Error : services.Services.Count == 0 ? ServicesState.Empty : ServicesState.List
                : ServicesState.Loading,
            (ServicesState state) => state switch
            {
                ServicesState.Loading => new BrandLoader { MinHeight = 80, HorizontalAlignment = HorizontalAlignment.Center },
                ServicesState.Error => Parts.InlineFailure(() => services.Error!, services.LoadAsync),
                ServicesState.Empty => Parts.HintText("Сервисы не запущены."),
                _ => Ui.Each(new RowGroup(), () => services.Services, service => service.Id, ServiceRow),
            });
        // Starts the services model's LoadAsync and WatchAsync through Ui.Live when this tab is
        // built.
        Ui.Live(services.LoadAsync);
        Ui.Live(services.WatchAsync);

        // Actions, list and the logs label are docked on top. The logs view comes last and fills
        // what is left; it receives a delegate for service names rather than a fixed list.
        return new DockPanel
        {
            Margin = new Thickness(32, 0, 32, 24),
            Children =
            {
                Ui.Margin(Ui.Docked(actions, Dock.Top), 0, 0, 0, 16),
                Ui.Margin(Ui.Docked(content, Dock.Top), 0, 0, 0, 16),
                Ui.Margin(Ui.Docked(Parts.GroupLabel("Логи"), Dock.Top), 0, 0, 0, 16),
                ServicesViews.Logs(services.Logs, () => services.ServiceNames),
            },
        };
    }

    /// <summary>
    /// Builds one row per compose service. With status "running" and health "healthy" the subtitle
    /// reads "running · health: healthy". An empty health string drops the suffix.
    /// </summary>
    private static ListRow ServiceRow(ProjectService service)
    {
        var row = new ListRow
        {
            Title = service.Service,
            Subtitle = service.Status + (service.Health.Length == 0 ? "" : " · health: " + service.Health),
        };
        row.Leading.Add(Parts.RowIcon("shippingbox"));
        // Each port becomes its own trailing item, added before the state badge.
        foreach (var port in service.Ports)
            row.Trailing.Add(PortLink(port));
        // An empty state string shows "Неизвестно". The tone comes from ServiceRules.StateTone
        // mapped to the kit tone.
        row.Trailing.Add(new Badge
        {
            Text = service.State.Length == 0 ? "Неизвестно" : service.State,
            Tone = StatusTones.ToKit(ServiceRules.StateTone(service.State)),
        });
        return row;
    }

    /// <summary>
    /// Опубликованный порт с веб-адресом — плоская ссылка: клик открывает её в
    /// браузере, контекстное меню копирует URL. Порты без веб-адреса остаются
    /// моноширинной справкой.
    /// </summary>
    private static Control PortLink(ServicePort port)
    {
        // The caption pairs published and target ports, for example ":8080 → 80".
        var title = $":{port.Published} → {port.Target}";
        if (port.WebUrl is not { } url)
            return Ui.Brush(Ui.Text(title, "mono"), Avalonia.Controls.TextBlock.ForegroundProperty, "Nk.TextSecondary");

        var link = Ui.Named(
            Ui.Help(
                Ui.Classes(
                    new Button
                    {
                        Content = Ui.Brush(Ui.Text(title + " ↗", "mono"), Avalonia.Controls.TextBlock.ForegroundProperty, "Nk.AccentText"),
                    },
                    "plain"),
                "Открыть " + url.OriginalString),
            title + " ↗");
        // The command is assigned after construction because the lambda needs the finished button
        // as the anchor passed to FilePanels.Open.
        link.Command = Ui.Do(() => FilePanels.Open(link, url));
        link.ContextFlyout = Parts.Menu([new MenuAction("Копировать URL", "doc.on.doc",
            () => Ui.Guard(Pasteboard.CopyAsync(link, url.OriginalString)))]);
        return link;
    }

    /// <summary>
    /// Loads the catalog through Ui.Live and shows the form only while both the draft and the
    /// workspace exist. The catalog retry passes true, while this call uses the default argument.
    /// </summary>
    private static Control SettingsTab(WorkspaceScreenModel model)
    {
        Ui.Live(() => model.LoadCatalogAsync());
        // Both the form and the resources block are disabled while settings are saving. The save
        // bar, state card and removal card are not wrapped this way.
        var content = Ui.When(
            () => model.Draft is not null && model.Workspace is not null,
            () => Ui.Form(Ui.Column(
                24,
                Ui.Enabled(Form(model), () => !model.IsSavingSettings),
                Ui.Enabled(Resources(model), () => !model.IsSavingSettings),
                SaveBar(model),
                Ui.Switch(
                    () => (model.Workspace, model.IsTaskRunning),
                    ((Workspace? Workspace, bool IsTaskRunning) state) => State(model)),
                Removal(model))));
        return new SectionScroll { Content = content };
    }

    /// <summary>
    /// Binds a text input to one draft field. With no draft it shows an empty string. Each edit
    /// goes through model.Edit with a copied record in which only that field changes.
    /// </summary>
    private static TextInput Field(
        WorkspaceScreenModel model,
        string placeholder,
        Func<WorkspaceSettingsDraft, string> read,
        Func<WorkspaceSettingsDraft, string, WorkspaceSettingsDraft> write) =>
        Ui.Bound(
            new TextInput { PlaceholderText = placeholder },
            () => model.Draft is { } draft ? read(draft) : "",
            value => model.Edit(draft => write(draft, value)));

    private static Control Form(WorkspaceScreenModel model)
    {
        // The URL field shows its error whenever model.IsRepoUrlValid is false and clears it when
        // the flag turns true.
        var url = Ui.With(
            new FormField
            {
                Label = "Ссылка",
                VerticalAlignment = VerticalAlignment.Top,
                Content = Field(model, "https://git.example/группа/проект.git", draft => draft.RepoUrl, (draft, value) => draft with { RepoUrl = value }),
            },
            () => model.IsRepoUrlValid,
            (FormField field, bool valid) => field.Error = valid ? null : "Ссылка должна начинаться с https:// или git@.");
        var branch = new FormField
        {
            Label = "Ветка",
            VerticalAlignment = VerticalAlignment.Top,
            Content = Field(model, "develop", draft => draft.RepoBranch, (draft, value) => draft with { RepoBranch = value }),
        };
        // The grid columns are "*,12,180": the URL stays in column 0, column 1 is a 12-pixel gap
        // and the branch takes the 180-wide column 2.
        Grid.SetColumn(branch, 2);

        var templates = new MenuFlyout();
        // Each instruction template becomes a menu item that hands its text to model.AddTemplate
        // on click.
        foreach (var (Title, Text) in WorkspaceRules.InstructionTemplates)
        {
            var item = new MenuItem { Header = Title };
            item.Click += (_, _) => model.AddTemplate(Text);
            templates.Items.Add(item);
        }
        // The instructions area reads from the draft, or an empty string without one, and writes
        // back through model.Edit.
        var instructions = Ui.Named(
            Ui.Area(
                "Что агент должен знать о проекте — как CLAUDE.md. Например: стек FastAPI + SQLAlchemy, тесты pytest; перед ответом прогоняй pytest -q; не трогай миграции без явной просьбы.",
                110,
                () => model.Draft?.Instructions ?? "",
                value => model.Edit(draft => draft with { Instructions = value })),
            "Инструкции для кода");

        // The instructions counter uses ProjectsText.CharacterCount against
        // WorkspaceRules.InstructionsLimit, not string.Length.
        return Ui.Column(
            16,
            new FormField
            {
                Label = "Название среды",
                Content = Field(model, "Например, «Бэкенд Нейроключа»", draft => draft.Name, (draft, value) => draft with { Name = value }),
            },
            new FormField
            {
                Label = "Описание",
                Content = Ui.Area("Коротко, что это за проект — для списка воркспейсов", 56, () => model.Draft?.Description ?? "", value => model.Edit(draft => draft with { Description = value })),
            },
            Parts.GroupLabel("Репозиторий"),
            new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,180"), Children = { url, branch } },
            Ui.Spread(
                Parts.GroupLabel("Инструкции агенту"),
                Ui.Classes(new Button { Content = "Добавить шаблон", Flyout = templates }, "secondary")),
            Ui.Column(
                6,
                instructions,
                Ui.Text(() => $"{ProjectsText.CharacterCount(model.Draft?.Instructions ?? "")} / {WorkspaceRules.InstructionsLimit}", "caption secondary")));
    }

    /// <summary>
    /// Скиллы и интеграции: чекбоксы по каталогам сервера.
    /// </summary>
    private static Control Resources(WorkspaceScreenModel model)
        => Ui.When(
            () => !model.CatalogUnsupported,
            () => Ui.Column(
                12,
                Parts.GroupLabel("Скиллы и интеграции"),
                Parts.HintText("Что агент сможет использовать в сессиях этой среды. Пустой выбор означает «всё доступное», поэтому последний пункт снять нельзя."),
                Ui.Switch(
                    () => model.CatalogError is not null
                        ? CatalogState.Error
                        : model.SkillCatalog is not null && model.ToolsetCatalog is not null
                            ? CatalogState.Loaded
                            : CatalogState.Loading,
                    (CatalogState state) => state switch
                    {
                        CatalogState.Error => Parts.InlineFailure(() => model.CatalogError!, () => model.LoadCatalogAsync(true)),
                        CatalogState.Loading => Parts.HintText("Загружаем…"),
                        _ => Ui.Column(
                            12,
                            Choices(
                                model,
                                "Скиллы",
                                null,
                                "Нет доступных скиллов.",
                                () => model.SkillCatalog ?? [],
                                () => model.Draft?.SkillIds ?? [],
                                isSkill: true),
                            Choices(
                                model,
                                "Интеграции",
                                "Агент использует интеграции только для чтения.",
                                "Нет подключённых интеграций. Подключить сервис можно в разделе «Интеграции».",
                                () => model.ToolsetCatalog ?? [],
                                () => model.Draft?.Toolsets ?? [],
                                isSkill: false)),
                    })));

    /// <summary>
    /// Строки-чекбоксы по каталогу сервера.
    /// </summary>
    private static Control Choices(
        WorkspaceScreenModel model,
        string title,
        string? note,
        string empty,
        Func<IReadOnlyList<ResourceChoice>> catalog,
        Func<IReadOnlyList<string>> selected,
        bool isSkill)
    {
        // The header text is recomputed from ResourceSelection.Label over the current selection
        // and catalog, so it follows every toggle.
        var column = Ui.Column(8, Ui.Brush(Ui.Text(() => $"{title}: {ResourceSelection.Label(selected(), catalog())}", "labelStrong"), Avalonia.Controls.TextBlock.ForegroundProperty, "Nk.Text"));
        if (note is not null)
            column.Children.Add(Ui.Text(note, "caption secondary"));
        // Switches on whether ResourceSelection.Items yields any rows. The rows themselves are
        // keyed by item id.
        column.Children.Add(Ui.Switch(
            () => ResourceSelection.Items(catalog(), selected()).Count == 0,
            (bool isEmpty) => !isEmpty
                ? Ui.Each(
                    new RowGroup(),
                    () => ResourceSelection.Items(catalog(), selected()),
                    item => item.Id,
                    Choice)
                : Parts.HintText(empty)));
        return column;

        // An item shows as checked when it is unavailable or ResourceSelection.IsEnabled reports
        // it as on. A toggle passes the negation of that displayed value to ToggleResource,
        // together with isSkill to say which list is meant.
        Control Choice(ResourceChoice item) => Parts.CheckRow(
            item.Name,
            () => !item.IsAvailable || ResourceSelection.IsEnabled(item.Id, selected(), catalog()),
            () => model.ToggleResource(item.Id, isSkill, !(!item.IsAvailable || ResourceSelection.IsEnabled(item.Id, selected(), catalog()))),
            item.Description);
    }

    /// <summary>
    /// Save is enabled by model.CanSaveSettings and relabels itself while saving. Cancel needs
    /// unsaved changes and no save in progress. A settings error is shown below the buttons.
    /// </summary>
    private static Control SaveBar(WorkspaceScreenModel model)
    {
        var save = Ui.Enabled(Ui.Classes(new Button { Command = Ui.Do(model.SaveSettingsAsync) }, "primary"), () => model.CanSaveSettings);
        Ui.Watch(() => model.IsSavingSettings, (bool saving) => save.Content = saving ? "Сохраняем…" : "Сохранить");
        var cancel = Ui.Enabled(Ui.Named(Ui.Button("Отменить", "secondary", model.ResetSettings), "Отменить изменения"), () => model.IsSettingsDirty && !model.IsSavingSettings);
        return Ui.Column(
            12,
            Ui.Row(8, save, cancel, Ui.Visible(Ui.Text("Есть изменения", "caption secondary"), () => model.IsSettingsDirty)),
            Ui.When(() => model.SettingsError is not null, () => Parts.InlineError(() => model.SettingsError!)));
    }

    private static Control State(WorkspaceScreenModel model)
    {
        // With no workspace the card collapses to an empty panel.
        if (model.Workspace is not { } workspace)
            return new Panel();
        // The disk suffix appears only for a positive size. With zero bytes the status line stays
        // bare.
        var disk = workspace.DiskBytes > 0 ? " · " + Format.Bytes(workspace.DiskBytes) + " на диске" : "";
        // A running task overrides the workspace status label.
        var status = model.IsTaskRunning ? "Задача выполняется" : WorkspaceRules.StatusLabel(workspace.Status);
        // A non-sandbox workspace gets the files-only hint. A hibernated sandbox is told the next
        // command starts it. Any other status is told that stopping keeps the files.
        var hint = !workspace.IsSandbox ? "Среда хранит только файлы."
            : workspace.Status == "hibernated" ? "Следующая команда запустит среду."
            : "Остановка сохранит файлы. Следующая команда запустит среду.";
        var details = Ui.Column(3);
        // A last error, when present, is shown first in the danger colour, above the status line.
        if (workspace.LastError is { } failure)
            details.Children.Add(Ui.Brush(Ui.Wrapped(Ui.Text(failure, "caption")), Avalonia.Controls.TextBlock.ForegroundProperty, "Nk.DangerText"));
        details.Children.Add(Ui.Brush(Ui.Text(status + disk, "labelStrong"), Avalonia.Controls.TextBlock.ForegroundProperty, "Nk.Text"));
        details.Children.Add(Ui.Text(hint, "caption secondary"));
        // Stopping needs a sandbox that is not hibernated, no running task and no stop already in
        // progress. It reads the workspace captured at build time.
        var stop = Ui.Enabled(Ui.Classes(new Button { Command = Ui.Do(model.StopMachineAsync) }, "secondary"), () => !model.IsTaskRunning && workspace.Status != "hibernated" && workspace.IsSandbox && !model.IsStopping);
        Ui.Watch(() => model.IsStopping, (bool stopping) => stop.Content = stopping ? "Останавливаем…" : "Остановить среду");
        return Ui.Column(
            12,
            Parts.GroupLabel("Состояние среды"),
            Ui.Classes(new Border { Child = Ui.Spread(details, stop) }, "card"));
    }

    private static Control Removal(WorkspaceScreenModel model)
    {
        // Deleting the environment is blocked while a task is running. The button only presents
        // the delete flow through model.PresentDeleteWorkspace.
        var delete = Ui.Enabled(
            Ui.Brush(Ui.Button("Удалить среду", "secondary", model.PresentDeleteWorkspace), Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Nk.DangerText"),
            () => !model.IsTaskRunning);
        return Ui.Column(
            12,
            Parts.GroupLabel("Удаление"),
            Ui.Classes(new Border
            {
                Child = Ui.Spread(
                    Parts.HintText("Файлы среды будут удалены, сессии — архивированы. Проект сохранится."),
                    delete),
            }, "card"));
    }

    /// <summary>
    /// Keys for the Ui.Switch selectors above. Each value selects exactly one view, and the order
    /// of values plays no part.
    /// </summary>
    private enum PageState { Loading, Error, Loaded }
    private enum ChatsState { Loading, Error, Empty, List }
    private enum ServicesState { Loading, Error, Empty, List }
    private enum CatalogState { Error, Loading, Loaded }
}
