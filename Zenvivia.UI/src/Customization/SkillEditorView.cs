/*
 * Builds the skill editor page from a SkillEditorModel: a header with download and save actions, a
 * file tree, and a viewer for the selected file. Create wires the page to the model, starts the
 * first load when the page is first attached, and lays an unsaved-changes sheet over the page.
 * Workspace lays out the tree and the editor column, Viewer picks a control for the selected
 * file's content, and AddRows turns the folder tree into indented buttons. Each region is keyed on
 * a tuple of model values and is rebuilt only when that key changes. User actions go back to the
 * model through its async methods.
 */
namespace Zenvivia.UI.Customization;

using Avalonia.Controls;
using Avalonia.Input;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

// Редактор каталога скилла: файлы внутри него.
internal static class SkillEditorView
{
    /// <summary>
    /// Returns the whole editor. onBack only runs from the page's back command, and loading waits
    /// until the page is attached.
    /// </summary>
    public static Control Create(SkillEditorModel model, CustomizationContext context, Action onBack)
    {
        // Watch copies model.Title into the page title whenever the model reports a change.
        var page = new SectionPage
        {
            Subtitle = "Новая версия",
            BackCommand = new Command(onBack),
        }.Watch(model, item => item.Title = model.Title);

        // Download stays disabled until content has loaded and while an export is running, so two
        // exports cannot overlap.
        var jump = Ui.Named(
            Ui.Button("Скачать", "secondary", () => { }),
            "Скачать скилл")
            .Enabled(model, () => model.Content.Value is not null && !model.IsExporting);
        // The export runs through Detached.Run, so the click handler returns at once. The
        // resulting file is then saved with the page as the picker's origin.
        jump.Command = new Command(() => Detached.Run(async () =>
        {
            var target = page;
            var file = await model.ExportArchiveAsync();
            await SaveFileAsync(target, file);
        }));
        // Enabled only while the model reports CanSave. Ctrl+S triggers the same button.
        var save = Ui.Button("Сохранить", "primary", async () => await model.SaveAsync())
            .Enabled(model, () => model.CanSave);
        save.HotKey = new KeyGesture(Key.S, KeyModifiers.Control);
        Ui.Tip(save, "Сохранить (Ctrl+S)");

        page.Actions.Add(jump);
        page.Actions.Add(save);
        // Gives the model a way to open an exported file through FileExport, anchored to this
        // page.
        model.OpenFile = file => FileExport.OpenAsync(page, file);
        // Keyed on the load state. Loaded shows the workspace, Failed shows the error with a retry
        // that reloads, and any other state shows a spinner.
        page.Content = Parts.NoticeHost(context, Region.Keyed(model, () => model.Content.State, state => state switch
        {
            LoadState.Loaded => Workspace(model, file => SaveFileAsync(page, file)),
            LoadState.Failed => new ErrorState
            {
                Message = model.Content.Error,
                RetryCommand = new Command(() => Detached.Run(model.ReloadAsync)),
            },
            _ => new LoadingState(),
        }));

        // The flag makes only the first attach start a load. Reattaching the page would otherwise
        // load again each time.
        var isLoaded = false;
        page.AttachedToVisualTree += (_, _) =>
        {
            if (isLoaded) return;
            isLoaded = true;
            Detached.Run(model.LoadAsync);
        };
        // The sheet key is "leave" while the model is confirming a leave and null otherwise. The
        // three callbacks save and leave, discard and leave, or stay. The IsSaving getter goes
        // along with them.
        return SheetLayer.Over(
            page,
            SheetLayer.For(model, () => model.IsConfirmingLeave ? "leave" : null, () => Sheets.UnsavedChanges(
                "Сохранить изменения перед переходом?",
                () => Detached.Run(model.SaveAndLeaveAsync),
                model.DiscardAndLeave,
                model.Stay,
                model,
                () => model.IsSaving)));

        // A null file is skipped without a message. If FileExport.SaveAsync returns false, a
        // danger notice is shown.
        async Task SaveFileAsync(Avalonia.Visual origin, ExportedFile? file)
        {
            if (file is not null && !await FileExport.SaveAsync(origin, file))
                context.Notify(KitTone.Danger, "Не удалось сохранить файл");
        }
    }

    /// <summary>
    /// Two columns: the tree takes its own width (Auto), and the editor column fills the rest.
    /// </summary>
    private static Control Workspace(SkillEditorModel model, Func<ExportedFile, Task> save)
    {
        var workspace = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Avalonia.Thickness(32, 0, 32, 24),
        };

