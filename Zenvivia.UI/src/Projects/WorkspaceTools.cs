/*
 * Builds the Avalonia controls for three workspace tabs: a file browser with a tree or search
 * results beside a viewer and editor, a session diff drawn as unified, wrapped or side-by-side
 * rows, and a terminal with a command history. Each public tab method assembles private builders
 * and passes them lambdas that read and write its model, so the controls take their state from
 * WorkspaceFilesModel, WorkspaceDiffModel or WorkspaceTerminalModel and send user input back to
 * it. The diff builders share DiffRowHeight and DiffNumberWidth, which keeps number columns, text
 * and row backgrounds aligned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Zenvivia.UI.Projects;

/// <summary>
/// Вкладки «Файлы», «Diff» и «Терминал» рабочего пространства: полноширинный
/// поиск и дерево с компактными строками в панели «Файлы», просмотр-редактор
/// с шапкой и примечаниями, diff общий и рядом, терминал с поиском по выводу.
/// </summary>
internal static class WorkspaceTools
{
    // Высота строки diff.
    public const double DiffRowHeight = 19;

    // Ширина колонки номеров строк diff.
    private const double DiffNumberWidth = 44;

    // MARK: Файлы

    public static Control FilesTab(WorkspaceFilesModel model)
    {
        // The viewer goes in column 2. The tree keeps the default column 0, and column 1 is only a
        // gap.
        Control viewer = Viewer(model);
        Grid.SetColumn(viewer, 2);
        Ui.Live(model.LoadRootAsync);

        // The tree gets a fixed 300 units, then comes a 16-unit gap, and the viewer takes the
        // remaining star width.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("300,16,*") };
        grid.Margin = new Thickness(32, 0, 32, 24);
        grid.Children.Add(Tree(model));
        grid.Children.Add(viewer);
        return grid;
    }

    private static Control Tree(WorkspaceFilesModel model)
    {
        // One button serves both to start and to stop a search: while IsSearching is true its
        // command cancels, otherwise it runs Go. It is enabled only when the trimmed query is
        // non-empty, so a query of spaces cannot start a search.
        IconButton run = Ui.Margin(Ui.Docked(Ui.Enabled(new IconButton
        {
            Command = Ui.Do(() =>
            {
                if (model.IsSearching) { model.CancelSearch(); return; }
                Go();
            }),
        }, () => model.SearchQuery.Trim().Length > 0), Dock.Right), 4, 0, 0, 0);

        // The icon and tooltip follow IsSearching, matching the two branches of the command above.
        Ui.Watch(() => model.IsSearching, searching =>
        {
            run.Symbol = ProjectsIcons.Map(searching ? "stop.circle" : "arrow.right.circle");
            run.Help = searching ? "Остановить поиск" : "Искать по всему проекту";
        });

        // Each edit stores the new query and then calls ResetSearch. Submitting the field runs Go,
        // the same call the button makes when no search is running.
        SearchField search = Ui.OnSubmit(Ui.Bound(new SearchField
        {
            PlaceholderText = "Поиск",
        }, () => model.SearchQuery, value =>
        {
            model.SearchQuery = value;
            model.ResetSearch();
        }), Go);

        DockPanel searchRow = new();
        searchRow.Children.Add(run);
        searchRow.Children.Add(search);

        // The tab value selects the search mode: false searches by names, true searches by text.
        // Changing the mode also calls ResetSearch, like a query edit. The new-file button is
        // disabled while the agent runs, and the refresh button is disabled while a refresh is in
        // progress.
        DockPanel by = Ui.Spread(Ui.Tabs(() => model.SearchesContent, value =>
        {
            model.SearchesContent = value;
            model.ResetSearch();
        }, (false, "Имена"), (true, "Текст")), [
            Ui.Enabled(Ui.IconButton("plus", "Новый файл", model.PresentNewFile), () => model.IsAgentRunning == false),
            Ui.Enabled(Ui.IconButton("arrow.clockwise", "Обновить дерево файлов", model.RefreshAsync), () => model.IsRefreshing == false),
        ]);
        ((StackPanel)by.Children[0]).Spacing = 4;

        // The hint uses the same trimmed-query test as the run button, so it is visible only when
        // a query exists.
        TextBlock hint = Ui.Visible(Ui.Text(() => model.SearchHint, "caption secondary"), () => model.SearchQuery.Trim().Length > 0);

        // A non-null DisplayedResults selects the results list; otherwise the tree rows are shown.
        // Each result is paired with a selected flag computed against SelectedPath at projection
        // time, and the list is keyed by Path, while tree rows are keyed by Id.
        Decorator list = Ui.Switch(() => model.DisplayedResults != null, searching => searching
            ? Ui.Each(() => (model.DisplayedResults ?? [])
                .Select(result => (result, selected: result.Path == model.SelectedPath)),
                item => item.result.Path,
                item => SearchResultRow(model, item.result, item.selected), 0)
            : Ui.Each(() => model.Rows, row => row.Id, row => TreeRowView(model, row), 0));
        list.Margin = new Thickness(0, 4);

        // Only the list scrolls; the search row, mode tabs and hint above it stay in place.
        ScrollViewer treeList = new() { Content = list };

        // ClipToBounds keeps hovered or selected rows inside the 12-unit rounded corners.
        Border tree = Ui.Brush(Ui.Brush(new Border
        {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Child = treeList,
        }, Border.BackgroundProperty, "Nk.Canvas"), Border.BorderBrushProperty, "Nk.Hairline");
        tree.BorderThickness = new Thickness(1);

        // The three top-docked rows are added first and the tree last, so the tree takes the
        // remaining height of the DockPanel.
        DockPanel panel = new();
        panel.Children.Add(Ui.Margin(Ui.Docked(searchRow, Dock.Top), 0, 0, 0, 8));
        panel.Children.Add(Ui.Margin(Ui.Docked(by, Dock.Top), 0, 0, 0, 8));
        panel.Children.Add(Ui.Margin(Ui.Docked(hint, Dock.Top), 0, 0, 0, 8));
        panel.Children.Add(tree);

        // Shared by the field's submit and the run button's start branch. The task returned by
        // SearchAsync is passed to Ui.Guard rather than awaited.
        void Go()
        {
            Ui.Guard(model.SearchAsync());
        }

        return panel;
    }

    private static Control TreeRowView(WorkspaceFilesModel model, TreeRow row)
    {
        // Indentation grows by 16 per level on top of a 12-unit base. For example, level 0 gives
        // 12 and level 2 gives 12 + 2 × 16 = 44.
        double indent = 12 + row.Level * 16;

        switch (row.Kind)
        {
            case TreeRowKind.Directory:
                // A directory that cannot be expanded gets an explanatory tooltip suffix, no
                // chevron and a disabled button. Expandable folders show chevron.down when open
                // and chevron.right when closed.
                string folderHelp = row.IsExpandable ? row.Path : row.Path + " — служебный каталог, не раскрываем";
                Button folder = new()
                {
                    Content = Entry(row, "folder", row.IsExpandable ? (row.IsOpen ? "chevron.down" : "chevron.right") : null),
                    Padding = new Thickness(indent, 0, 12, 0),
                };
                folder.IsEnabled = row.IsExpandable;
                // The toggle command is set even on disabled folders; the disabled state alone
                // keeps it from being invoked.
                folder.Command = Ui.Do(() => model.ToggleAsync(row.Path));
                return Ui.Named(Ui.Help(Ui.Classes(folder, "treeRow"), folderHelp), folderHelp);

            // File rows show the formatted byte size as trailing text, and clicking one calls
            // SelectAsync with the row's path.
            case TreeRowKind.File:
                Button button = Ui.Named(Ui.Help(Ui.Classes(new Button
                {
                    Content = Entry(row, "doc.text", null, Format.Bytes(row.Size)),
                    Padding = new Thickness(indent, 0, 12, 0),
                    Command = Ui.Do(() => model.SelectAsync(row.Path)),
                }, "treeRow"), row.Path), row.Path);
                // The selected class tracks SelectedPath, so the highlight moves when another file
                // is opened without rebuilding the row.
                Ui.Watch(() => model.SelectedPath == row.Path, selected => button.Classes.Set("selected", selected));
                return button;

            case TreeRowKind.Note:
                // The note is offset past the 12-unit disclosure slot plus the 6-unit icon margin
                // (18), plus 4 more. At level 1, for example, it starts at 28 + 22 = 50.
                return Ui.Margin(Ui.Wrapped(Ui.Text(row.Text, "caption secondary")), indent + 18 + 4, 6, 16, 6);

            // Any other row kind is treated as a failed load. It shows its text in the danger
            // colour with a retry button that calls LoadAsync for that row's path, using the same
            // offset as notes.
            default:
                StackPanel delegated = Ui.Column(6,
                    Ui.Brush(Ui.Wrapped(Ui.Text(row.Text, "caption")), TextBlock.ForegroundProperty, "Nk.DangerText"),
                    Ui.Button("Повторить", "secondary", () => model.LoadAsync(row.Path)));
                return Ui.Margin(delegated, indent + 18 + 4, 6, 16, 6);
        }
    }

    /// <summary>
    /// Lays out a tree entry: a 12-unit disclosure slot, a 16-unit icon, optional trailing text on
    /// the right, and the name filling the rest. The height is fixed at 28.
    /// </summary>
    private static Control Entry(TreeRow row, string symbol, string? chevron, string? trailing = null)
    {
        // The slot always contains an icon, falling back to chevron.right when chevron is null. It
        // is then hidden with opacity 0, so files and non-expandable folders keep the same
        // horizontal offset as expandable ones.
        Panel disclosure = new() { Width = 12 };
        disclosure.Children.Add(Ui.Align(Ui.Icon(chevron ?? "chevron.right", 11, "Nk.TextTertiary"),
            HorizontalAlignment.Center));
        Panel disclosureSlot = disclosure;
        disclosureSlot.Opacity = chevron != null ? 1 : 0;

        Panel icon = new() { Width = 16 };
        icon.Children.Add(Ui.Align(Ui.Icon(symbol, 15, "Nk.TextSecondary"), HorizontalAlignment.Center));

        TextBlock name = Ui.Brush(Ui.OneLine(Ui.Text(row.Name, "label")), TextBlock.ForegroundProperty, "Nk.Text");
        DockPanel inner = new() { Height = 28 };
        inner.Children.Add(Ui.Docked(disclosureSlot, Dock.Left));
        inner.Children.Add(Ui.Margin(Ui.Docked(icon, Dock.Left), 6, 0, 6, 0));

        DockPanel content = inner;
        // Trailing text is docked right before the name is added. The name comes last so it fills
        // whatever width the size text leaves.
        if (trailing != null)
        {
            content.Children.Add(Ui.Align(Ui.Margin(Ui.Docked(Ui.Text(trailing, "micro tertiary"), Dock.Right), 8, 0, 0, 0), VerticalAlignment.Center));
        }
        content.Children.Add(Ui.Align(name, VerticalAlignment.Center));
        return content;
    }

    /// <summary>
    /// A search hit shows the path followed by each matched line in monospace. Its selected class
    /// is set once from isSelected and does not follow later changes to SelectedPath.
    /// </summary>
    private static Control SearchResultRow(WorkspaceFilesModel model, FileSearchResult result, bool isSelected)
    {
        StackPanel stack = Ui.Column(2, Ui.Brush(Ui.OneLine(Ui.Text(result.Path, "label")), TextBlock.ForegroundProperty, "Nk.Text"));
        foreach (string line in result.Lines)
        {
            stack.Children.Add(Ui.Brush(Ui.OneLine(Ui.Text(line, "mono")), TextBlock.ForegroundProperty, "Nk.TextSecondary"));
        }

        Button button = Ui.Named(Ui.Help(Ui.Classes(new Button
        {
            Content = stack,
            Padding = new Thickness(12, 6),
            Command = Ui.Do(() => model.SelectAsync(result.Path)),
        }, "treeRow"), result.Path), result.Path);
        button.Classes.Set("selected", isSelected);
        return button;
    }

    /// <summary>
    /// Просмотр и редактирование файла: шапка с именем и локальными действиями,
    /// предупреждения и примечания про объём, код или текстовый редактор.
    /// </summary>
    private static Control Viewer(WorkspaceFilesModel model)
    {
        // A null SelectedPath shows an empty-state card with instructions. Otherwise the header
        // sits above a body chosen by file state.
        return Ui.Switch(() => model.SelectedPath, path =>
        {
            if (path != null)
            {
                DockPanel header = new();
                header.Children.Add(Ui.Margin(Ui.Docked(ViewerHeader(model, path), Dock.Top), 0, 0, 0, 8));
                // Priority order is FileError, then IsBinary, then the document. A file that
                // failed to load shows the failure with a reload action even if it is binary.
                header.Children.Add(Ui.Switch(() => model.FileError != null ? ViewerState.Error : model.IsBinary ? ViewerState.Binary : ViewerState.Document, state => state switch
                {
                    ViewerState.Error => Ui.Align(Parts.InlineFailure(() => model.FileError!, model.ReloadFileAsync), VerticalAlignment.Top),
                    ViewerState.Binary => Parts.HintText("Бинарный файл: текстовый просмотр недоступен."),
                    _ => DocumentPanel(),
                }));
                return header;
            }
            return Ui.Classes(new Border
            {
                Padding = new Thickness(0),
                Child = new EmptyState
                {
                    Symbol = "doc.text",
                    Title = "Файлы",
                    Message = "Просматривайте и редактируйте файлы проекта. Выберите файл в дереве слева.",
                },
            }, "card");

            // Notes are docked above the document. path is non-null here because this function is
            // only called from the non-null branch.
            Control DocumentPanel()
            {
                DockPanel document = new();
                document.Children.Add(Ui.Docked(Notes(model), Dock.Top));
                document.Children.Add(Document(model, path!));
                return document;
            }
        });
    }

    /// <summary>
    /// Шапка просмотрщика: имя и папка файла слева, кнопка переноса и меню
    /// действий справа.
    /// </summary>
    private static Control ViewerHeader(WorkspaceFilesModel model, string path)
    {
        // The hub is captured so Export can show a notice after the header has been built.
        ProjectsHub hub = model.Root;
        string directory = WorkspaceRules.DirectoryName(path);
        StackPanel stack = Ui.Column(1,
            Ui.Brush(Ui.OneLine(Ui.Text(WorkspaceRules.BaseName(path), "labelStrong")), TextBlock.ForegroundProperty, "Nk.TextStrong"));
        // The folder line is added only when DirectoryName returns something, so a file at the
        // root shows just its name.
        if (directory.Length > 0)
        {
            stack.Children.Add(Ui.OneLine(Ui.Text(directory, "caption secondary")));
        }

        TextBlock wrapText = Ui.Text("Перенос", "labelStrong");
        // Toggles WrapsLines on the model. The read-only code view and the diff are driven by the
        // model's wrap settings, not by this button directly.
        Button wrap = Ui.Named(Ui.Classes(new Button
        {
            Content = wrapText,
            Height = 28,
            Padding = new Thickness(8, 0),
            CornerRadius = new CornerRadius(7),
            Command = Ui.Do(() => model.WrapsLines = !model.WrapsLines),
        }, "ghost"), "Перенос строк");
        // Both the selected class and the label colour follow WrapsLines, so the ghost button
        // reads as on while wrapping is active.
        Ui.Watch(() => model.WrapsLines, on =>
        {
            wrap.Classes.Set("selected", on);
            Ui.Brush(wrapText, TextBlock.ForegroundProperty, on ? "Nk.AccentText" : "Nk.TextSecondary");
        });

        // The selector maps state to a mode: 2 while editing, 1 when CanEdit is true or null (only
        // false hides it), and 0 otherwise. Mode 0 produces null, showing no editor actions. Save
        // is enabled only when not saving, no agent is running and there are unsaved changes, and
        // it also responds to Ctrl+S.
        Decorator editorActions = Ui.Switch(() => model.IsEditing ? 2 : model.CanEdit != false ? 1 : 0, mode => mode switch
        {
            1 => (Control)Ui.Button("Редактировать", "secondary", model.StartEditingAsync),
            2 => Ui.Row(8,
                Ui.Enabled(Ui.Button("Отменить правку", "secondary", model.CancelEditing), () => model.IsSaving == false),
                Ui.Enabled(Ui.Classes(new Button
                {
                    Content = "Сохранить",
                    Command = Ui.Do(() => model.SaveAsync()),
                    HotKey = new KeyGesture(Key.S, KeyModifiers.Control),
                }, "primary"), () => model.IsSaving == false && model.IsAgentRunning == false && model.IsDirty)),
            _ => null,
        });

        // The menu is rebuilt for each (IsBinary, IsDirty) pair. The last MenuAction argument
        // takes IsBinary for copying and downloading content and IsDirty for reloading.
        Decorator fileActions = Ui.Switch(() => (model.IsBinary, model.IsDirty), state =>
        {
            IconButton button = Parts.ActionMenu("Действия с файлом " + path, [], "ellipsis");
            button.Flyout = Parts.Menu([
                new MenuAction("Копировать путь", "link", () =>
                {
                    Ui.Guard(Pasteboard.CopyAsync(button, path));
                    model.NoteCopied();
                }, false, false),
                new MenuAction("Копировать содержимое", "doc.on.doc", () =>
                {
                    // Copies EditedContent, so unsaved edits are copied while editing rather than
                    // the loaded text.
                    Ui.Guard(Pasteboard.CopyAsync(button, EditedContent()));
                    model.NoteCopied();
                }, false, state.IsBinary),
                new MenuAction("Скачать файл", "arrow.down.to.line", () => Ui.Guard(Export(path, button)), false, state.IsBinary),
                new MenuAction("Перечитать файл", "arrow.clockwise", () => Ui.Guard(model.ReloadFileAsync()), false, state.IsDirty),
            ]);
            return button;
        });

        // The left group holds the name stack, the Feedback text when non-null, and a loader while
        // a file is loading or saving. The right group holds wrap, editor actions, file actions
        // and close.
        DockPanel panel = Ui.Spread(Ui.Row(8, stack, Ui.When(() => model.Feedback != null, () => (Control)Ui.Brush(Ui.Text(() => model.Feedback!, "caption"), TextBlock.ForegroundProperty, "Nk.Success")),
            Ui.When(() => model.IsLoadingFile || model.IsSaving, () => (Control)Ui.Brush(new BrandLoader { Width = 16, Height = 16 }, BrandLoader.ForegroundProperty, "Nk.TextSecondary"))),
            [wrap, editorActions, fileActions,
                Ui.IconButton("xmark", "Закрыть файл " + path, model.CloseFile)]);
        ((StackPanel)panel.Children[0]).Spacing = 8;
        return panel;

        // Содержимое открытого файла: в режиме правки — текст поля ввода.
        string EditedContent()
        {
            // Returns EditText while editing and the loaded Text otherwise; Copy content and
            // Export both read through this.
            return model.IsEditing ? model.EditText : model.Text;
        }

        // Скачивание открытого файла через системный диалог сохранения.
        async Task Export(string path, Visual origin)
        {
            // Content is encoded as UTF-8 whatever encoding the file had. A false result from
            // SaveAsync produces a danger notice through the hub captured above.
            byte[] bytes = Encoding.UTF8.GetBytes(EditedContent());
            bool saved = await FilePanels.SaveAsync(origin, bytes, WorkspaceRules.BaseName(path));
            if (!saved)
            {
                hub.Show(new Notice("Не удалось сохранить файл", StatusTone.Danger));
            }
        }
    }

    private static Control Notes(WorkspaceFilesModel model)
    {
        // Uses invariant culture for the counts. A null TotalChars shows an ellipsis, for example
        // "Загружено 20000 из … символов".
        StackPanel more = Ui.Row(12,
            Ui.Text(() => string.Create(CultureInfo.InvariantCulture, $"Загружено {model.Text.Length} из {model.TotalChars?.ToString(CultureInfo.InvariantCulture) ?? "…"} символов. Правка доступна после полной загрузки."), "caption secondary"),
            Ui.Enabled(Ui.Button("Загрузить ещё", "secondary", model.LoadMoreAsync), () => model.IsLoadingFile == false));

        // Up to three notes stack in order: the agent warning (only while editing), the save
        // error, and the partial-load row. The partial-load row appears only when not fully loaded
        // and not editing, since its text says editing needs the full load.
        return Ui.Column(0, Ui.When(() => model.IsAgentRunning && model.IsEditing,
                () => (Control)Ui.Margin(Parts.HintText("Агент выполняет задачу. Сохранение файла временно недоступно."), 0, 0, 0, 8)),
            Ui.When(() => model.SaveError != null, () => Ui.Margin<Control>(Parts.InlineError(() => model.SaveError!), 0, 0, 0, 8)),
            Ui.When(() => model.IsFullyLoaded == false && model.IsEditing == false, () => (Control)Ui.Margin(more, 0, 0, 0, 8)));
    }

    /// <summary>
    /// Документ: код или редактируемый текст.
    /// </summary>
    private static Control Document(WorkspaceFilesModel model, string path)
    {
        // The selector is the (IsEditing, WrapsLines) pair. Read-only mode shows the code block,
        // with wrapping taken from the pair.
        return Ui.Switch(() => (model.IsEditing, model.WrapsLines), state =>
        {
            if (state.IsEditing == false)
            {
                // The placeholder appears only when the text is empty and nothing is loading, so a
                // file still arriving shows an empty block rather than "Файл пуст".
                return Ui.Named(Parts.CodeBlock(() => model.Text.Length == 0 && model.IsLoadingFile == false ? "Файл пуст" : model.Text, state.WrapsLines),
                    "Код " + path);
            }

            // The editor accepts Return and Tab as text, always wraps, and has horizontal
            // scrolling disabled below, so WrapsLines has no effect while editing.
            TextBox editor = Ui.Named(Ui.Brush(Ui.Classes(new TextBox
            {
                AcceptsReturn = true,
                AcceptsTab = true,
                FontSize = 13,
                Padding = new Thickness(3, 4),
                TextWrapping = TextWrapping.Wrap,
                VerticalContentAlignment = VerticalAlignment.Top,
            }, "bare"), TemplatedControl.FontFamilyProperty, "Nk.FontMono"), "Редактор " + path);
            // Two-way binding: reads EditText and writes each change back to EditText.
            TextBox bound = Ui.Bound(editor, () => model.EditText, value => model.EditText = value);
            ScrollViewer.SetHorizontalScrollBarVisibility(bound, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(bound, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);

            return Ui.Brush(Ui.Brush(new Border
            {
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Child = bound,
            }, Border.BackgroundProperty, "Nk.SurfaceSunken"), Border.BorderBrushProperty, "Nk.Accent");
        });
    }

    // MARK: Diff

    /// <summary>
    /// Diff сессии. Пункты меню настроек собираются заново при каждом
    /// открытии через Opening.
    /// </summary>
    public static Control DiffTab(WorkspaceDiffModel model, Action<string> onOpenFile)
    {
        // Check items capture their on/off state when they are built, so the menu is built once
        // now and again on each Opening to show current model values.
        MenuFlyout options = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
        RebuildOptions();
        options.Opening += (_, _) => RebuildOptions();

        IconButton gear = new()
        {
            Symbol = "slider.horizontal.3",
            Help = "Настройки отображения diff",
            Flyout = options,
        };

        // The left side holds the file filter, the unified/split tabs and a file count, shown only
        // when FileCount is above zero. The refresh button is disabled while loading.
        DockPanel head = Ui.Spread(Ui.Row(8,
            Ui.Bound(Ui.Named(new SearchField { PlaceholderText = "Поиск", Width = 260 }, "Найти изменённый файл"), () => model.FileQuery, value => model.FileQuery = value),
            Ui.Tabs(() => model.IsSplit, value => model.IsSplit = value, (false, "Общий"), (true, "Рядом")),
            Ui.Visible(Ui.Text(() => Format.FileCount(model.FileCount), "caption secondary"), () => model.FileCount > 0)), [
            gear,
            Ui.Enabled(Ui.IconButton("arrow.clockwise", "Обновить изменения", model.LoadAsync), () => model.IsLoading == false),
        ]);
        ((StackPanel)head.Children[0]).Spacing = 8;

        // States are checked in order: not yet loaded, blocking error, empty text, no visible
        // sections, list. For example, a loaded diff with no error and no EmptyText whose filter
        // matches nothing gives NotFound.
        Decorator body = Ui.Switch(() => !model.HasLoaded
            ? DiffState.Loading
            : model.BlockingError != null
                ? DiffState.Error
                : model.EmptyText != null
                    ? DiffState.Empty
                    : model.VisibleSections.Count == 0
                        ? DiffState.NotFound
                        : DiffState.List,
            state => state switch
            {
                DiffState.Loading => new LoadingState(),
                DiffState.Error => Ui.With(new ErrorState { RetryCommand = Ui.Do(() => model.LoadAsync()) },
                    () => model.BlockingError!, (view, error) => view.Message = error),
                DiffState.Empty => Ui.With(new EmptyState
                    {
                        Symbol = "plus.forwardslash.minus",
                        Title = "Изменения",
                    },
                    () => model.EmptyText!, (view, text) => view.Message = text),
                DiffState.NotFound => new EmptyState { Symbol = "magnifyingglass", Title = "Совпадений нет." },
                _ => Sections(),
            });

        Ui.Live(model.LoadIfNeededAsync);

        DockPanel panel = new();
        panel.Margin = new Thickness(32, 0, 32, 24);
        panel.Children.Add(Ui.Margin(Ui.Docked(head, Dock.Top), 0, 0, 0, 12));
        panel.Children.Add(body);
        return panel;

        // A RefreshError is shown above the sections with a retry that calls LoadAsync. The
        // sections are keyed by Id and spaced by 12.
        Control Sections()
        {
            ScrollViewer sections = new();
            sections.Content = Ui.Column(12,
                Ui.When(() => model.RefreshError != null, () => Parts.InlineFailure(() => model.RefreshError!, model.LoadAsync)),
                Ui.Each(() => model.VisibleSections, section => section.Id, section => DiffSectionView(model, section, onOpenFile), 12));
            return sections;
        }

        // Clears before adding, so repeated openings do not duplicate items. The menu holds five
        // entries: two checks, a separator and two plain actions.
        void RebuildOptions()
        {
            options.Items.Clear();
            options.Items.Add(Check("Не учитывать пробелы", model.IgnoresWhitespace, () => model.IgnoresWhitespace = !model.IgnoresWhitespace));
            options.Items.Add(Check("Переносить строки", model.WrapsLines, () => model.WrapsLines = !model.WrapsLines));
            options.Items.Add(new Separator());
            options.Items.Add(Plain("Развернуть все файлы", model.ExpandAll));
            options.Items.Add(Plain("Свернуть все файлы", model.CollapseAll));
        }
    }

    /// <summary>
    /// A checkmark icon is set only when isOn is true; an unchecked item has no icon. The value is
    /// fixed when the item is created.
    /// </summary>
    private static MenuItem Check(string title, bool isOn, Action action)
    {
        MenuItem item = new() { Header = title };
        if (isOn) item.Icon = Ui.Icon("checkmark", 14, "Nk.Text");
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// A menu item whose click runs the given action; unlike Check it carries no state.
    /// </summary>
    private static MenuItem Plain(string title, Action action)
    {
        MenuItem item = new() { Header = title };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Одна секция: шапка со статистикой и ссылкой на файл, под ней diff.
    /// </summary>
    private static Control DiffSectionView(WorkspaceDiffModel model, DiffSection section, Action<string> onOpenFile)
    {
        // The chevron icon is replaced whenever the collapsed state of this section changes.
        Decorator chevron = new() { Width = 12 };
        Ui.Watch(() => model.IsCollapsed(section), collapsed =>
        {
            chevron.Child = Ui.Icon(collapsed ? "chevron.right" : "chevron.down", 12, "Nk.TextSecondary");
        });

        // A section with no path is labelled "Изменения"; the same label is used as the toggle's
        // name.
        TextBlock name = Ui.Brush(Ui.OneLine(Ui.Text(section.Path ?? "Изменения", "mono")),
            TextBlock.ForegroundProperty, "Nk.TextStrong");
        StackPanel heading = Ui.Row(8, chevron, name);
        // A badge is added only when Status is non-null; its label and tone come from DiffParser.
        if (section.Status is { } status)
        {
            heading.Children.Add(new Badge
            {
                Text = DiffParser.StatusLabel(status),
                Tone = StatusTones.ToKit(DiffParser.StatusTone(status)),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // Added and removed counts use invariant culture. The removed count is prefixed with a
        // minus sign character rather than a hyphen.
        TextBlock added = Ui.Brush(Ui.Text(string.Create(CultureInfo.InvariantCulture, $"+{section.Added}"), "mono"), TextBlock.ForegroundProperty, "Nk.Success");
        TextBlock removed = Ui.Brush(Ui.Text(string.Create(CultureInfo.InvariantCulture, $"−{section.Removed}"), "mono"), TextBlock.ForegroundProperty, "Nk.DangerText");
        string? path = section.Path;
        // The open button exists only when the path is known and the status is not "deleted".
        IconButton? open = path != null && section.Status != "deleted" ? Ui.IconButton("doc.text", "Открыть файл " + path, () => onOpenFile(path)) : null;
        DockPanel header = Ui.Spread(heading, [added, removed, open]);
        ((StackPanel)header.Children[0]).Spacing = 8;

        // The whole header is the toggle button, so clicking anywhere on it except the open button
        // calls Toggle for this section.
        Button toggle = new()
        {
            Content = header,
            Height = 36,
            Padding = new Thickness(12, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Command = Ui.Do(() => model.Toggle(section)),
        };
        Button button = Ui.Named(Ui.Brush(Ui.Classes(toggle, "plain"), Button.BackgroundProperty, "Nk.Surface"), section.Path ?? "Изменения");

        // The body exists only while the section is expanded. The inner selector is the
        // (IgnoresWhitespace, IsSplit, WrapsLines) triple; its builder ignores the value and calls
        // DiffRows, which reads the same settings.
        Control? body = Ui.When(() => model.IsCollapsed(section) == false, () => (Control?)Ui.Column(0,
            Ui.Brush(new Border { Height = 1 }, Border.BackgroundProperty, "Nk.Hairline"),
            Ui.Switch(() => (model.IgnoresWhitespace, model.IsSplit, model.WrapsLines),
                _ => DiffRows(model, section))));

        // ClipToBounds keeps the header's surface background and the row stripes inside the
        // rounded corners.
        Border border = new()
        {
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            Child = Ui.Column(0, button, body),
        };
        return Ui.Brush(Ui.Brush(border, Border.BackgroundProperty, "Nk.Canvas"), Border.BorderBrushProperty, "Nk.Hairline");
    }

    private static Control DiffRows(WorkspaceDiffModel model, DiffSection section)
    {
        // rows is the list the model returns for this section under the current settings; an empty
        // list shows a message instead of rows.
        IReadOnlyList<DiffRow> rows = model.Rows(section);
        if (rows.Count == 0)
        {
            // If whitespace is ignored and the section has content rows, the empty result is
            // blamed on the settings. Otherwise the file is reported as having no text diff.
            string message = model.IgnoresWhitespace && section.ContentRows.Count > 0
                ? "Нет изменений с текущими настройками отображения."
                : "Текстовый diff для этого файла недоступен.";
            return Ui.Margin(Ui.Text(message, "caption secondary"), 12, 12, 12, 12);
        }

        // Split mode pairs rows with DiffParser.Split and passes the wrap flag along. Unified mode
        // uses per-row WrappedRows when wrapping and the single-block UnifiedRows when not.
        return model.IsSplit
            ? SplitRows(DiffParser.Split(rows), model.WrapsLines)
            : model.WrapsLines ? WrappedRows(rows) : UnifiedRows(rows);
    }

    /// <summary>
    /// Фон строки diff по её виду: добавленные и удалённые строки, заголовок
    /// блока; пустая сторона — фон углублённой поверхности.
    /// </summary>
    private static T Stripe<T>(T control, DiffRowKind? kind) where T : Border
    {
        // A null kind is used for an empty side in split view and gets the sunken background.
        // Context, Header and any other kind fall to the default and keep the control unchanged.
        return kind switch
        {
            DiffRowKind.Added => Ui.Brush(control, Border.BackgroundProperty, "Nk.DiffAdded"),
            DiffRowKind.Removed => Ui.Brush(control, Border.BackgroundProperty, "Nk.DiffRemoved"),
            DiffRowKind.Hunk => Ui.Brush(control, Border.BackgroundProperty, "Nk.Surface"),
            null => Ui.Brush(control, Border.BackgroundProperty, "Nk.SurfaceSunken"),
            _ => control,
        };
    }

    /// <summary>Номер строки в колонке номеров, выровненный вправо.</summary>
    private static TextBlock DiffNumber(int? value)
    {
        // A null value becomes an empty string, so the column keeps its width even on rows without
        // a number.
        TextBlock number = Ui.Hidden(Ui.Width(Ui.Text(value?.ToString(CultureInfo.InvariantCulture) ?? "", "mono tertiary"), DiffNumberWidth));
        number.TextAlignment = TextAlignment.Right;
        return number;
    }

    /// <summary>Текст строки, выделяемый мышью.</summary>
    private static SelectableTextBlock DiffText(string text, DiffRowKind? kind, bool wraps)
    {
        // An empty line is replaced by a space so the block keeps a line's height. Without
        // wrapping, long lines are cut with an ellipsis. Header and hunk rows use the secondary
        // colour.
        SelectableTextBlock block = Ui.Brush(new SelectableTextBlock
        {
            Text = text.Length == 0 ? " " : text,
            TextWrapping = wraps ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wraps ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            Padding = new Thickness(8, 0),
            FontSize = 12,
        }, TextBlock.FontFamilyProperty, "Nk.FontMono");
        return Ui.Brush(block, TextBlock.ForegroundProperty, kind is DiffRowKind.Header or DiffRowKind.Hunk ? "Nk.TextSecondary" : "Nk.Text");
    }

    /// <summary>
    /// Diff целиком одним SelectableTextBlock: две колонки номеров и текст идут
    /// построчно с одной высотой строки, а фон строк рисует DiffStripes под ними.
    /// </summary>
    private static Control UnifiedRows(IReadOnlyList<DiffRow> rows)
    {
        // One kind per row, in row order, with separate brushes for added, removed and hunk rows.
        DiffStripes stripes = new()
        {
            Kinds = [.. rows.Select(row => row.Kind)],
        };
        Ui.Brush(stripes, DiffStripes.AddedProperty, "Nk.DiffAdded");
        Ui.Brush(stripes, DiffStripes.RemovedProperty, "Nk.DiffRemoved");
        Ui.Brush(stripes, DiffStripes.HunkProperty, "Nk.Surface");

        // One block for the whole section with no wrapping. LineHeight is fixed to DiffRowHeight
        // so each text line matches the number columns.
        SelectableTextBlock text = new()
        {
            FontSize = 12,
            LineHeight = DiffRowHeight,
            Padding = new Thickness(8, 0),
            TextWrapping = TextWrapping.NoWrap,
            Inlines = new InlineCollection(),
        };
        Ui.Brush(Ui.Brush(text, TextBlock.FontFamilyProperty, "Nk.FontMono"), TextBlock.ForegroundProperty, "Nk.Text");

        TextBlock Numbers(Func<DiffRow, int?> pick)
        {
            TextBlock block = Ui.Hidden(Ui.Width(Ui.Text(string.Join("\n",
                rows.Select(row => pick(row)?.ToString(CultureInfo.InvariantCulture) ?? "")), "mono tertiary"), DiffNumberWidth));
            block.TextAlignment = TextAlignment.Right;
            block.LineHeight = DiffRowHeight;
            return block;
        }
        TextBlock oldNumbers = Numbers(row => row.OldLine);
        TextBlock newNumbers = Numbers(row => row.NewLine);
        Grid.SetColumn(newNumbers, 1);

        // chunk collects text of one colour; isQuiet is the colour of the text in it, or null
        // before the first row.
        StringBuilder chunk = new();
        bool? isQuiet = null;
        void Flush()
        {
            // Does nothing before the first row or when nothing is collected; otherwise it emits
            // one Run, in the secondary colour for quiet text.
            if (chunk.Length == 0 || isQuiet == null) return;
            Run run = new(chunk.ToString());
            if (isQuiet == true) Ui.Brush(run, TextElement.ForegroundProperty, "Nk.TextSecondary");
            text.Inlines!.Add(run);
            chunk.Clear();
        }
        // Подряд идущие строки одного цвета собираются в один участок текста.
        for (int index = 0; index < rows.Count; index++)
        {
            DiffRow row = rows[index];
            // Header and hunk rows are quiet; every other kind uses the block's default
            // foreground.
            bool quiet = row.Kind is DiffRowKind.Header or DiffRowKind.Hunk;
            // The colour changes, so the collected text is emitted first. For example, Header,
            // Hunk, Context, Added give two runs: "header\nhunk\n" in secondary and
            // "context\nadded" in the default colour.
            if (isQuiet != quiet) Flush();
            isQuiet = quiet;
            // An empty row becomes a space, as in DiffText, so it still takes a line.
            chunk.Append(row.Text.Length == 0 ? " " : row.Text);
            // No newline follows the last row, so the text has exactly rows.Count lines, matching
            // the number columns and the stripes.
            if (index + 1 < rows.Count) chunk.Append('\n');
        }
        // Emits the last collected chunk, which the loop never flushes by itself.
        Flush();

        // Only the text column scrolls horizontally; the number columns stay fixed and vertical
        // scrolling is left to the outer view.
        ScrollViewer horizontal = new()
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = text,
        };
        Grid.SetColumn(horizontal, 2);
        // Old numbers go in column 0, new numbers in column 1, and the scrolling text fills the
        // star column.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        grid.Children.Add(oldNumbers);
        grid.Children.Add(newNumbers);
        grid.Children.Add(horizontal);
        // The stripes are added first so they are drawn beneath the grid of numbers and text.
        Panel panel = new();
        panel.Children.Add(stripes);
        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// Each row gets its own grid and stripe, so a wrapped line grows taller while its numbers and
    /// background stay with it.
    /// </summary>
    private static Control WrappedRows(IReadOnlyList<DiffRow> rows)
    {
        StackPanel lines = Ui.Column(0);
        foreach (DiffRow row in rows)
        {
            SelectableTextBlock text = DiffText(row.Text, row.Kind, wraps: true);
            TextBlock number = DiffNumber(row.NewLine);
            Grid.SetColumn(number, 1);
            Grid.SetColumn(text, 2);
            // One unit of vertical padding per row. Row height follows the wrapped text rather
            // than DiffRowHeight.
            Border line = new() { Padding = new Thickness(0, 1), Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                Children = { DiffNumber(row.OldLine), number, text },
            } };
            lines.Children.Add(Stripe(line, row.Kind));
        }
        return lines;
    }

    /// <summary>
    /// Shared rows span the full width. Paired rows split into two equal halves, with old lines on
    /// the left and new lines on the right.
    /// </summary>
    private static Control SplitRows(IReadOnlyList<SplitDiffRow> pairs, bool wraps)
    {
        StackPanel lines = Ui.Column(0);
        foreach (SplitDiffRow pair in pairs)
        {
            // A shared row is indented by one number column, so its text lines up with the left
            // side's text.
            if (pair.Shared is { } shared)
            {
                Border line = new()
                {
                    MinHeight = DiffRowHeight,
                    Padding = new Thickness(DiffNumberWidth, 1, 0, 1),
                    Child = Ui.Align(DiffText(shared.Text, shared.Kind, wraps), VerticalAlignment.Center),
                };
                lines.Children.Add(Stripe(line, shared.Kind));
                continue;
            }
            // The left side takes the old line number and the right side the new one. A missing
            // side gets a null kind and the sunken background.
            Border left = Side(pair.Left, pair.Left?.OldLine, removed: true, wraps);
            Border right = Side(pair.Right, pair.Right?.NewLine, removed: false, wraps);
            Grid.SetColumn(right, 1);
            // A 1-unit line centred across both columns marks the boundary between the halves. Hit
            // testing is off, so it does not get in the way of selecting text.
            Border separator = Ui.Brush(new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false }, Border.BackgroundProperty, "Nk.Hairline");
            Grid.SetColumnSpan(separator, 2);
            lines.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                Children = { left, right, separator },
            });
        }
        return lines;
    }

    /// <summary>
    /// The kind is derived from the side: null when the row is missing, Context when the row is
    /// context, and otherwise Removed on the left or Added on the right, whatever kind the row
    /// itself has. The text comes from Content, not Text.
    /// </summary>
    private static Border Side(DiffRow? row, int? number, bool removed, bool wraps)
    {
        DiffRowKind? kind = row is null ? null : row.Kind == DiffRowKind.Context ? DiffRowKind.Context : removed ? DiffRowKind.Removed : DiffRowKind.Added;
        SelectableTextBlock text = DiffText(row?.Content ?? "", kind, wraps);
        Grid.SetColumn(text, 1);
        Border line = new()
        {
            MinHeight = DiffRowHeight,
            Padding = new Thickness(0, 1),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { DiffNumber(number), text } },
        };
        return Stripe(line, kind);
    }

    // MARK: Терминал

    public static Control TerminalTab(WorkspaceTerminalModel model)
    {
        // The script list and loading state change over time, so the menu is built now and rebuilt
        // on every Opening.
        MenuFlyout quick = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
        RebuildQuickMenu();
        quick.Opening += (_, _) => RebuildQuickMenu();

        void RebuildQuickMenu()
        {
            quick.Items.Clear();
            quick.Items.Add(Plain("Git: ветка, статус, история", model.UseGitInspect));
            quick.Items.Add(new Separator());
            // A non-empty list gives one item per script, which only fills the command field
            // without running it. Otherwise a single item loads the scripts; it is disabled with a
            // loading label while IsLoadingScripts is true.
            IReadOnlyList<string>? scripts = model.Scripts;
            if (scripts is { Count: > 0 })
            {
                foreach (string script in scripts)
                {
                    quick.Items.Add(Plain(script, () => model.Command = script));
                }
            }
            else
            {
                MenuItem actions = Plain(model.IsLoadingScripts ? "Загружаем package.json…" : "Команды package.json", () => Ui.Guard(model.LoadScriptsAsync()));
                ((Control)actions).IsEnabled = !model.IsLoadingScripts;
                quick.Items.Add(actions);
            }
        }

        // Bound to model.Search; VisibleEntries below is the list shown under that search.
        SearchField search = Ui.Bound(Ui.Named(new SearchField { PlaceholderText = "Найти в выводе", Width = 260, HorizontalAlignment = HorizontalAlignment.Left }, "Поиск в истории терминала"),
            () => model.Search, value => model.Search = value);
        // Clearing is disabled while a command runs or when there are no entries.
        DockPanel controls = Ui.Spread(
            search,
            [
                Ui.Classes(new Button { Content = "Быстрые команды", Flyout = quick }, "secondary"),
                Ui.Enabled(Ui.IconButton("trash", "Очистить экран", model.Clear), () => model.IsRunning == false && model.Entries.Count > 0),
            ]);
        ((StackPanel)controls.Children[0]).Spacing = 8;

        StackPanel history = Ui.Column(12);

        Control ScriptsError() => Ui.Text(() => model.ScriptsError!, "caption secondary");

        // 1 means there are no entries, 2 means entries exist but none match the search, and 0
        // gives null, so no message is shown.
        Control Empty() => Ui.Switch(() => model.Entries.Count == 0 ? 1 : model.VisibleEntries.Count == 0 ? 2 : 0, state => state switch
        {
            1 => (Control)Ui.Text("Введите команду ниже.", "label secondary"),
            2 => Ui.Text("Совпадений нет.", "label secondary"),
            _ => null,
        });

        // From top to bottom: scripts error, empty or no-match message, then the entries keyed by
        // Id.
        history.Children.Add(Ui.When(() => model.ScriptsError != null, ScriptsError));
        history.Children.Add(Empty());
        history.Children.Add(Ui.Each(() => model.VisibleEntries, entry => entry.Id,
            entry => TerminalEntryView(model, entry), 12));
        history.Margin = new Thickness(11);

        ScrollViewer scroll = new() { Content = history };
        // The key is the last entry's Id, or 0 with no entries, so adding an entry triggers a
        // scroll to the end. Post queues the scroll for a later dispatcher pass instead of running
        // it inside the change callback.
        Ui.Watch(() => model.Entries.Count == 0 ? 0 : model.Entries[^1].Id, _ => Dispatcher.UIThread.Post(scroll.ScrollToEnd));

        Border historyBox = Ui.Named(Ui.Brush(Ui.Brush(new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Child = scroll,
        }, Border.BackgroundProperty, "Nk.SurfaceSunken"), Border.BorderBrushProperty, "Nk.Hairline"),
            "История команд и результатов");
        // The directory and timeout inputs are disabled while a command runs. The timeout
        // placeholder shows model.Timeout, and the caption shows MaxTimeout.
        StackPanel options = Ui.Enabled(Ui.Row(12,
            Ui.Text("Каталог", "caption secondary"),
            Ui.Bound(Ui.Named(new TextInput { PlaceholderText = "/work", Width = 220 }, "Рабочий каталог"), () => model.Directory, value => model.Directory = value),
            Ui.Text("Таймаут, с", "caption secondary"),
            Ui.With(Ui.Bound(Ui.Named(new TextInput { Width = 80 }, "Таймаут команды в секундах"), () => model.TimeoutText, value => model.TimeoutText = value),
                () => model.Timeout, (field, timeout) => field.PlaceholderText = timeout.ToString(CultureInfo.InvariantCulture)),
            Ui.OneLine(Ui.Text(() => string.Create(CultureInfo.InvariantCulture, $"Отдельная оболочка для каждой команды · максимум {model.MaxTimeout} с."), "caption tertiary"))),
            () => model.IsRunning == false);

        // Enabled by CanRun. The label switches between run and in-progress text as IsRunning
        // changes.
        Button run = Ui.Margin(Ui.Docked(Ui.Enabled(Ui.Named(Ui.Classes(new Button
        {
            Command = Ui.Do(model.RunAsync),
        }, "primary"), "Выполнить команду"), () => model.CanRun), Dock.Right), 8, 0, 0, 0);
        Ui.Watch(() => model.IsRunning, running => run.Content = running ? "Выполняется…" : "Запустить");
        // Disabled while a command runs. Enter calls Go, the same RunAsync path as the button.
        TextInput input = Ui.Enabled(Ui.OnSubmit(Ui.Bound(Ui.Named(new TextInput
        {
            PlaceholderText = "Например, npm test",
        }, "Команда терминала"), () => model.Command, value => model.Command = value), Go), () => !model.IsRunning);

        // run is docked right and added first, so the input fills the rest of the row.
        DockPanel entry = new();
        entry.Children.Add(run);
        entry.Children.Add(input);

        // The entry row is docked at the very bottom and the options just above it. The history is
        // added last and fills the space between the top controls and the options.
        DockPanel panel = new();
        panel.Margin = new Thickness(32, 0, 32, 24);
        panel.Children.Add(Ui.Margin(Ui.Docked(controls, Dock.Top), 0, 0, 0, 12));
        panel.Children.Add(Ui.Docked(entry, Dock.Bottom));
        panel.Children.Add(Ui.Margin(Ui.Docked(options, Dock.Bottom), 0, 0, 0, 12));
        panel.Children.Add(Ui.Margin(historyBox, 0, 0, 0, 12));
        return panel;

        void Go()
        {
            Ui.Guard(model.RunAsync());
        }
    }

    /// <summary>
    /// A running entry shows its headline and a busy label only. A finished one adds its output
    /// and, when a Result exists, a footer.
    /// </summary>
    private static Control TerminalEntryView(WorkspaceTerminalModel model, TerminalEntry entry)
    {
        TextBlock command = Ui.Brush(Ui.Brush(new SelectableTextBlock
        {
            Text = "$ " + entry.Command,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        }, TextBlock.FontFamilyProperty, "Nk.FontMono"), TextBlock.ForegroundProperty, "Nk.TextStrong");
        // Copy output is passed true as the last argument when the output is empty.
        IconButton menu = Parts.ActionMenu("Действия с командой " + entry.Command, [], "ellipsis");
        menu.Flyout = Parts.Menu([
            new MenuAction("Копировать команду", "doc.on.doc", () => Ui.Guard(Pasteboard.CopyAsync(menu, entry.Command)), false, false),
            new MenuAction("Копировать вывод", "text.alignleft", () => Ui.Guard(Pasteboard.CopyAsync(menu, entry.Output)), false, entry.Output.Length == 0),
        ]);

        // The command fills the left. The right side shows the directory, a button that calls
        // Reuse for this entry, and the action menu.
        DockPanel headline = Ui.Spread(command, [
            Ui.Text(entry.Directory, "mono tertiary"),
            Ui.IconButton("arrow.uturn.left", "Повторить в поле", () => model.Reuse(entry)),
            menu,
        ]);
        ((StackPanel)headline.Children[0]).Spacing = 8;

        StackPanel row = Ui.Column(6, headline);
        // Returns early, so a running entry never shows partial output or a footer.
        if (entry.IsRunning)
        {
            row.Children.Add(Parts.BusyLabel("Выполняется"));
            return row;
        }
        if (entry.Output.Length > 0)
        {
            SelectableTextBlock output = Ui.Brush(new SelectableTextBlock
            {
                Text = entry.Output,
                FontSize = 12,
                LineSpacing = 2,
                TextWrapping = TextWrapping.Wrap,
            }, TextBlock.FontFamilyProperty, "Nk.FontMono");
            // Output is drawn in the danger colour when the entry has a non-null Error.
            row.Children.Add(Ui.Brush(output, TextBlock.ForegroundProperty, entry.Error == null ? "Nk.Text" : "Nk.DangerText"));
        }
        // The footer text comes from ExecFooter and is drawn in the danger colour when IsFailed is
        // true.
        if (entry.Result is { } result)
        {
            row.Children.Add(Ui.Brush(Ui.Text(WorkspaceRules.ExecFooter(result), "micro"),
                TextBlock.ForegroundProperty, entry.IsFailed ? "Nk.DangerText" : "Nk.TextTertiary"));
        }
        return row;
    }

    /// <summary>
    /// Body states of the diff tab, in the same order DiffTab checks them.
    /// </summary>
    private enum DiffState
    {
        Loading,
        Error,
        Empty,
        NotFound,
        List,
    }

    /// <summary>
    /// Body states of the file viewer; Error takes priority over Binary.
    /// </summary>
    private enum ViewerState
    {
        Error,
        Binary,
        Document,
    }
}
