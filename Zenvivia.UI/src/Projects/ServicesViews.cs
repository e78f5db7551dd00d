/*
 * Builds the Avalonia views for a services board, a single-service detail page and that page's
 * logs panel. Each view reads its model through lambdas and writes changes back through setters or
 * model methods. Board shows a refresh action, then a loading, error or ready state; the ready
 * state has filters above a catalog split into preview and non-preview sections. Detail adds
 * start, stop and open-site actions and switches between an overview tab and a logs tab, and the
 * logs tab reuses Logs. Each page hands its model's load and watch tasks to Ui.Live before it is
 * returned.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

internal static class ServicesViews
{
    /// <summary>
    /// The content state is picked in order: IsPending gives Loading; otherwise a LoadError with no
    /// groups gives Error; anything else gives Ready. So a LoadError with, say, three groups
    /// already loaded still shows the board rather than the error screen.
    /// </summary>
    public static Control Board(ServicesBoardModel model)
    {
        var page = new SectionPage
        {
            Title = "Сервисы проектов",
            BackCommand = Ui.Do(model.Hub.Back)
        };
        // The refresh action is enabled only while model.IsLoading is false.
        page.Actions.Add(Ui.Enabled(Ui.IconButton("arrow.clockwise", "Обновить", model.RefreshAsync),
            () => !model.IsLoading));
        page.Content = Ui.Switch(() => model.IsPending ? BoardState.Loading
            : model.LoadError is not null && model.Groups.Count == 0 ? BoardState.Error : BoardState.Ready,
            state => state switch
            {
                BoardState.Loading => new LoadingState(),
                BoardState.Error => Ui.With(new ErrorState { RetryCommand = Ui.Do(model.RefreshAsync) },
                    () => model.LoadError, (view, error) =>
                        view.Message = "Не удалось загрузить проекты. " + error),
                _ => BoardBody(model)
            });
        // Both tasks are registered after the page is built, and the page is returned at once, so
        // its data arrives later.
        Ui.Live(model.LoadAsync);
        Ui.Live(model.WatchAsync);
        return page;
    }

    /// <summary>
    /// The list state is chosen as follows: any filtered groups give List; none with HasFilters set
    /// give NotFound, which offers ResetFilters; none without filters give the Empty placeholder.
    /// The failed-projects banner inside List appears only when FailedCount &gt; 0 and formats the
    /// count with the invariant culture.
    /// </summary>
    private static Control BoardBody(ServicesBoardModel model) => new DockPanel
    {
        Children =
        {
            Ui.Margin(Ui.Docked(Filters(model), Dock.Top), 32, 0, 32, 16),
            Ui.Switch(() => model.Filtered.Count > 0 ? BoardList.List
                    : model.HasFilters ? BoardList.NotFound : BoardList.Empty,
                list => list switch
                {
                    BoardList.NotFound =>
                        Parts.NothingFound("shippingbox", "Сервисы не найдены",
                            "Измените запрос или сбросьте фильтры.", "Сбросить фильтры", model.ResetFilters),
                    BoardList.Empty =>
                        new EmptyState
                        {
                            Symbol = "shippingbox",
                            Title = "Здесь появятся сервисы ваших проектов",
                            Message = "Откройте проект, подключите рабочую машину и подготовьте приложение к запуску."
                        },
                    _ => new SectionScroll
                    {
                        Content = Ui.Column(24, Ui.When(() => model.FailedCount > 0,
                                () => Parts.InlineFailure(() => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                    $"Для {model.FailedCount} проектов состояние не удалось получить. Сводка учитывает только доступные данные."))),
                            Ui.Switch(() => RowList.Of(model.Filtered), groups => Catalog(model, groups)))
                    }
                })
        }
    };

    /// <summary>
    /// The search field is bound to Query, the state select to Filter, and the project select to
    /// ProjectKey.
    /// </summary>
    private static Control Filters(ServicesBoardModel model) =>
        Ui.Row(12,
            Ui.Bound(new SearchField
                { PlaceholderText = "Найти сервис или проект", Width = 300 }, () => model.Query,
                value => model.Query = value),
            Ui.Width(Parts.Select("Состояние сервисов", () =>
                {
                    // Counts come from model.Groups, not from Filtered, so the number beside each
                    // state does not change with the current query or project.
                    var counts = ServiceRules.Counts(model.Groups);
                    var options = new List<(ServiceFilter, string)>();
                    // The All option carries no count. Any other filter missing from counts shows
                    // 0 because of GetValueOrDefault, for example "Title · 0".
                    options.AddRange(ServiceFilters.All.Select(filter => (filter,
                        filter == ServiceFilter.All ? "Все состояния"
                            : $"{ServiceFilters.Title(filter)} · {counts.GetValueOrDefault(filter)}")));
                    return new ReadOnlyCollection<(ServiceFilter, string)>(options);
                }, () => model.Filter, value => model.Filter = value),
                230),
            Ui.Width(Parts.Select("Фильтр по проекту", () =>
            {
                // The empty key stands for all projects. The getter maps a null ProjectKey to "",
                // and the setter maps "" back to null, so the model never holds an empty key.
                var projects = ServiceRules.ProjectOptions(model.Groups);
                return new[] { ("", "Все проекты") }.Concat(projects).ToArray();
            }, () => model.ProjectKey ?? "", value => model.ProjectKey = value.Length == 0 ? null : value), 220));

    /// <summary>
    /// The preview section's count is its number of tab items. The non-preview count sums the
    /// services of ready groups only, so attention groups add rows but not numbers. For example,
    /// ready groups with 2 and 3 services plus one attention group give a header of 5, with 5
    /// service rows and 1 state row.
    /// </summary>
    private static Control Catalog(ServicesBoardModel model, IReadOnlyList<ServiceGroup> groups)
    {
        // Groups without a preview are split into two exclusive sets. "ready" has no error and at
        // least one service. "attention" has an error or no services, so every group in
        // split.Groups lands in exactly one of them.
        var split = ServiceRules.Split(groups);
        var ready = split.Groups.Where(group => group.Error is null && group.Services.Count > 0).ToList();
        var attention = split.Groups.Where(group => group.Error is not null || group.Services.Count == 0).ToList();
        var column = Ui.Column(24);
        // Each section is added only when its set is non-empty.
        if (split.Tabs.Count > 0)
            column.Children.Add(Section("С превью", split.Tabs.Count,
                Parts.Group(split.Tabs.Select(item => Row(model, item.Group, item.Service)).ToArray())));
        // Ready and attention blocks are passed as null when empty, and Section drops them.
        if (split.Groups.Count > 0)
            column.Children.Add(Section("Без превью", ready.Sum(group => group.Services.Count),
                ready.Count > 0
                    ? Parts.Group(ready.SelectMany(group =>
                        group.Services.Select(service => Row(model, group, service))).ToArray())
                    : null,
                attention.Count > 0
                    ? Parts.Group(attention.Select(group => StateRow(model, group)).ToArray())
                    : null));
        return column;
    }

    /// <summary>
    /// Builds a header of title and invariant-formatted count, then appends only the non-null
    /// content items.
    /// </summary>
    private static Control Section(string title, int count, params Control?[] content)
    {
        var view = Ui.Column(12,
            Ui.Row(8, Parts.GroupLabel(title), Ui.Text(count.ToString(System.Globalization.CultureInfo.InvariantCulture), "label secondary")));
        foreach (var item in content) if (item is not null) view.Children.Add(item);
        return view;
    }

    /// <summary>
    /// Builds a row with a status badge from ServiceRules.Status and an accessible name that
    /// includes both the service and project names.
    /// </summary>
    private static ListRow Row(ServicesBoardModel model, ServiceGroup group, ProjectService service)
    {
        var (title, tone) = ServiceRules.Status(service);
        var row = Ui.Named(new ListRow
        {
            Title = service.Service,
            Subtitle = group.ProjectName,
            Leading = { Parts.RowIcon("shippingbox", 32) },
            Trailing = { new Badge { Text = title, Tone = StatusTones.ToKit(tone) } }
        }, $"Открыть сервис {service.Service} проекта {group.ProjectName}");
        row.Command = Ui.Do(() =>
        {
            // The group is looked up again by Id at click time, so the hub gets the latest
            // snapshot from model.Groups. The captured group is used if that Id is no longer
            // present.
            var current = model.Groups.FirstOrDefault(item => item.Id == group.Id) ?? group;
            model.Hub.OpenService(current, service.Service);
        });
        var address = ServiceRules.Address(service);
        if (address is not null)
        {
            // The button is created with a no-op action and its Command is set afterwards, so the
            // lambda can pass the button itself to FilePanels.Open.
            var open = Ui.IconButton("arrow.up.right.square", "Открыть сайт проекта " + group.ProjectName, () => { });
            open.Command = Ui.Do(() => FilePanels.Open(open, address));
            row.Trailing.Add(open);
        }
        return row;
    }

    /// <summary>
    /// The reason is the group's Error if present; otherwise it depends on ServicesEnabled. The
    /// button retries via RefreshAsync on error. Otherwise it opens the service setup when services
    /// are enabled, or the workspace's Chats tab when they are not.
    /// </summary>
    private static ListRow StateRow(ServicesBoardModel model, ServiceGroup group)
    {
        var reason = group.Error ?? (group.ServicesEnabled ? "Сервисы ещё не запущены"
            : "Эта машина не поддерживает запуск сервисов");
        var button = group.Error is not null ? Ui.Button("Повторить", "secondary", model.RefreshAsync)
            : Ui.Button(group.ServicesEnabled ? "Настроить запуск" : "Открыть проект", "secondary",
                () =>
                {
                    if (group.ServicesEnabled) model.Hub.OpenService(group);
                    else model.Hub.OpenWorkspace(group.Workspace.Id, WorkspaceTab.Chats);
                });
        return new ListRow
        {
            Title = group.ProjectName,
            Subtitle = reason,
            Leading = { Parts.RowIcon("folder", 32) },
            Trailing = { button }
        };
    }

    /// <summary>
    /// Title and subtitle follow the model through Ui.Watch. Start and stop are disabled when the
    /// machine is unsupported or services are busy.
    /// </summary>
    public static Control Detail(ServiceDetailModel model)
    {
        var services = model.Services;
        var page = new SectionPage { BackCommand = Ui.Do(model.Hub.Back) };
        Ui.Watch(() => model.Title, title => page.Title = title);
        Ui.Watch(() => model.Group.ProjectName + " · " + model.Subtitle, subtitle => page.Subtitle = subtitle);

        var start = Ui.Enabled(Ui.Classes(new Button { Command = Ui.Do(services.StartAsync) }, "secondary"),
            () => model.IsSupported && !services.IsBusy);
        // The same start button reads as restart while any service is running.
        Ui.Watch(() => services.IsAnyRunning, running =>
            start.Content = running ? "Перезапустить проект" : "Запустить проект");
        page.Actions.Add(start);
        // Stop is visible only while something runs.
        page.Actions.Add(Ui.Visible(Ui.Enabled(Ui.Button("Остановить проект", "secondary", services.StopAsync),
            () => model.IsSupported && !services.IsBusy), () => services.IsAnyRunning));
        // The open-site action is visible only when the current service has an address.
        var site = Ui.Visible(Ui.Button("Открыть сайт", "primary", () => { }),
            () => ServiceRules.Address(model.Service) is not null);
        site.Command = Ui.Do(() =>
        {
            // The address is read again at click time because model.Service can change after the
            // button was built.
            var address = ServiceRules.Address(model.Service);
            if (address is not null) FilePanels.Open(site, address);
        });
        page.Actions.Add(site);

        // While the service is missing, the whole body is replaced by an empty state.
        page.Content = Ui.Switch(() => model.IsServiceMissing, missing => missing
            ? new EmptyState
            {
                Symbol = "shippingbox", Title = "Сервис не найден",
                Message = "Он больше не доступен в этом проекте. Вернитесь к списку сервисов."
            }
            : DetailBody(model));
        Ui.Live(model.RefreshAsync);
        Ui.Live(services.WatchAsync);
        return page;
    }

    /// <summary>
    /// The status badge slot is null while there is no service. Busy labels show while services
    /// start or stop. The unsupported warning appears when IsSupported is false.
    /// </summary>
    private static Control DetailBody(ServiceDetailModel model)
    {
        var services = model.Services;
        var status = Ui.Switch(() => model.Service, service =>
        {
            if (service is null) return null;
            var (title, tone) = ServiceRules.Status(service);
            return (Control)new Badge { Text = title, Tone = StatusTones.ToKit(tone) };
        });
        var header = Ui.Row(12,
            Ui.Tabs(() => model.Tab, tab => model.Tab = tab,
                (ServiceDetailTab.Overview, "Обзор"), (ServiceDetailTab.Logs, "Логи")),
            status, Ui.When(() => services.IsStarting, () => Parts.BusyLabel("Запускаем сервисы…")),
            Ui.When(() => services.IsStopping, () => Parts.BusyLabel("Останавливаем сервисы…")));
        var top = Ui.Column(12, header, Parts.HintText(() =>
                $"Запуск и остановка применяются ко всем сервисам проекта «{model.Group.ProjectName}»."),
            Ui.When(() => !model.IsSupported, () => (Control)Parts.InlineFailure(
                "На выбранной машине запуск сервисов недоступен. Выберите подходящую машину в проекте.")));
        top.Margin = new Thickness(32, 0, 32, 16);

        // Overview gets its own scroll view, and any other tab value shows the logs panel.
        var body = Ui.Switch(() => model.Tab, tab =>
            tab switch
            {
                ServiceDetailTab.Overview => (Control)new SectionScroll { Content = Overview(model) },
                _ => Ui.Margin(Logs(services.Logs, () => services.ServiceNames), 32, 0, 32, 24)
            });
        return new DockPanel
        {
            Children = { Ui.Docked(top, Dock.Top), body }
        };
    }

    /// <summary>
    /// The compose-file input is disabled while services are busy.
    /// </summary>
    private static Control Overview(ServiceDetailModel model)
    {
        var services = model.Services;
        var install = Ui.Enabled(new FormField
        {
            Label = "Файл запуска",
            Hint = "Можно указать путь к compose-файлу проекта перед перезапуском.",
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = Ui.Bound(new TextInput
                    { PlaceholderText = "Определить автоматически", Width = 420 },
                () => services.ComposeFile, value => services.ComposeFile = value)
        }, () => !services.IsBusy);
        // Facts are rebuilt when the Service and Workspace pair changes; the builder ignores that
        // pair and reads the model directly.
        return Ui.Column(24,
            Ui.Switch(() => (model.Service, model.Workspace), _ => Facts(model)),
            Ui.Column(12, Parts.GroupLabel("Настройки запуска"), install));
    }

    private static Control Facts(ServiceDetailModel model)
    {
        var service = model.Service;
        // Each port is formatted with the invariant culture; Published 8080, Target 80 and Proto
        // "tcp" give "8080 → 80 (tcp)", with ports joined by ", ". A null service or an empty port
        // list gives the no-ports text.
        var ports = service?.Ports is { Count: > 0 } items
            ? string.Join(", ",
                items.Select(port =>
                    $"{port.Published.ToString(System.Globalization.CultureInfo.InvariantCulture)} → {port.Target.ToString(System.Globalization.CultureInfo.InvariantCulture)} ({port.Proto})"))
            : "Нет опубликованных портов";
        var details = Ui.Column(12,
            Parts.GroupLabel("Состояние сервиса"),
            Parts.Group(
                Parts.FactRow("Состояние", service is null ? "Сервисы ещё не запущены" : ServiceRules.Status(service).Label),
                Parts.FactRow("Проверка работоспособности", ServiceRules.HealthLabel(service?.Health ?? "")),
                Parts.FactRow("Последний статус", string.IsNullOrEmpty(service?.Status) ? "Нет данных" : service!.Status),
                Parts.FactRow("Порты", ports)));
        var workspace = model.Workspace;
        var project = Ui.Column(3,
            Ui.Brush(Ui.Text(workspace.Description.Length == 0 ? workspace.Name : workspace.Description, "label"),
                TextBlock.ForegroundProperty, "Nk.Text"));
        // The repository line is added only when RepoUrl is non-empty.
        if (workspace.RepoUrl.Length > 0)
            project.Children.Add(Ui.Brush(Ui.Brush(
                    Ui.Classes(new SelectableTextBlock { Text = workspace.RepoUrl }, "mono"),
                    TextBlock.FontFamilyProperty, "Nk.FontMono"),
                TextBlock.ForegroundProperty, "Nk.TextSecondary"));
        var projectRow = Ui.Column(12, Parts.GroupLabel("Проект"),
            Ui.Classes(new Border { Child = Ui.Spread(project, Ui.Button("Открыть проект", "secondary", model.OpenProject)) }, "card"));
        return Ui.Column(24, details,
            Ui.Column(12, Parts.GroupLabel("Работающий результат"), Result(model, service)), projectRow);
    }

    /// <summary>
    /// With an address, this shows a link that opens it and a button that copies its
    /// OriginalString. Without one, it explains why and offers to switch to the Logs tab.
    /// </summary>
    private static Control Result(ServiceDetailModel model, ProjectService? service)
    {
        var address = ServiceRules.Address(service);
        if (address is not null)
        {
            var text = address.OriginalString;
            var link = Ui.Named(Ui.Classes(new Button
            {
                Content = Ui.Brush(Ui.Brush(new TextBlock
                {
                    Text = text, FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }, TextBlock.FontFamilyProperty, "Nk.FontMono"),
                TextBlock.ForegroundProperty, "Nk.AccentText")
            }, "plain"), text);
            link.Command = Ui.Do(() => FilePanels.Open(link, address));
            var copy = Ui.Button("Копировать URL", "secondary", () => { });
            copy.Command = Ui.Do(async () =>
            {
                await Pasteboard.CopyAsync(copy, text);
                // The notice is shown only after the copy has been awaited.
                model.Hub.Show(new Notice("Адрес скопирован", StatusTone.Success));
            });
            return Ui.Classes(new Border
            {
                Child = Ui.Spread(Ui.Row(12, Ui.Icon("globe", 17, "Nk.TextSecondary"), link), copy)
            }, "card");
        }
        // A null service gives false here, so it gets the no-address text rather than the stopped
        // text.
        var stopped = service?.State == "exited";
        return Ui.Classes(new Border
        {
            Child = Ui.Spread(Ui.Column(3,
                    Ui.Brush(Ui.Text(stopped ? "Сервис остановлен" : "У сервиса нет адреса для просмотра", "labelStrong"),
                        TextBlock.ForegroundProperty, "Nk.Text"),
                    Ui.Text(stopped ? "Запустите проект, чтобы открыть результат." : "Состояние и сообщения программы доступны в обзоре и логах.", "caption secondary")),
                Ui.Button("Посмотреть логи", "secondary", () => model.Tab = ServiceDetailTab.Logs))
        }, "card");
    }

    /// <summary>
    /// The service select treats "" as all services. If model.Service is not among the current
    /// names, the select shows all services instead. Service and tail changes go through the
    /// model's async selectors wrapped in Ui.Guard.
    /// </summary>
    public static Control Logs(ServiceLogsModel model, Func<IReadOnlyList<string>> serviceNames)
    {
        var hub = model.Root;
        var service = Ui.Width(Parts.Select("Сервис для логов", () =>
            {
                var all = new List<(string value, string title)> { ("", "Все сервисы") };
                all.AddRange(serviceNames().Select(name => (name, name)));
                return new ReadOnlyCollection<(string value, string title)>(all);
            }, () => serviceNames().Contains(model.Service) ? model.Service : "",
            value => Ui.Guard(model.SelectServiceAsync(value))), 180);
        var lines = Ui.Width(Parts.Select("Строки логов",
            () =>
            {
                var items = new List<(int, string)>();
                // Each entry in TailOptions becomes an option whose label is the count followed by
                // the word for lines.
                items.AddRange(ServiceLogsModel.TailOptions.Select(count =>
                    (count, count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " строк")));
                return new ReadOnlyCollection<(int, string)>(items);
            },
            () => model.Tail, value => Ui.Guard(model.SelectTailAsync(value))), 130);
        var search = Ui.Bound(new SearchField { PlaceholderText = "Найти в логах", Width = 260 },
            () => model.Search, value => model.Search = value);
        var autoText = Ui.Text("Авто", "labelStrong");
        var auto = Ui.Help(Ui.Classes(new Button { Content = autoText, Height = 28,
            Padding = new Thickness(8, 0), CornerRadius = new CornerRadius(7) }, "ghost"),
            "Автообновление может продлить активность машины");
        // The toggle flips IsAuto. The watch below keeps the selected class, text brush and
        // accessible name in step with that value.
        auto.Command = Ui.Do(() => model.IsAuto = !model.IsAuto);
        Ui.Watch(() => model.IsAuto, on =>
        {
            auto.Classes.Set("selected", on);
            Ui.Brush(autoText, TextBlock.ForegroundProperty,
                on ? "Nk.AccentText" : "Nk.TextSecondary");
            Ui.Named(auto, "Автообновление " + (on ? "вкл." : "выкл."));
        });
        var copy = Ui.Enabled(Ui.IconButton("doc.on.doc", "Копировать логи", () => { }),
            // Гард по непустоте снимка: «скопировать пустоту» — не действие.
            () => !string.IsNullOrEmpty(model.Text));
        copy.Command = Ui.Do(async () =>
        {
            await Pasteboard.CopyAsync(copy, model.Text ?? "");
            hub.Show(new Notice("Логи скопированы", StatusTone.Success));
        });
        var save = Ui.Enabled(Ui.IconButton("arrow.down.to.line", "Скачать логи", () => { }),
            () => !string.IsNullOrEmpty(model.Text));
        save.Command = Ui.Do(async () =>
        {
            // The log text is saved as UTF-8 bytes under model.FileName. A false result from
            // SaveAsync shows a danger notice.
            if (!await FilePanels.SaveAsync(save, System.Text.Encoding.UTF8.GetBytes(model.Text ?? ""), model.FileName))
                hub.Show(new Notice("Не удалось сохранить логи", StatusTone.Danger));
        });
        // The cast that follows requires the first child of the spread bar to be the StackPanel
        // from Ui.Row; anything else throws InvalidCastException.
        var bar = Ui.Spread(Ui.Row(8, service, lines, search),
            Ui.Enabled(Ui.IconButton("arrow.clockwise", "Обновить логи", model.LoadAsync), () => !model.IsLoading),
            auto, copy, save);
        ((StackPanel)bar.Children[0]).Spacing = 8;
        // Асинхронное чтение может вернуть контент или ошибку — переключаем.
        var logBody = Ui.Switch(() => model.Error is not null, failed => failed
            ? (Control)Ui.Align(Parts.InlineFailure(() => model.Error!, model.LoadAsync),
                VerticalAlignment.Top)
            : Parts.CodeBlock(() => model.Placeholder ?? model.VisibleText));
        Ui.Live(model.LoadAsync);
        Ui.Live(model.WatchAsync);
        var page = new DockPanel();
        page.Children.Add(Ui.Margin(Ui.Docked(bar, Dock.Top), 0, 0, 0, 12));
        page.Children.Add(logBody);
        return page;
    }

    /// <summary>
    /// These are the board's content states, chosen in Board.
    /// </summary>
    private enum BoardState { Loading, Error, Ready }
    /// <summary>
    /// These are the list states, chosen in BoardBody from the filtered count and HasFilters.
    /// </summary>
    private enum BoardList { NotFound, Empty, List }
}
