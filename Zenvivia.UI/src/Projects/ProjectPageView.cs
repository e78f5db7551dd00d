/*
 * Builds the Avalonia view tree for a project screen from a ProjectScreenModel. Build creates the
 * page shell with header actions and a state switch; once the project detail exists, Loaded adds a
 * tab strip whose selection picks ChatsTab, FilesTab or SettingsTab. Each builder reads model
 * state through lambdas handed to the Ui helpers and sends user changes back through model
 * methods: Edit with record with-expressions for the settings draft, ToggleKnowledge, UploadAsync
 * and the Present* sheet openers. The Visual passed around as origin comes from Build's page, and
 * the file picker, preview and download use it.
 */
using System.IO;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

using Zenvivia.Core.Projects;
using Zenvivia.UI.Design;

using Zenvivia.UI.Chat;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

/// <summary>
/// Страница проекта: вкладки «Чаты», «Файлы» и «Настройки», короткие
/// действия в заголовке и отдельный контекстный блок справа от списка чатов.
/// </summary>
internal static class ProjectPageView
{
    public static Control Build(ProjectScreenModel model)
    {
        // Back first awaits FlushSettingsAsync and only then calls Hub.Back, so pending draft
        // edits are flushed before the screen is left; swapping the two calls would navigate away
        // before the flush.
        SectionPage page = new() { BackCommand = Ui.Do(async () => { await model.FlushSettingsAsync(); model.Hub.Back(); }) };
        Ui.Watch(() => model.Title, title => page.Title = title);
        Ui.Watch(() => model.Subtitle, subtitle => page.Subtitle = subtitle);

        // Share is shown only while CanShare holds; the button itself only calls PresentShare.
        page.Actions.Add(Ui.Visible(Ui.Button("Поделиться", "secondary", model.PresentShare), () => model.CanShare));
        // New chat appears only when the detail has loaded and the Chats tab is selected, so it
        // disappears on the Files and Settings tabs.
        page.Actions.Add(Ui.Visible(Ui.Button("Новый чат", "primary", model.StartNewChat),
            () => model.Detail is not null && model.Tab == ProjectTab.Chats));

        // The upload button is visible on the Files tab of a loaded project the user can edit, and
        // it is disabled while IsUploading is set, so a second upload cannot be started from it
        // during the first one.
        var upload = Ui.Enabled(Ui.Visible(Ui.Help(Ui.Classes(new Button(), "primary"), "Загрузить файлы"),
                                           () => model.Detail is not null && model.Tab == ProjectTab.Files && model.CanEdit),
                                () => !model.IsUploading);
        // The button's text is set only by this watch, which swaps between the idle label and the
        // busy label as IsUploading changes.
        Ui.Watch(() => model.IsUploading, busy => upload.Content = busy ? "Загружаем…" : "Загрузить");
        upload.Command = Ui.Do(async () =>
        {
            // The picker is anchored on the page; an empty result, such as a dismissed dialog,
            // skips UploadAsync entirely.
            var files = await FilePanels.ChooseProjectFilesAsync(page);
            if (files.Count > 0) await model.UploadAsync(files);
        });
        page.Actions.Add(upload);

        // Detail is checked before LoadError, so loaded data wins over a leftover error; with
        // neither set the page shows Loading. Example: Detail null and LoadError "timeout" gives
        // an ErrorState reading "Не удалось открыть проект. timeout", whose retry runs
        // ReloadAsync.
        page.Content = Ui.Switch(() => model.Detail is not null ? PageState.Loaded
            : model.LoadError is not null ? PageState.Error : PageState.Loading, state => state switch
        {
            PageState.Loading => new LoadingState(),
            PageState.Error => Ui.With(new ErrorState { RetryCommand = Ui.Do(model.ReloadAsync) },
                                       () => model.LoadError,
                                       (view, error) => view.Message = $"Не удалось открыть проект. {error}"),
            _ => Loaded(model, page)
        });
        // AppearAsync is registered only after page.Content is wired, so the Loading/Error/Loaded
        // switch is already observing the model when the appear work updates it.
        Ui.Live(model.AppearAsync);

        // The sheet layer is keyed by Sheet?.Id and builds content through ProjectSheets.Build; a
        // null Sheet yields no sheet content.
        return Ui.Layers(page, Ui.Sheets(() => model.Sheet?.Id, () =>
            model.Sheet is { } sheet ? ProjectSheets.Build(model, sheet) : null));
    }

