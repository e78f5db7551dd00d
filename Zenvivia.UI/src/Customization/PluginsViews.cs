/*
 * Builds the Avalonia views for the plugins section from a PluginsModel: the searchable list tab,
 * the plugin card, and the upload, delete and bindings panels. The builders hand lambdas to the
 * Region, Reactive and SheetLayer helpers, with the model as the source, and each lambda reads
 * model state to produce controls. Content picks a loading, error, empty or list view from
 * model.Plugins.State. Long-running actions such as toggling, deleting, reloading and loading
 * bindings run through Detached.Run, and owner-only controls appear only when model.IsOwner holds.
 * The card body swaps its read-only MCP server list for the Bindings editor whenever
 * model.Bindings is set.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

internal static class PluginsViews
{
    public static Control Tab(PluginsModel model)
    {
        // The search field is bound both ways to model.Query, reading it through the getter and
        // writing edits back through the setter.
        var toolbar = Parts.TabToolbar(new Control[]
        {
            Reactive.Text(new SearchField
            {
                PlaceholderText = "Поиск плагинов"
            }, model, () => model.Query, value => model.Query = value)
        });
        var panel = new DockPanel();
        panel.Children.Add(Ui.Dock(toolbar, Dock.Top));
        // The region is added after the top-docked toolbar, so DockPanel's default last-child fill
        // gives it the rest of the space.
        panel.Children.Add(Region.Of(model, () => Content(model)));
        return panel;
    }

    public static Control Sheet(PluginsModel model)
    {
        // Maps the current model.Sheet case to a sheet and returns null when no sheet is open.
        // Cancelling either sheet sets Sheet to null. Confirming a delete passes model and
        // IsDeleting along so the confirm state can show deletion in progress.
        return model.Sheet switch
        {
            PluginsSheet.Upload upload => UploadSheet(upload.Model, () => model.Sheet = null),
            PluginsSheet.Delete delete => DeleteSheet(delete.Target, () => Detached.Run(() => model.ConfirmDeleteAsync(delete.Target)), () => model.Sheet = null, model, () => model.IsDeleting),
            _ => null
        };
    }

    private static Control Content(PluginsModel model)
    {
        switch (model.Plugins.State)
        {

            // Idle is treated like Loading, so a load that has not started yet shows a spinner
            // rather than an empty list.
            case LoadState.Idle:
            case LoadState.Loading:
                return new LoadingState();
            case LoadState.Failed:
                return new ErrorState
                {
                    Message = model.Plugins.Error,
                    RetryCommand = new Command(() => Detached.Run(model.ReloadAsync))
                };
        }

        // A non-null EmptyHint suppresses the list. If there are no plugins at all, a generic
        // upload prompt is shown; otherwise the hint text itself becomes the title.
        var empty = model.EmptyHint;
        if (empty is not null)
        {
            return model.Plugins.Value.Count == 0
                ? new EmptyState
                {
                    Symbol = "puzzlepiece.extension",
                    Title = "Пока нет плагинов",
                    Message = "Загрузите zip-архив с манифестом plugin.json."
                }
                : new EmptyState
                {
                    Symbol = "puzzlepiece.extension",
                    Title = empty
                };
        }

        var group = new RowGroup();
        // Rows follow the order of FilteredPlugins, one per plugin.
        foreach (var plugin in model.FilteredPlugins)
        {
            group.Items.Add(Row(plugin, model));
        }

        return new SectionScroll
        {
            Content = Ui.Stack(0, group)
        };
    }

    public static Badge StatusBadge(Plugin plugin)
    {
        return new Badge
        {
            Text = plugin.StatusLabel,
            Tone = plugin.DisplayStatus == "enabled" ? KitTone.Success : plugin.NeedsAttention ? KitTone.Warning : KitTone.Neutral
        };
    }

    private static ListRow Row(Plugin plugin, PluginsModel model)
    {
        var row = new ListRow
        {
            Title = plugin.Title,
            Subtitle = string.Join("\n", new[] { plugin.Description, model.Caption(plugin) }.Where(part => part.Length > 0)),
            Command = new Command(() => model.Open(plugin))
        };
        row.Leading.Add(Parts.SymbolAvatar("puzzlepiece.extension", 32));
        row.Trailing.Add(StatusBadge(plugin));
        // Non-owners get a read-only row with no toggle and no action menu.
        if (!model.IsOwner(plugin))
        {
            return row;
        }

        var toggle = Ui.Switch($"Включить плагин {plugin.Title}", model, () => plugin.IsEnabled, value => Detached.Run(() => model.SetEnabledAsync(plugin, value)));
        // This is evaluated once when the row is built: the switch stays disabled while the
        // plugin's Id is in TogglingIds, until a rebuild re-reads it.
        toggle.IsEnabled = !model.TogglingIds.Contains(plugin.Id);
        row.Trailing.Add(toggle);
        row.Trailing.Add(new RowMenu($"Действия для плагина {plugin.Title}",
        [
            new("Удалить", () => Detached.Run(() => model.RequestDeleteAsync(plugin)), true)
        ]));
        return row;
    }

    public static SheetScaffold DeleteSheet(PluginDeleteTarget target, Action onConfirm, Action onCancel, System.ComponentModel.INotifyPropertyChanged source = null, Func<bool> isDeleting = null)
    {
        var details = Ui.Stack(12, []);
        var dependencies = new[]
        {
            ("Проекты", target.Dependents.Projects),
            ("Воркфлоу", target.Dependents.Workflows)
        };
        // Dependency groups with no items are skipped, so only projects or workflows that actually
        // use the plugin get a heading.
        foreach (var (title, items) in dependencies)
        {
            if (items.Count == 0)
            {
                continue;
            }

            var list = Ui.Stack(4, Ui.Text(title, "captionStrong", "TextSecondary"));
            foreach (var item in items)
            {
                list.Children.Add(Ui.Text($"• {item.Title}", "label", "Text", true));
            }

            details.Children.Add(list);
        }

        // The details block is passed as null when neither group had items. When no isDeleting
        // getter was supplied, the confirm state reports false.
        return Sheets.Confirm($"Удалить плагин «{target.Plugin.Title}»?", source, () => new Sheets.ConfirmState(
            target.Message,
            "Удалить",
            isDeleting?.Invoke() ?? false), onConfirm, onCancel, details.Children.Count == 0 ? null : details);
    }

    public static SheetScaffold UploadSheet(PluginUploadModel model, Action onClose)
    {
        // The drop zone forwards the chosen file's name and bytes to model.Select. Its title shows
        // the selected FileName, or the prompt while nothing is chosen.
        var zone = Reactive.Watch(new FileDropZone(
            "Архив .zip до 200 МБ с манифестом plugin.json в корне",
            ["zip"],
            (name, bytes) => model.Select(name, bytes),
            model.SelectionFailed), model, item => item.Title = model.FileName ?? "Перетащите архив сюда или нажмите, чтобы выбрать");
        // When Error is null, no callout is built. Otherwise the callout carries a left-aligned
        // link that calls DismissError.
        var notice = Region.Keyed(model, () => model.Error, error => error is null
            ? null
            : Parts.Callout(error, KitTone.Danger, null, Left(Parts.LinkButton("Закрыть", model.DismissError))));
        var submit = Reactive.Enabled(Ui.Button("Загрузить", "primary", model.SubmitAsync), model, () => model.CanSubmit);
        // IsDefault makes the submit button respond to Enter, but it stays disabled while
        // CanSubmit is false.
        submit.IsDefault = true;
        var sheet = new SheetScaffold
        {
            Title = "Загрузить плагин",
            Width = 520,
            CloseCommand = new Command(onClose),
            Content = Ui.Stack(12, zone, notice)
        };
        sheet.Footer.Add(Ui.Button("Отмена", "secondary", onClose));
        sheet.Footer.Add(submit);
        return sheet;
    }

    /// <summary>
    /// Returns the same control after aligning it left, so it can be used inline inside builder
    /// calls.
    /// </summary>
    private static T Left<T>(T control) where T : Control
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return control;
    }

    public static Control Card(PluginsModel model)
    {
        var page = new SectionPage
        {
            BackCommand = new Command(model.CloseCard)
        };
        Reactive.Watch(page, model, item =>
        {
            // Title and subtitle are only written while a plugin is opened, so after closing, the
            // page keeps the last values.
            if (model.Opened is { } plugin)
            {
                item.Title = plugin.Title;
                item.Subtitle = model.Caption(plugin);
            }
        });
        var actions = Reactive.Watch(Ui.Button("Удалить", "secondary", () =>
        {
            if (model.Opened is { } plugin)
            {
                Detached.Run(() => model.RequestDeleteAsync(plugin));
            }
        }), model, button =>
        {
            // The button is hidden unless the opened plugin belongs to the user, and disabled
            // while dependents are being checked before deletion.
            button.IsVisible = model.Opened is { } plugin && model.IsOwner(plugin);
            button.IsEnabled = !model.IsCheckingDependents;
        });
        page.Actions.Add(actions);
        // The body region is keyed on the pair (Opened, Bindings), since Body's output depends on
        // both. It yields null when nothing is opened.
        page.Content = Parts.NoticeHost(
            model.Context,
            Region.Keyed(
                model,
                () => (model.Opened, model.Bindings),
                _ => model.Opened is { } opened ? new SectionScroll { Content = Body(opened, model) } : null));
        return SheetLayer.Over(page, SheetLayer.For(model, () => model.Sheet, () => Sheet(model)));
    }

    private static Control Body(Plugin plugin, PluginsModel model)
    {
        var status = Ui.Stack(12, Left(StatusBadge(plugin)));
        // A warning callout appears only when the plugin needs attention and has a non-empty
        // detail text.
        if (plugin.NeedsAttention && plugin.StatusDetail.Length > 0)
        {
            status.Children.Add(Parts.Callout(plugin.StatusDetail, KitTone.Warning));
        }
        if (plugin.Description.Length > 0)
        {
            status.Children.Add(Ui.Text(plugin.Description, "label", "Text", true, true));
        }
        status.Children.Add(Parts.FactList(model.Facts(plugin), 150));

        var skills = new RowGroup();
        foreach (var skill in plugin.Skills)
        {
            var row = new ListRow
            {
                Title = skill.Name,
                Subtitle = skill.Description
            };
            row.Leading.Add(Parts.SymbolAvatar("book.closed", 28));
            skills.Items.Add(row);
        }
        var commands = new RowGroup();
        foreach (var command in plugin.Commands)
        {
            commands.Items.Add(PlainRow("/" + command, "code"));
        }
        Control bindings;
        // With a bindings selection present, the editable Bindings panel replaces the plain server
        // list. The MCP section below still counts plugin.Servers in both cases.
        if (model.Bindings is { } selection)
        {
            bindings = Bindings(selection);
        }
        else
        {
            var servers = new RowGroup();
            foreach (var server in plugin.Servers)
            {
                var row = new ListRow
                {
                    Title = server.Name,
                    Subtitle = server.Label
                };
                row.Leading.Add(Parts.SymbolAvatar("server.rack", 28));
                row.Trailing.Add(new Badge { Text = server.StatusLabel, Tone = server.IsAvailable ? KitTone.Success : KitTone.Warning });
                servers.Items.Add(row);
            }
            bindings = servers;
        }

        var files = new RowGroup();
        foreach (var file in plugin.Files)
        {
            files.Items.Add(PlainRow(file, "codeSmall"));
        }

        return Ui.FormColumn(Ui.Stack(24,
            status,
            Section("Скиллы", plugin.Skills.Count, "Скиллов нет", skills),
            Section("Команды", plugin.Commands.Count, "Команд нет", commands),
            Section("MCP-серверы", plugin.Servers.Count, "MCP-серверов нет", bindings),
            Section("Файлы", plugin.Files.Count, "Файлов нет", files)));
    }

    private static Control Section(string title, int count, string empty, Control content)
    {
        // A zero count replaces the content with the empty-hint text, so empty RowGroups are never
        // shown.
        return Ui.Stack(12,
            Parts.GroupHeader(title, count),
            count > 0 ? content : Parts.ListHint(empty));
    }

    private static Control PlainRow(string text, string style)
    {
        var block = Ui.Text(text, style, "Text", false, true, 1);
        // Thickness(16, 10) means 16 horizontal and 10 vertical padding around the single-line
        // text.
        block.Margin = new Avalonia.Thickness(16, 10);
        return block;
    }

    public static Control Bindings(PluginBindingsModel model)
    {
        var list = Region.Of(model, () =>
        {
            var group = new RowGroup();
            foreach (var server in model.Servers)
            {
                var options = model.OptionsFor(server);
                var current = model.BindingFor(server);
                // Selection is the Id of the option whose Binding equals the current one. If none
                // match, it is "" and the placeholder shows. OnSelect maps the chosen Id back to
                // its Binding and passes null for an unknown Id.
                var menu = new MenuField
                {
                    Options = [.. options.Select(option => new MenuOption(option.Id, option.Label))],
                    Selection = options.FirstOrDefault(option => option.Binding == current)?.Id ?? "",
                    Placeholder = "Не привязан",
                    AccessibilityLabel = $"Подключение для {server.Name}",
                    OnSelect = value => model.SetBinding(options.FirstOrDefault(option => option.Id == value)?.Binding, server)
                };
                // Menus are disabled while saving or loading, as read when this group is built.
                menu.IsEnabled = !model.IsSaving && !model.IsLoading;
                var head = Ui.Sides(
                    Ui.Text(server.Name, "labelStrong"),
                    new Badge
                    {
                        Text = server.StatusLabel,
                        Tone = server.IsAvailable ? KitTone.Success : KitTone.Warning
                    },
                    12);
                var item = Ui.Stack(8, head, menu);
                item.Margin = new Avalonia.Thickness(16, 12);
                group.Items.Add(item);
            }

            return group;
        });
        // Notes appear in a fixed order: load error, personal-binding note, save error. The region
        // is null when none apply.
        var notice = Region.Keyed(model, () => (model.LoadError, model.HasPersonalBinding, model.Error), _ =>
        {
            var parts = Ui.Stack(12);
            if (model.LoadError is { } error)
            {
                parts.Children.Add(Parts.InlineNote(error, KitTone.Danger));
            }
            if (model.HasPersonalBinding)
            {
                parts.Children.Add(Parts.InlineNote("Плагин с личным подключением нельзя выбрать в воркфлоу", KitTone.Neutral));
            }
            if (model.Error is { } value)
            {
                parts.Children.Add(Parts.InlineNote(value, KitTone.Danger));
            }

            return parts.Children.Count == 0 ? null : parts;
        });
        var save = Reactive.Enabled(Left(Ui.Button("Сохранить привязки", "secondary", model.SaveAsync)), model, () => model.CanSave);
        var panel = Ui.Stack(12, list, notice, save);
        // AttachedToVisualTree fires on every attach. The captured flag makes LoadAsync run only
        // on the first attach of this panel instance.
        var loaded = false;
        panel.AttachedToVisualTree += (_, _) =>
        {
            if (!loaded)
            {
                loaded = true;
                Detached.Run(model.LoadAsync);
            }
        };
        return panel;
    }
}