        // Expanded folders are sorted and joined with newlines so that the same set always gives
        // the same string key. For example, {"b","a"} becomes "a\nb". Toggling a folder or
        // selecting a file changes the key and rebuilds the tree.
        var tree = Region.Keyed(
            model,
            () => (model.Content.Value, model.SelectedPath, string.Join('\n', model.ExpandedFolders.Order())),
            _ =>
            {
                var nodes = model.Files;
                // With no files, no tree panel is built, so the Auto column takes no space.
                if (nodes.Count == 0) return null;
                var rows = new StackPanel { Margin = new Avalonia.Thickness(4) };
                AddRows(rows, nodes, 0, model);
                return new DockPanel
                {
                    Width = 230,
                    Margin = new Avalonia.Thickness(0, 0, 16, 0),
                    Children =
                    {
                        Ui.Dock(Ui.GroupLabel("Файлы скилла").Margin(0, 0, 0, 8), Dock.Top),
                        Ui.Surface(
                            new ScrollViewer
                            {
                                Content = rows,
                                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                            },
                            12, "Canvas"),
                    },
                };
            });

        // Header row with the technical name and, for markdown files only, code and preview tabs.
        var path = Region.Keyed(
            model,
            () => (model.TechnicalName, model.IsMarkdown, model.IsMainFile),
            _ =>
            {
                var technical = Ui.Line(
                    8,
                    Ui.Text("Техническое имя:", "label", "TextSecondary"),
                    Ui.Text(model.TechnicalName, "code", "Text", false, true),
                    Ui.Named(
                        Ui.Tip(
                            Ui.Icon("questionmark.circle", 14, "TextTertiary", 1.4),
                            "Задаётся полем name в SKILL.md: только маленькие латинские буквы, цифры и дефис, без пробелов, например analiz-otchetov. Название в списке меняется через «Переименовать» и может быть любым."),
                        "Задаётся полем name в SKILL.md: только маленькие латинские буквы, цифры и дефис, без пробелов, например analiz-otchetov. Название в списке меняется через «Переименовать» и может быть любым."));
                // The code tab reads "Редактирование" for the main file because only that file
                // gets an editable TextBox in Viewer. Other files show their source read-only.
                var tabs = model.IsMarkdown
                    ? Ui.Tabs(
                        model,
                        () => model.ViewMode,
                        value => model.ViewMode = value,
                        (SkillViewMode.Code, model.IsMainFile ? "Редактирование" : "Исходник"),
                        (SkillViewMode.Preview, "Предпросмотр"))
                    : null;
                return Ui.Sides(technical, tabs);
            });
        // The selected path appears above non-main files only. The main file is hidden here.
        var selectedPath = Reactive.Watch(
            Ui.Text(null, "codeSmall", "TextSecondary", maxLines: 1)
                .Margin(0, 12, 0, 0),
            model,
            block =>
            {
                block.Text = model.SelectedPath;
                block.IsVisible = !model.IsMainFile;
            });

        // IsExporting is part of the key because the binary file actions read it only once, when
        // built. Draft is not in the key: the TextBox binds to it directly, and the preview reads
        // it when switching to Preview changes ViewMode.
        var viewer = Region.Keyed(
            model,
            () => (model.IsMainFile, model.ViewMode, model.IsMarkdown, (object)model.FileContent, model.IsExporting),
            _ => Viewer(model, save))
            .Margin(0, 12, 0, 0);