    /// <summary>
    /// Builds the loaded body: a left-aligned tab strip docked on top and a content area chosen by
    /// model.Tab filling the rest.
    /// </summary>
    private static Control Loaded(ProjectScreenModel model, Visual origin)
    {
        var tabs = Ui.Tabs(() => model.Tab, tab => model.Tab = tab,
            (ProjectTab.Chats, "Чаты"), (ProjectTab.Files, "Файлы"), (ProjectTab.Settings, "Настройки"));
        // Index 1 relies on Ui.Tabs keeping the order of the tuples below, where Files is second;
        // reordering them would put the badge on another tab or break the cast.
        var files = (SegmentedTab)tabs.Items[1]!;
        // A missing detail counts as zero files, and zero clears the badge instead of showing 0;
        // three files show a badge of 3.
        Ui.Watch(() => model.Detail?.Files.Count ?? 0, count => files.Badge = count > 0 ? count : null);
        tabs.HorizontalAlignment = HorizontalAlignment.Left;
        tabs.Margin = new Thickness(32, 0, 32, 16);

        // Chats and Files are matched explicitly; every other tab value, including Settings, falls
        // through to SettingsTab.
        var content = Ui.Switch(() => model.Tab, tab => tab switch
        {
            ProjectTab.Chats => ChatsTab(model),
            ProjectTab.Files => FilesTab(model, origin),
            _ => SettingsTab(model)
        });

        // The tabs are docked to the top and the content, as the last DockPanel child, fills the
        // remaining space.
        return new DockPanel { Children = { Ui.Docked(tabs, Avalonia.Controls.Dock.Top), content } };
    }

    /// <summary>
    /// Просматривает файл проекта: загружает его из проекта во временный файл
    /// (имя попадает в путь только после очистки небезопасных символов) и
    /// открывает операционной системой по умолчанию.
    /// </summary>
    private static async Task PreviewAsync(ProjectScreenModel model, ProjectFile file, Visual origin)
    {
        // Cancellation is swallowed silently, while any other failure in loading, writing or
        // launching shows the same danger notice as a failed launch.
        try
        {
            var bytes = await model.ContentAsync(file);
            // The preview folder is named after the file id, so files with equal names but
            // different ids never collide, and a repeated preview of the same file overwrites its
            // earlier copy.
            var folder = Path.Combine(Path.GetTempPath(), "zenvivia-preview-" + file.Id);
            Directory.CreateDirectory(folder);
            // Splitting on the platform's invalid file-name characters and joining with "_"
            // replaces each such character with an underscore, e.g. "a/b.txt" becomes "a_b.txt";
            // an empty filename stays empty.
            var name = string.Join("_", file.Filename.Split(Path.GetInvalidFileNameChars()));
            // An empty sanitised name falls back to "file" so the path never ends at the folder
            // itself.
            var path = Path.Combine(folder, name.Length == 0 ? "file" : name);
            await File.WriteAllBytesAsync(path, bytes);

            // A null TopLevel, when origin is not attached to a window, and a false launch result
            // both lead to the same failure notice.
            var top = TopLevel.GetTopLevel(origin);
            if (top is null || !await top.Launcher.LaunchFileInfoAsync(new FileInfo(path)))
                model.Hub.Show(new Notice("Не удалось открыть файл", StatusTone.Danger));
        }
        catch (OperationCanceledException) { }
        catch (Exception) { model.Hub.Show(new Notice("Не удалось открыть файл", StatusTone.Danger)); }
    }

    /// <summary>
    /// Fetches the file content from the model and hands it to FilePanels.SaveAsync with the
    /// original filename; errors follow the same pattern as PreviewAsync.
    /// </summary>
    private static async Task DownloadAsync(ProjectScreenModel model, ProjectFile file, Visual origin)
    {
        try
        {
            var bytes = await model.ContentAsync(file);
            // A false result from SaveAsync is reported with the download failure notice;
            // cancellation below is silent.
            if (!await FilePanels.SaveAsync(origin, bytes, file.Filename))
                model.Hub.Show(new Notice("Не удалось скачать файл", StatusTone.Danger));
        }
        catch (OperationCanceledException) { }
        catch (Exception) { model.Hub.Show(new Notice("Не удалось скачать файл", StatusTone.Danger)); }
    }

