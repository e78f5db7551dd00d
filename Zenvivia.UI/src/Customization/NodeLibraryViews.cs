/*
 * Builds the node library sheet: a header with tabs and search, a body that follows the library's
 * load state, and tiles that either add a node to the scheme or open edit and delete actions on a
 * custom template. LibrarySheet places the main sheet and an overlay layer in one Panel; the
 * overlay shows the template form when library.Draft is set, otherwise a deletion confirmation
 * when library.DeletionTarget is set. Content is rebuilt through Region.Of from the library's
 * state and picks a loading hint, an error with retry, an empty hint, or a three-column grid of
 * tiles. Loading starts on the first attach to the visual tree, not when the controls are built.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using Parts = Zenvivia.UI.Customization.Parts;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Каталог узлов: вполне обычные стандартные настройки и выбор шаблонов.
/// </summary>
internal static class NodeLibraryViews
{
    public static Control LibrarySheet(ScenarioModel model)
    {
        // Не начинайте загрузку в фабриках ресурсов. Они могли бы
        // построить невидимый дубликат окна библиотеки.
        var library = model.Library;
        // The getter and setter pair makes the tab control read library.Tab and write the chosen
        // tab back into the model.
        var tabs = Ui.Tabs(library, () => library.Tab, value => library.Tab = value,
            (NodeLibraryTab.Standard, NodeLibraryTabs.Title(NodeLibraryTab.Standard)),
            (NodeLibraryTab.Custom, NodeLibraryTabs.Title(NodeLibraryTab.Custom)));

        var search = Ui.Named(
            Reactive.Text(new SearchField { PlaceholderText = "Поиск", Width = 240 }, library,
            () => library.Query, value => library.Query = value), "Поиск в библиотеке узлов");

        // Минимальная высота не даёт загрузке изменить высоту окна.
        var content = Region.Of(library, () => Content(model));
        content.MinHeight = 320;
        // Top alignment keeps a short body, such as a one-line hint, at the top of the reserved
        // 320 instead of centring it.
        content.VerticalAlignment = VerticalAlignment.Top;

        var close = Ui.Button("Закрыть", "secondary", model.CloseLibrary);
        // IsCancel lets the Escape key trigger this button, so Escape and the footer button both
        // end in model.CloseLibrary.
        close.IsCancel = true;
        // CloseCommand calls the same model.CloseLibrary as the footer button, so the header close
        // and the footer close behave alike.
        var main = new SheetScaffold
        {
            Title = "Библиотека",
            Subtitle = "Выберите узел — он встанет на схему после последнего шага "
                + "или там, куда вели связь.",
            Width = 860,
            CloseCommand = new Command(model.CloseLibrary),
            Content = Ui.Stack(12, Ui.Sides(tabs, search, 12), content)
        };
        main.Footer.Add(close);

        // Подтверждение удаления и форма шаблона заменяют только тело,
        // шапка, вкладки, поиск и «Закрыть» дают формам возврат.
        var layer = SheetLayer.For(library, () =>
            library.Draft != null ? "template" : library.DeletionTarget == null ? null : "delete",
            () => library.Draft != null
                ? (Control)TemplateSheet(library)
                : Sheets.Confirm("Удалить шаблон «" + library.DeletionTarget?.Title + "»?", library,
                    () => new Sheets.ConfirmState(
                        "Шаблон исчезнет из вашей библиотеки. Добавленные на схемы "
                        + "узлы сохранятся.", "Удалить", library.IsDeleting, library.DeletionError),
                    () => Detached.Run(library.ConfirmDeletionAsync), library.CancelDeletion));

        var host = new Panel();
        host.Children.Add(main);
        // Panel children overlap, so adding the layer after main draws it over the sheet rather
        // than beside it.
        host.Children.Add(layer);

        // The flag is captured by the handler and belongs to this one host, so detaching and
        // reattaching the same host does not start a second load.
        var loaded = false;
        host.AttachedToVisualTree += delegate
        {
            if (loaded)
                return;
            loaded = true;
            // Detached.Run is handed LoadAsync and the handler does not wait for it, so attaching
            // returns at once.
            Detached.Run(library.LoadAsync);
        };
        return host;
    }

    /// <summary>
    /// Вкладки уже содержатся в шапке шторки, поэтому их подпись не
    /// дублируется внутри. Шторка фиксирована шириной 860 и не шире
    /// документа, поэтому плитки идут в три колонки.
    /// </summary>
    private static Control Content(ScenarioModel model)
    {
        var library = model.Library;
        // Idle and Loading both show the loading hint; Failed shows the error, or empty text when
        // Error is null, with a retry button; any other state falls through to the tiles.
        switch (library.Nodes.State)
        {
            case LoadState.Idle:
            case LoadState.Loading:
                return Parts.ListHint("Загрузка библиотеки…");
            case LoadState.Failed:
                return Ui.Stack(8,
                    Parts.InlineNote(library.Nodes.Error ?? "", KitTone.Danger),
                    Left(Ui.Button("Повторить", "secondary", library.LoadAsync)));
        }

        var nodes = library.Tiles;
        // On the Custom tab with a blank query (a query of only spaces also counts as blank) the
        // list is empty because no templates exist yet; in every other case nothing matched.
        if (nodes.Count == 0)
            return Parts.ListHint(
                library.Tab == NodeLibraryTab.Custom && library.Query.Trim().Length == 0
                    ? "Своих шаблонов пока нет. Сохранить шаг как шаблон можно в его настройках."
                    : "Узлы не найдены.");

        var columns = 3;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            ColumnSpacing = 12, RowSpacing = 12, Margin = new Thickness(0, 0, 0, 8) };
        for (var i = 0; i < nodes.Count; i++)
        {
            // A new row is added when i is a multiple of 3: for 7 tiles rows are added at i = 0, 3
            // and 6, and the seventh tile (i = 6) lands in column 0 of row 2.
            if (i % columns == 0)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var node = nodes[i];
            // Presets pass null for both edit and delete, so Tile builds no action menu for them.
            var tile = Tile(node, () => model.AddNode(node),
                node.IsPreset ? null : () => library.StartEditing(node),
                node.IsPreset ? null : () => library.RequestDeletion(node));
            grid.Children.Add(Ui.Row(Ui.Column(tile, i % columns), i / columns));
        }

        var scroll = new ScrollViewer { Content = grid };
        scroll.MaxHeight = 420;
        // With horizontal scrolling disabled the grid is measured at the viewer's width, so the
        // three star columns share that width; MaxHeight caps the height and taller content
        // scrolls vertically.
        scroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        return scroll;
    }

    private static T Left<T>(T control) where T : Control
    {
        // Left returns the same control it was given, so it can wrap a control inline.
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return control;
    }

    /// <summary>
    /// Стандартная плитка: знак и подпись, а своему шаблону ещё карандаш
    /// и корзина. Зона добавления заполняет всю плитку, чтобы она оставалась
    /// точкой входа, а не только неподписанной кнопкой.
    /// </summary>
    public static Border Tile(WorkflowLibraryNode node, Action onAdd, Action? onEdit, Action? onDelete)
    {
        var name = node.Title.Trim().Length == 0 ? "Без названия" : node.Title;

        var titles = Ui.Stack(3, Ui.Text(name, "labelStrong", maxLines: 2));
        // The summary line is added only when it has non-space text, and is limited to three
        // lines.
        if (node.Summary.Trim().Length > 0)
            titles.Children.Add(Ui.Text(node.Summary, "caption", "TextSecondary", maxLines: 3));

        // Both the chip's symbol and its tone are chosen from node.Kind.
        var chip = CanvasTones.Chip(CanvasLayout.Symbol(node.Kind), CanvasLayout.Tone(node.Kind));

        // Кнопка Avalonia не ограничивает содержимое: у неё есть границы по
        // умолчанию, а отсутствующую высоту заменила бы шторка библиотеки.
        // Поэтому зона добавления тесно обёрнута и выставлена как обычная
        // плитка, иначе тональный чип попадает в кадр как голый узел.
        var add = new Button
        {
            Classes = { "czPlain" },
            MinHeight = 64,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            Content = new DockPanel
            {
                Children =
                {
                    Ui.Margin(Ui.Dock(chip, Dock.Left), 0, 0, 12, 0),
                    titles
                }
            },
            Command = new Command(onAdd)
        };
        // The discard keeps only the side effect of naming the add button.
        _ = Ui.Named(add, "Добавить на схему: " + node.Title);
        AutomationProperties.SetHelpText(add, node.Summary);

        var header = new DockPanel();
        // The menu exists only when at least one action was passed; entries go in the order edit
        // then delete, with delete marked destructive.
        if (onEdit != null || onDelete != null)
        {
            var entries = new System.Collections.Generic.List<MenuEntry>();
            if (onEdit != null)
                entries.Add(new MenuEntry("Редактировать", onEdit));
            if (onDelete != null)
                entries.Add(new MenuEntry("Удалить", onDelete, IsDestructive: true));
            var menu = new RowMenu("Действия с шаблоном «" + node.Title + "»", [.. entries])
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            // The menu is docked right before the add button is added, because DockPanel lets its
            // last child fill the remaining space; reversing the order would let the menu take it.
            header.Children.Add(Ui.Margin(Ui.Dock(menu, Dock.Right), 4, 0, 0, 0));
        }
        header.Children.Add(add);

        var tile = Ui.Surface(header, 12, "Canvas", "HairlineStrong", new Thickness(12));
        tile.VerticalAlignment = VerticalAlignment.Top;
        // On hover the background switches to the Hover resource, and on exit it returns to
        // Canvas, the same resource the surface starts with.
        tile.PointerEntered += (_, _) => Ui.Res(tile, Border.BackgroundProperty, "Hover");
        tile.PointerExited += (_, _) => Ui.Res(tile, Border.BackgroundProperty, "Canvas");
        return tile;
    }

    /// <summary>
    /// Шторка шаблона и сохранение в него текущего шага. Заголовок шаблона
    /// показывается и в библиотеке: иначе после сохранения рядом с исходным
    /// появлялась бы одноимённая плитка без причины.
    /// </summary>
    public static SheetScaffold TemplateSheet(NodeLibraryModel library)
    {
        // The draft is read once to decide which fields to build; the getters below read
        // library.Draft live and fall back to the captured template when the draft is gone.
        var draft = library.Draft;
        var form = Ui.Stack(16);
        if (draft?.Node is { } template)
        {
            form.Children.Add(new FormField
            {
                Label = "Название шага",
                Content = Reactive.Text(new TextInput(), library,
                    () => library.Draft?.Node.Title ?? template.Title,
                    value =>
                    {
                        // The setter reads the draft again and copies its node with only Title
                        // changed, so edits apply to the latest node.
                        if (library.Draft?.Node is { } node)
                            library.UpdateDraft(node with { Title = value });
                    })
            });
            // Kind "action" gets an instruction field and a resource summary; every other kind
            // gets only the branch-count note.
            if (template.Kind == "action")
            {
                form.Children.Add(new FormField
                {
                    Label = "Инструкция",
                    Content = Reactive.Text(new TextArea { MinHeight = 120 }, library,
                        () => library.Draft?.Node.Instruction ?? template.Instruction,
                        value =>
                        {
                            if (library.Draft?.Node is { } node)
                                library.UpdateDraft(node with { Instruction = value });
                        })
                });
                var resources = new System.Collections.Generic.List<string>();
                // Only non-empty categories are listed: 2 skills and 1 tool give "скиллов: 2,
                // инструментов: 1".
                foreach (var (label, items) in new[]
                {
                    ("скиллов", template.Resources("skills")),
                    ("инструментов", template.Resources("tools")),
                    ("подключений", template.Resources("mcp")),
                    ("документов", template.Resources("documents")),
                    ("баз знаний", template.Resources("knowledge"))
                })
                    if (items.Count > 0)
                        resources.Add(label + ": " + items.Count);
                // The note appears only when at least one category had items.
                if (resources.Count > 0)
                    form.Children.Add(Parts.InlineNote(
                        "Вместе с шаблоном сохраняются выбранные у шага ресурсы — "
                        + string.Join(", ", resources) + ".", KitTone.Neutral));
            }
            else
            {
                // Ветки и условия своего шаблона не настраиваются, но
                // выбранные у сохраняемого шага правила всё равно сохраняются:
                // иначе они незаметно пропали бы на первом же шаге,
                // добавленном по этому шаблону.
                form.Children.Add(Parts.InlineNote(
                    "Ветки и правила «Ветвления» сохраняются в шаблоне как есть: веток — "
                    + template.Branches.Count + ".", KitTone.Neutral));
            }
        }
        // Region.Keyed rebuilds this slot when DraftError changes; a null error leaves it empty.
        form.Children.Add(Region.Keyed(library, () => library.DraftError, error =>
            error == null ? null
                : (Control)Parts.InlineNote(error, KitTone.Danger)));

        // When Draft is null, IsValid == true is false, so the button stays disabled until a valid
        // draft exists and no save is running.
        var save = Reactive.Enabled(
            Ui.Button("Сохранить шаблон", "primary", library.SaveDraftAsync),
            library, () => library.Draft?.IsValid == true && !library.IsSavingDraft);
        // IsDefault lets the Enter key trigger the save button.
        save.IsDefault = true;

        var host = new SheetScaffold
        {
            Title = draft?.TemplateId == null ? "Шаблон ноды" : "Редактировать шаблон",
            Subtitle = "Источники данных выбираются на схеме после добавления ноды.",
            Width = 560,
            CloseCommand = new Command(library.CancelDraft),
            Content = form
        };
        // The cancel button is disabled for as long as a save is in progress.
        host.Footer.Add(Reactive.Enabled(
            Ui.Button("Отмена", "secondary", library.CancelDraft),
            library, () => !library.IsSavingDraft));
        host.Footer.Add(save);
        return host;
    }
}