        workspace.Children.Add(tree);
        workspace.Children.Add(Ui.Column(
            new DockPanel
            {
                Children =
                {
                    Ui.Dock(path, Dock.Top),
                    Ui.Dock(selectedPath, Dock.Top),
                    viewer,
                },
            },
            1));
        return workspace;
    }

    /// <summary>
    /// For the main file, shows the unsaved Draft either as a markdown preview or in a bound
    /// TextBox. Other files are read-only and shown by the kind of FileContent.
    /// </summary>
    private static Control Viewer(SkillEditorModel model, Func<ExportedFile, Task> save)
    {
        if (model.IsMainFile)
        {
            return model.ViewMode == SkillViewMode.Preview
                ? Ui.Surface(
                    Scroll(MarkdownPreview.Create(SkillEditorModel.PreviewMarkdown(model.Draft))),
                    12,
                    "Canvas")
                : Ui.Named(
                    Reactive.Text(
                        new TextBox { Classes = { "czCode" } },
                        model,
                        () => model.Draft,
                        value => model.Draft = value),
                    "Содержимое файла скилла");
        }

        switch (model.FileContent)
        {
            case SkillFileContent.Loading:
                return new LoadingState();
            case SkillFileContent.Failed failed:
                return new ErrorState
                {
                    Message = failed.Message,
                    RetryCommand = new Command(() => Detached.Run(() => model.SelectAsync(model.SelectedPath))),
                };
            case SkillFileContent.Image image:
                // Decode may give null, in which case a hint replaces the image.
                var picture = Zenvivia.UI.Chat.MediaPictures.Decode(image.Data);
                // Stretch None keeps the image at its natural size, and horizontal scrolling lets
                // wide images be reached.
                return Ui.Surface(
                    Scroll(
                        picture is null
                            ? Parts.ListHint("Не удалось показать изображение")
                            : Ui.Named(
                                new Avalonia.Controls.Image
                                {
                                    Source = picture,
                                    Stretch = Avalonia.Media.Stretch.None,
                                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                                },
                                model.SelectedPath),
                        horizontal: true),
                    12,
                    "Surface");
            case SkillFileContent.Binary:
                var notice = Ui.Text(
                    "Это бинарный файл — откройте его программой по умолчанию или скачайте.",
                    "label",
                    "TextSecondary",
                    wrap: true);
                notice.TextAlignment = Avalonia.Media.TextAlignment.Center;
                // Open goes through the model's preview. Download exports the selected file and
                // passes it to save, which is Create's SaveFileAsync, so a null result is skipped
                // and failures are reported.
                var actions = Ui.Line(
                    8,
                    Ui.Button("Открыть", "secondary", model.PreviewSelectedFileAsync),
                    Ui.Button(
                        "Скачать файл",
                        "secondary",
                        async () => await save(await model.ExportSelectedFileAsync())));
                actions.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                actions.IsEnabled = !model.IsExporting;
                var stack = Ui.Stack(
                    12,
                    Ui.Icon("doc", 32, "TextSecondary", 1.2),
                    notice,
                    actions);
                stack.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                stack.Margin = new Avalonia.Thickness(24);
                return Ui.Surface(
                    stack,
                    12,
                    "Canvas");
            case SkillFileContent.Text text:
                // Shown as code unless the file is markdown and the Preview tab is active.
                var body = !model.IsMarkdown || model.ViewMode != SkillViewMode.Preview
                    ? Ui.Text(text.Value, "code", "Text", false, true)
                    : MarkdownPreview.Create(SkillEditorModel.PreviewMarkdown(text.Value));
                return Ui.Surface(Scroll(body), 12, "SurfaceSunken");
            // Any other value, including null, gives an empty border.
            default:
                return new Border();
        }
    }

    /// <summary>
    /// Sets a 16-pixel margin on the given control itself. Horizontal scrolling is enabled only
    /// when asked for, as it is for images.
    /// </summary>
    private static ScrollViewer Scroll(Control content, bool horizontal = false)
    {
        content.Margin = new Avalonia.Thickness(16);
        return new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = horizontal
                ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top,
        };
    }

    /// <summary>
    /// Walks the tree depth-first and adds one row per node. A folder's children are added right
    /// after it, one level deeper, and only if the folder is expanded.
    /// </summary>
    private static void AddRows(StackPanel rows, IReadOnlyList<SkillFileNode> nodes, int depth, SkillEditorModel model)
    {
        foreach (var node in nodes)
        {
            // The "selected" look applies only to files whose path equals SelectedPath.
            var expanded = model.ExpandedFolders.Contains(node.Path);
            var selected = node.IsFile && node.Path == model.SelectedPath;
            // Files get the "doc" icon. Expanded and collapsed folders get different inline path
            // data.
            var icon = Ui.Icon(
                    node.IsFile
                        ? "doc"
                        : expanded
                            ? "M6 14l1.5-2.9A2 2 0 0 1 9.2 10H20a2 2 0 0 1 1.9 2.5l-1.5 6A2 2 0 0 1 18.5 20H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h3.9a2 2 0 0 1 1.7.9l.8 1.2a2 2 0 0 0 1.7.9H18a2 2 0 0 1 2 2v2"
                            : "M3 7a2 2 0 0 1 2-2h4l2 2.5h8a2 2 0 0 1 2 2V17a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z",
                    14,
                    "TextSecondary",
                    1.2);
            icon.Width = 14;
            var label = Ui.Text(node.Name, "label", selected ? "TextStrong" : "Text", maxLines: 1);
            // Left padding grows by 14 per level. For example, depth 2 gives 8 + 28 = 36.
            var row = Ui.Named(new Button
            {
                Classes = { "ghost" },
                Height = 26,
                CornerRadius = new Avalonia.CornerRadius(6),
                Padding = new Avalonia.Thickness(8 + depth * 14, 0, 8, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Content = Ui.Line(6, icon, label),
                Command = new Command(() =>
                {
                    // Clicking a file loads it in the background. Clicking a folder toggles it,
                    // which changes ExpandedFolders and so rebuilds the tree.
                    if (node.IsFile)
                        Detached.Run(() => model.SelectAsync(node.Path));
                    else
                        model.ToggleFolder(node.Path);
                }),
            }, node.Name);
            row.Classes.Set("selected", selected);
            // Folders tell assistive tools whether they are expanded or collapsed.
            if (!node.IsFile) Avalonia.Automation.AutomationProperties.SetHelpText(row, expanded ? "раскрыта" : "свёрнута");
            rows.Children.Add(row);
            if (!node.IsFile && expanded) AddRows(rows, node.Children, depth + 1, model);
        }
    }
}