    /// <summary>
    /// Lays out the chat list on the left and the project context card in a fixed-width column on
    /// the right.
    /// </summary>
    private static Control ChatsTab(ProjectScreenModel model)
    {
        // Any loaded conversation shows the list, even while loading or after an error; only an
        // empty list falls through to Loading, then Empty or Error. Example: 0 chats, not loading,
        // ChatsError set gives Error; 3 chats with ChatsError set gives the list with an inline
        // failure above it.
        var list = Ui.Switch(() => model.Conversations.Count > 0 ? ChatsState.List
            : model.IsLoadingChats ? ChatsState.Loading
            : model.ChatsError is null ? ChatsState.Empty : ChatsState.Error, state => state switch
        {
            ChatsState.Loading => new BrandLoader { MinHeight = 160, HorizontalAlignment = HorizontalAlignment.Center },
            ChatsState.Error => Parts.InlineFailure(() => model.ChatsError, model.ReloadChatsAsync),
            ChatsState.Empty => Ui.Classes(new Border
            {
                Height = 240,
                Padding = new Thickness(0),
                Child = new EmptyState
                {
                    Symbol = "bubble.left",
                    Title = "В проекте пока нет чатов",
                    Message = "Начните новый чат — он создастся в проекте и получит его инструкции и файлы."
                }
            }, "card"),
            _ => Ui.Column(12,
                Ui.When(() => model.ChatsError is not null,
                    () => Parts.InlineFailure(() => model.ChatsError, model.ReloadChatsAsync)),
                Ui.Each(new RowGroup(), () => model.Conversations, conversation => conversation.Id, conversation => ChatRow(
                    conversation.Chat, conversation.WorkspaceId is not null, null,
                    () => model.BusyChatId == conversation.Id,
                    () => model.Open(conversation),
                    () => model.TogglePinAsync(conversation),
                    () => model.PresentRename(conversation),
                    () => model.PresentDelete(conversation))))
        });

        // The chat list scrolls on its own with a 24 px bottom margin, independent of the context
        // panel.
        ScrollViewer chats = new()
        {
            Content = Ui.Margin(Ui.Column(12,
                Parts.GroupLabel("Чаты"),
                list), 0, 0, 0, 24)
        };
        // The context panel gets its own ScrollViewer so a long summary scrolls separately from
        // the chats.
        ScrollViewer context = new() { Content = Ui.Margin(ContextPanel(model), 0, 0, 0, 24) };
        // Column 2 is the fixed 300 px column; column 1 is the 24 px gap and the chat list stays
        // in the default column 0.
        Grid.SetColumn(context, 2);

        // "*,24,300" gives the chat list all width left after the 24 px gap and the 300 px context
        // column.
        return new Grid
        {
            Margin = new Thickness(32, 0),
            ColumnDefinitions = new ColumnDefinitions("*,24,300"),
            Children = { chats, context }
        };
    }

    /// <summary>Строка списка чатов проекта с меню действий.</summary>
    public static ListRow ChatRow(
        ProjectChat chat,
        bool hasMachine,
        (string, StatusTone)? detail,
        Func<bool> isBusy,
        Action onOpen,
        Func<Task> onTogglePin,
        Action onRename,
        Action onDelete)
    {
        // Only read-only chats get a subtitle: with a UserName it is the author prefix followed by
        // "Только просмотр", without one just "Только просмотр".
        string? subtitle = chat.IsReadOnly
            ? (chat.UserName is { } owner ? $"Автор: {owner} · " : "") + "Только просмотр"
            : null;

        // The fixed 20 px leading slot keeps titles aligned whichever of the two icons is shown.
        Panel leading = new() { Width = 20, Children = { Ui.Align(Ui.Icon(hasMachine ? "server.rack" : "bubble.left", 17, "Nk.TextSecondary"), HorizontalAlignment.Center) } };
        // Only machine chats get an accessible name on the icon; the plain bubble icon stays
        // unnamed.
        if (hasMachine) Ui.Named(leading, "Чат с машиной");

        var row = new ListRow { Title = chat.Title, Subtitle = subtitle, Command = Ui.Do(onOpen) };
        row.Leading.Add(leading);
        // A null detail adds no badge; ChatsTab always passes null, so a badge appears only for
        // callers that supply a label and tone.
        if (detail is var (label, tone)) row.Trailing.Add(new Badge { Text = label, Tone = StatusTones.ToKit(tone) });
        // The pin glyph here is only an indicator; the pin toggle button is added further down for
        // editable chats.
        if (chat.IsPinned) row.Trailing.Add(Ui.Named(Ui.Icon("pin.fill", 13, "Nk.TextTertiary"), "Закреплённый чат"));
        row.Trailing.Add(Ui.Align(Ui.Text(Format.Date(chat.UpdatedAt), "caption secondary"), VerticalAlignment.Center));
        // Read-only chats get neither the pin toggle nor the actions menu, so they can only be
        // opened.
        if (!chat.IsReadOnly)
        {
            // isBusy is a delegate rather than a bool, so the enabled state follows BusyChatId as
            // it changes instead of freezing at row creation.
            row.Trailing.Add(Ui.Enabled(Ui.IconButton(chat.IsPinned ? "pin.slash" : "pin",
                chat.IsPinned ? "Открепить чат" : "Закрепить чат", onTogglePin), () => !isBusy()));
            // The menu's accessible label includes the chat title, and the menu is disabled under
            // the same busy check as the pin button.
            row.Trailing.Add(Ui.Enabled(Parts.ActionMenu("Действия с чатом «" + chat.Title + "»",
                [new MenuAction("Переименовать", "pencil", onRename, false, false), new MenuAction("Удалить", "trash", onDelete, true, false)],
                "ellipsis"), () => !isBusy()));
        }
        return row;
    }

    /// <summary>Контекстная панель справа от списка чатов и переходов к настройкам.</summary>
    private static Control ContextPanel(ProjectScreenModel model)
    {
        // The gear button only switches the tab to Settings; it does not open a sheet.
        var header = Ui.Column(3,
            Ui.Spread(Parts.GroupLabel("Контекст проекта"),
                Ui.IconButton("gearshape", "Настройки проекта", () => model.Tab = ProjectTab.Settings)),
            Ui.Text("Используется во всех чатах проекта", "caption secondary"));
        // The switch key combines Detail, CanEdit and a joined "id:name" string of the linked
        // workspaces, e.g. "w1:Alpha|w2:Beta", so renaming or relinking a workspace changes the
        // key even if the list instance stays the same; the key value itself is ignored and Blocks
        // is rebuilt.
        var usage = Ui.Switch(
            () => (model.Detail, model.CanEdit,
                string.Join("|", model.LinkedWorkspaces.Select(item => item.Id + ":" + item.Workspace.Name))),
            _ => Blocks(model));

        // The toggles appear only once a Draft exists and edit it through model.Edit, the same way
        // as the matching toggles on the Settings tab; they are disabled when CanEdit is false,
        // and a SettingsError adds an inline message below them.
        Control? toggles = Ui.When(() => model.Draft is not null, () => Ui.Column(16,
            Ui.Enabled(Ui.Column(12,
                Ui.Toggle("Персональная память", null,
                    () => model.Draft?.UsesMemory == true, value => model.Edit(draft => draft with { UsesMemory = value })),
                Ui.Toggle("Поиск в интернете", null,
                    () => model.Draft?.WebSearch == true, value => model.Edit(draft => draft with { WebSearch = value }))),
                () => model.CanEdit),
            Ui.When(() => model.SettingsError is not null,
                () => Parts.InlineError("Не удалось сохранить настройку. Попробуйте ещё раз."))));
        // Top alignment keeps the card at its content height instead of stretching it down the
        // whole column.
        Border panel = new() { Child = Ui.Column(16, header, usage, toggles), VerticalAlignment = VerticalAlignment.Top };
        return Ui.Classes(panel, "card");
    }

    /// <summary>
    /// Краткая сводка контекста проекта: инструкции, файлы, базы знаний и
    /// рабочие среды, файлы которых доступны чатам проекта.
    /// </summary>
    private static Control Blocks(ProjectScreenModel model)
    {
        // Project may be null; the instructions then read as empty and the placeholder text is
        // shown.
        Project? project = model.Project;
        // A missing detail yields empty file and knowledge lists, so the counts below read 0
        // rather than failing.
        IReadOnlyList<ProjectFile> files = model.Detail?.Files ?? [];
        IReadOnlyList<ProjectKnowledge> bases = model.Detail?.Knowledge ?? [];
        string instructions = project?.Instructions ?? "";

        // Empty instructions show a placeholder whose wording depends on CanEdit and use the
        // secondary colour, while real instructions use the normal text colour.
        var instructionText = Ui.Brush(Ui.Wrapped(Ui.Text(instructions.Length > 0 ? instructions
            : model.CanEdit ? "Задайте роль, стиль ответа и правила работы с материалами." : "Инструкции не заданы.",
            "caption")), TextBlock.ForegroundProperty, instructions.Length == 0 ? "Nk.TextSecondary" : "Nk.Text");
        // At most six lines are shown, trimmed with an ellipsis; the full text stays reachable
        // through the edit action.
        instructionText.MaxLines = 6;
        instructionText.TextTrimming = TextTrimming.CharacterEllipsis;
        instructionText.LineSpacing = 2;

        // The Files block lists at most the first three filenames while its count shows the total,
        // e.g. 5 files show 5 and three names. Knowledge lists every base name. Instruction and
        // knowledge actions exist only for editors, while the Files action, a tab switch, is
        // always present.
        var blocks = Ui.Column(16,
            Block("Инструкции", null, model.CanEdit
                ? (instructions.Length > 0 ? "Изменить инструкции" : "Добавить инструкции", "pencil", model.PresentInstructions) : null,
                instructionText),
            Block("Файлы", files.Count, ("Открыть файлы проекта", "arrow.right", () => model.Tab = ProjectTab.Files),
                files.Count > 0 ? Names(files.Take(3).Select(file => file.Filename), "doc")
                    : Caption(model.CanEdit ? "Добавьте документы, на которые нужно опираться в ответах." : "Файлов пока нет.")),
            Block("Базы знаний", bases.Count, model.CanEdit
                ? ("Настроить базы знаний", "pencil", () => model.Tab = ProjectTab.Settings) : null,
                bases.Count > 0 ? Names(bases.Select(item => item.Name), "books.vertical")
                    : Caption("Базы знаний не подключены.")));

        // The chat-files section is added only when at least one workspace is linked.
        if (model.LinkedWorkspaces.Count > 0)
        {
            var workspaces = Ui.Column(2);
            foreach (var summary in model.LinkedWorkspaces)
            {
                var name = Ui.Brush(Ui.OneLine(Ui.Text(summary.Workspace.Name, "caption")), TextBlock.ForegroundProperty, "Nk.AccentText");
                // Each button opens its workspace on the Files tab; the foreach variable is
                // captured per iteration, so every button keeps its own summary.
                Button open = new()
                {
                    Content = Ui.Row(8, Ui.Icon("server.rack", 13, "Nk.TextSecondary"), name),
                    Padding = new Thickness(0, 4),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Command = Ui.Do(() => model.Hub.OpenWorkspace(summary.Id, WorkspaceTab.Files))
                };
                // The tooltip names the workspace, and the workspace name also serves as the
                // button's accessible name.
                workspaces.Children.Add(Ui.Named(Ui.Help(Ui.Classes(open, "plain"),
                    "Открыть рабочую среду «" + summary.Workspace.Name + "»"), summary.Workspace.Name));
            }
            blocks.Children.Add(Block("Файлы чатов", null, null, workspaces));
        }
        return blocks;
    }

    /// <summary>
    /// Builds a titled block: a header row with an optional count and an optional icon button,
    /// above the given content.
    /// </summary>
    private static Control Block(string title, int? count, (string Title, string Symbol, Action Run)? action, Control content)
    {
        var header = Ui.Row(8, Ui.Brush(Ui.Text(title, "captionStrong"), TextBlock.ForegroundProperty, "Nk.TextStrong"));
        // A null count shows nothing, but 0 is shown as "0"; invariant culture keeps the digits
        // independent of the user's locale.
        if (count is { } value) header.Children.Add(Ui.Align(Ui.Text(value.ToString(System.Globalization.CultureInfo.InvariantCulture), "caption secondary"), VerticalAlignment.Center));
        var titleRow = action is { } item ? Ui.Spread(header, Ui.IconButton(item.Symbol, item.Title, item.Run)) : Ui.Spread(header);
        // The 28 px minimum height keeps headers with and without an action button the same
        // height.
        titleRow.MinHeight = 28;
        return Ui.Column(4, titleRow, content);
    }

    private static TextBlock Caption(string text) => Ui.Wrapped(Ui.Text(text, "caption secondary"));

    /// <summary>
    /// Each name sits in a DockPanel with the icon docked left and the one-line text filling the
    /// rest; the tooltip carries the full name when the line is trimmed.
    /// </summary>
    private static Control Names(IEnumerable<string> items, string symbol)
    {
        var column = Ui.Column(6);
        foreach (var item in items)
        {
            var text = Ui.Help(Ui.Brush(Ui.OneLine(Ui.Text(item, "caption")), TextBlock.ForegroundProperty, "Nk.Text"), item);
            var icon = Ui.Margin(Ui.Docked(Ui.Icon(symbol, 13, "Nk.TextSecondary"), Avalonia.Controls.Dock.Left), 0, 0, 8, 0);
            column.Children.Add(new DockPanel { Children = { icon, text } });
        }
        return column;
    }

    private static Control FilesTab(ProjectScreenModel model, Visual origin)
    {
        // Switches only between empty and non-empty; each file is paired with the current CanEdit
        // so the row builder gets the permission together with the file, and rows are keyed by
        // file id.
        var content = Ui.Switch(() => (model.Detail?.Files.Count ?? 0) == 0, isEmpty =>
        {
            if (!isEmpty)
            {
                return new SectionScroll
                {
                    Content = Ui.Column(12,
                        Parts.HintText(() => model.CanEdit
                            ? "Материалы для всех чатов проекта. Чтобы добавить файлы, перетащите их сюда."
                            : "Материалы для всех чатов проекта"),
                        Ui.Each(new RowGroup(), () => (model.Detail?.Files ?? []).Select(file => (file, model.CanEdit)),
                            item => item.file.Id,
                            item => FileRow(model, item.file, item.CanEdit, origin)))
                };
            }
            // The upload and drag hint in the empty state is shown only to editors; for others the
            // message is null.
            return Ui.With(new EmptyState { Symbol = "doc", Title = "Файлов пока нет" },
                () => model.CanEdit,
                (view, can) => view.Message = can ? "Загрузите документы — они будут доступны во всех чатах проекта. Файлы можно перетащить сюда." : null);
        });

        // The accent outline starts hidden and is not hit-testable, so it never intercepts clicks
        // on rows or the drag events below.
        Border target = Ui.Brush(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(24, 0, 24, 12),
            IsHitTestVisible = false,
            IsVisible = false
        }, Border.BorderBrushProperty, "Nk.Accent");

        // The transparent background makes the empty areas of the panel hit-testable, so drags
        // over blank space still reach the handlers.
        Panel zone = new() { Background = Brushes.Transparent, Children = { content, target } };
        DragDrop.SetAllowDrop(zone, true);
        // A drag is accepted only when the user can edit and the data holds files; the outline and
        // the Copy effect follow that same flag.
        zone.AddHandler(DragDrop.DragOverEvent, (_, drag) =>
        {
            bool accept = model.CanEdit && drag.DataTransfer.Contains(DataFormat.File);
            target.IsVisible = accept;
            drag.DragEffects = accept ? DragDropEffects.Copy : DragDropEffects.None;
            drag.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Leaving the zone only hides the outline; no other state is kept for the drag.
        zone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => target.IsVisible = false,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        zone.AddHandler(DragDrop.DropEvent, (_, drop) =>
        {
            // The outline is hidden before any check, so a rejected drop does not leave it on
            // screen.
            target.IsVisible = false;
            // OfType keeps only IStorageFile items, dropping folders; a null TryGetFiles result
            // becomes an empty list.
            var picked = (drop.DataTransfer.TryGetFiles() ?? [])
                .OfType<IStorageFile>().Select(Picked).ToList();
            // Without edit rights or with no files the drop is left unhandled and nothing is
            // uploaded.
            if (!model.CanEdit || picked.Count == 0) return;
            drop.Handled = true;
            // The upload runs without being awaited and is wrapped in Ui.Guard instead of blocking
            // the drop handler.
            _ = Ui.Guard(model.UploadAsync(picked));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return zone;
    }

    /// <summary>
    /// Wraps a storage file as a PickedFile whose content is read only when the delegate runs: the
    /// stream is copied into memory, the file is disposed, and the buffered bytes are returned.
    /// </summary>
    private static PickedFile Picked(IStorageFile file) => new(file.Name, async () =>
    {
        await using var stream = await file.OpenReadAsync();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        file.Dispose();
        return buffer.ToArray();
    });

    /// <summary>
    /// Clicking the row previews the file and the download button saves it, both through origin;
    /// the delete button, which opens PresentDelete, is added only when canEdit holds.
    /// </summary>
    private static ListRow FileRow(ProjectScreenModel model, ProjectFile file, bool canEdit, Visual origin)
    {
        var row = new ListRow
        {
            Title = file.Filename,
            Subtitle = Format.FileSize(file.Size) + " · " + Format.Date(file.CreatedAt),
            Command = Ui.Do(() => PreviewAsync(model, file, origin))
        };
        row.Leading.Add(Parts.RowIcon("doc", 32));
        row.Trailing.Add(Ui.IconButton("arrow.down.to.line", "Скачать " + file.Filename, () => DownloadAsync(model, file, origin)));
        if (canEdit) row.Trailing.Add(Ui.IconButton("trash", "Удалить " + file.Filename + " из проекта", () => model.PresentDelete(file)));
        return row;
    }

    private static Control SettingsTab(ProjectScreenModel model)
    {
        // Knowledge is loaded with false when the tab is built; the retry in KnowledgeChoices
        // passes true instead.
        Ui.Live(() => model.LoadKnowledgeAsync(false));
        // The form appears only once a Draft exists, and the removal section only while CanDelete
        // holds; Status may contribute nothing.
        var content = Ui.When(() => model.Draft is not null, () => Ui.Form(Ui.Column(24,
            General(model), Context(model), Knowledge(model), Status(model),
            Ui.When(() => model.CanDelete, () => Removal(model)))));
        return new SectionScroll { Content = content };
    }

    private static Control General(ProjectScreenModel model)
    {
        // The name field's error text follows IsNameMissing, so it shows and clears as the draft
        // name changes.
        var name = Ui.With(new FormField
        {
            Label = "Название",
            Content = Ui.Bound(new TextInput(), () => model.Draft?.Name ?? "", value => model.Edit(draft => draft with { Name = value }))
        }, () => model.IsNameMissing, (field, missing) => field.Error = missing ? "Введите название проекта." : null);

        FormField description = new()
        {
            Label = "Описание",
            Content = Ui.Area("Коротко, о чём проект — видно на карточке", 56, () => model.Draft?.Description ?? "",
                value => model.Edit(draft => draft with { Description = value }))
        };

        // The whole group, name and description, is disabled unless CanEdit holds.
        return Ui.Enabled(Ui.Column(16, Parts.GroupLabel("Основные данные"), name, description), () => model.CanEdit);
    }

    private static Control Context(ProjectScreenModel model)
    {
        // The hint counts with ProjectsText.CharacterCount against a fixed 20000 and is formatted
        // in invariant culture; e.g. a count of 150 shows "150 / 20000", and a missing draft shows
        // 0.
        FormField instructions = Ui.With(new FormField
        {
            Label = "Инструкции для модели",
            Content = Ui.Area("Что модель должна знать и как отвечать в этом проекте: роль, стиль, ограничения, важный контекст",
                130, () => model.Draft?.Instructions ?? "", value => model.Edit(draft => draft with { Instructions = value }))
        }, () => model.Draft is { } draft ? ProjectsText.CharacterCount(draft.Instructions) : 0,
        (field, count) => field.Hint = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{count} / {20000}"));

        // These toggles write the same draft fields as the ones in the context panel, so both
        // views stay in step through the draft.
        return Ui.Enabled(Ui.Column(16,
            Parts.GroupLabel("Контекст"),
            instructions,
            Ui.Toggle("Поиск в интернете", "Разрешить поиск актуальной информации в интернете при работе с проектом.",
                () => model.Draft?.WebSearch == true, value => model.Edit(draft => draft with { WebSearch = value })),
            Ui.Toggle("Персональная память", "Использовать сохранённые факты о вас и запоминать новые сведения в чатах проекта.",
                () => model.Draft?.UsesMemory == true, value => model.Edit(draft => draft with { UsesMemory = value }))), () => model.CanEdit);
    }

    /// <summary>
    /// Editors get selectable knowledge choices, while others see only the bases already connected
    /// to the project.
    /// </summary>
    private static Control Knowledge(ProjectScreenModel model)
    {
        return Ui.Column(12,
            Parts.GroupLabel("Базы знаний"),
            Ui.Switch(() => model.CanEdit, canEdit =>
            {
                // The read-only view is keyed on the detail's knowledge list and shows each
                // connected base with its file count, or a hint when none are connected.
                if (!canEdit) return Ui.Switch(
                    () => model.Detail?.Knowledge ?? (IReadOnlyList<ProjectKnowledge>)[], connected =>
                        connected.Count > 0
                            ? Parts.Group([.. connected.Select(item => new ListRow
                            {
                                Title = item.Name,
                                Subtitle = item.Description,
                                Leading = { Parts.RowIcon("books.vertical", 28) },
                                Trailing = { new Badge { Text = Format.FileCount(item.FileCount) } }
                            })])
                            : Parts.HintText("Базы знаний не подключены."));

                return Ui.Column(12,
                    Parts.HintText("База знаний — набор документов для поиска информации. Подключите существующие базы, чтобы модель находила в них материалы для ответов в проекте."),
                    KnowledgeChoices(model));
            }));
    }

    /// <summary>
    /// Выбор баз знаний проекта: сначала подключённые базы, которых нет среди
    /// доступных (их можно только отключить), затем доступные базы.
    /// </summary>
    private static Control KnowledgeChoices(ProjectScreenModel model)
    {
        // Loading shows only while loading with no options yet, so a reload keeps the existing
        // list visible. Otherwise an error wins, and Empty needs both the options and the unlisted
        // bases to be empty. Example: loading with 4 options and no error gives List.
        var state = () => !model.IsLoadingKnowledge || model.KnowledgeOptions.Count > 0
            ? model.KnowledgeError is null
                ? model.KnowledgeOptions.Count == 0 && model.UnlistedKnowledge.Count == 0
                    ? KnowledgeState.Empty : KnowledgeState.List
                : KnowledgeState.Error
            : KnowledgeState.Loading;

        // Unlisted bases come first and are never locked; options follow, locked per
        // IsKnowledgeLocked. Rows are keyed by id, checked from Draft.KnowledgeIds and toggled
        // through ToggleKnowledge.
        return Ui.Switch(state, list => list switch
        {
            KnowledgeState.Loading => Parts.HintText("Загружаем базы знаний…"),
            KnowledgeState.Error => Parts.InlineFailure(() => model.KnowledgeError, () => model.LoadKnowledgeAsync(true)),
            KnowledgeState.Empty => Parts.HintText("Доступных баз знаний пока нет."),
            _ => Ui.Each(new RowGroup(),
                () => model.UnlistedKnowledge
                    .Select(item => new KnowledgeRow(item.Id, item.Name, "нет в списке баз — можно только отключить", false))
                    .Concat(model.KnowledgeOptions
                        .Select(option => new KnowledgeRow(option.Id, option.Label, null, model.IsKnowledgeLocked(option)))),
                row => row.Id, row => Parts.CheckRow(row.Title,
                () => model.Draft?.KnowledgeIds.Contains(row.Id) == true,
                () => model.ToggleKnowledge(row.Id), row.Detail,
                () => row.IsLocked,
                row.IsLocked ? "Папку к проекту подключает владелец проекта" : null))
        });
    }

    /// <summary>
    /// One choice row: a base id, its display title, an optional note and whether it can be
    /// toggled.
    /// </summary>
    private sealed record KnowledgeRow(string Id, string Title, string? Detail, bool IsLocked);

    /// <summary>
    /// Состояние автосохранения настроек: ошибка с кнопкой повтора, индикатор
    /// сохранения или короткая подсказка об автосохранении.
    /// </summary>
    private static Control? Status(ProjectScreenModel model)
    {
        // Precedence is error, then saving, then saved; Saved requires edit rights and no dirty
        // draft. Example: an editor with unsaved changes that are not being saved yet gets None.
        var state = () => model.SettingsError is not null ? SaveState.Error
            : model.IsSaving ? SaveState.Saving
            : model.CanEdit && !model.IsDirty ? SaveState.Saved : SaveState.None;
        // None maps to null, so nothing is shown; retry wraps the synchronous RetrySave in a
        // completed Task.
        return Ui.Switch(state, save => save switch
        {
            SaveState.Error => Parts.InlineFailure(() => model.SettingsError, () => { model.RetrySave(); return Task.CompletedTask; }),
            SaveState.Saving => Parts.BusyLabel("Сохраняем…"),
            SaveState.Saved => Ui.Text("Изменения сохраняются автоматически.", "caption tertiary"),
            _ => null
        });
    }

    /// <summary>
    /// The delete button is docked right with a 16 px gap and the hint fills the remaining width;
    /// both are centred vertically in the card.
    /// </summary>
    private static Control Removal(ProjectScreenModel model)
    {
        var remove = Ui.Align(Ui.Margin(
            Ui.Docked(Ui.Brush(Ui.Button("Удалить проект", "secondary", model.PresentDeleteProject),
                Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Nk.DangerText"), Avalonia.Controls.Dock.Right),
            16, 0, 0, 0), VerticalAlignment.Center);
        var hint = Ui.Align(Parts.HintText("Файлы проекта будут удалены, чаты останутся в общем списке."), VerticalAlignment.Center);
        return Ui.Column(12,
            Parts.GroupLabel("Удаление"),
            Ui.Classes(new Border { Child = new DockPanel { Children = { remove, hint } } }, "card"));
    }

    /// <summary>
    /// Chat list states, chosen in ChatsTab.
    /// </summary>
    private enum ChatsState
    {
        Loading,
        Error,
        Empty,
        List
    }

    /// <summary>
    /// Knowledge choice states, chosen in KnowledgeChoices.
    /// </summary>
    private enum KnowledgeState
    {
        Loading,
        Error,
        Empty,
        List
    }

    /// <summary>
    /// Page-level states, chosen in Build from Detail and LoadError.
    /// </summary>
    private enum PageState
    {
        Loading,
        Error,
        Loaded
    }

    /// <summary>
    /// Autosave states, chosen in Status; None renders nothing.
    /// </summary>
    private enum SaveState
    {
        None,
        Error,
        Saving,
        Saved
    }
}
