/*
 * Builds the Avalonia views for the workflow scenarios tab and for the sheet that creates a new
 * workflow, with every control bound to a model object. Tab puts a visibility menu and a search
 * field in a toolbar above a region that is given a delegate calling Content, which picks the
 * load, empty or list view from the model's state. Sheet shows CreateSheet only while the model
 * holds a create form, and closing it clears that form. CreateSheet binds the name and description
 * inputs both ways to WorkflowCreateModel and sends Enter and the Create button to its
 * SubmitAsync.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

internal static class WorkflowsViews
{
    /// <summary>
    /// Shared by the row avatars and the empty state, so both show the same icon.
    /// </summary>
    private const string Symbol = "point.3.connected.trianglepath.dotted";

    /// <summary>The Scenarios tab content: toolbar plus the list or the open scenario.</summary>
    public static Control Tab(WorkflowsModel model)
    {
        // Selecting an option writes model.Visibility, and the Watch callback copies
        // model.Visibility back into Selection, so the menu follows changes to the model.
        var visibility = new MenuField
        {
            Options = [.. WorkflowsModel.VisibilityOptions.Select(option =>
                new MenuOption(option.Value, option.Label))],
            IsCompact = true,
            AccessibilityLabel = "Доступ к сценариям",
            OnSelect = value => model.Visibility = value
        }.Watch(model, field => field.Selection = model.Visibility);
        var toolbar = Parts.TabToolbar(visibility, new SearchField { PlaceholderText = "Поиск сценариев" }
            .Text(model, () => model.Query, value => model.Query = value));
        // The toolbar is docked to the top, and the region, as the last child, fills the rest of
        // the panel.
        return new DockPanel
        {
            Children =
            {
                Ui.Dock(toolbar, Dock.Top),
                Region.Of(model, () => Content(model))
            }
        };
    }

    public static Control Sheet(WorkflowsModel model)
    {
        // The form is read once into a local, so the null check and the sheet use the same
        // instance.
        var form = model.CreateForm;
        // Returns null when no create form is open, so no sheet is shown.
        if (form == null) return null;
        return CreateSheet(form, () => model.CreateForm = null);
    }

    private static Control Content(WorkflowsModel model)
    {
        // Idle and Loading look the same. Only Failed offers a retry.
        switch (model.Scenarios.State)
        {
            case LoadState.Failed:
                // The command callback is synchronous, so Detached.Run starts ReloadAsync without
                // awaiting it.
                return new ErrorState { Message = model.Scenarios.Error,
                    RetryCommand = new Design.Command(() => Detached.Run(model.ReloadAsync)) };
            case LoadState.Idle:
            case LoadState.Loading:
                return new LoadingState();
        }
        // Reached only once the list has loaded.
        if (model.EmptyState is { } empty)
            return new EmptyState { Symbol = Symbol, Title = empty.Title, Message = empty.Message };
        var group = new RowGroup();
        // One row per filtered scenario. Each loop pass captures its own scenario, so every row
        // opens its own Id.
        foreach (var scenario in model.Filtered)
        {
            var row = new ListRow
            {
                Title = scenario.Name,
                Subtitle = scenario.Description,
                Command = new Design.Command(() => model.Open(scenario.Id))
            };
            row.Leading.Add(Parts.SymbolAvatar(Symbol, 32));
            // A badge appears only when Status is set. "published" gets the Info tone, and any
            // other status, such as "draft", gets Accent.
            if (scenario.Status is { } state)
                row.Trailing.Add(new Badge
                {
                    Text = WorkflowScenario.StatusLabel(state),
                    Tone = state == "published" ? KitTone.Info : KitTone.Accent
                });
            // The author and date caption is cut to one line, and a tooltip explains what it
            // shows.
            var caption = Ui.Tip(Ui.Text(model.Caption(scenario), "caption", "TextSecondary", maxLines: 1), "Автор и дата создания");
            caption.VerticalAlignment = VerticalAlignment.Center;
            row.Trailing.Add(caption);
            group.Items.Add(row);
        }
        return new SectionScroll { Content = Ui.Stack(0, group) };
    }

    // ── sheet "Новый воркфлоу" ───────────────────────────────────────────────────────────────

    public static SheetScaffold CreateSheet(WorkflowCreateModel model, Action onClose)
    {
        // The input limit matches the model's, and the model truncates as well.
        var name = new TextInput { PlaceholderText = "Например, «Разбор обращений»",
            MaxLength = WorkflowCreateModel.NameLimit }
            .Text(model, () => model.Name, value => model.Name = value);
        // Enter in the name field submits. Marking it handled stops the key from bubbling further.
        // SubmitAsync ignores the call unless CanSubmit holds.
        name.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Detached.Run(model.SubmitAsync);
        };
        var description = new TextArea
        {
            PlaceholderText = "Коротко, что делает воркфлоу — видно на карточке", MinHeight = 72,
            MaxLength = WorkflowCreateModel.DescriptionLimit
        }.Text(model, () => model.Description, value => model.Description = value);
        // Clicking calls the same SubmitAsync as Enter in the name field. The button stays
        // disabled until CanSubmit holds, and IsDefault makes it the sheet's default button.
        var create = Ui.Button("Создать", "primary", model.SubmitAsync).Enabled(model, () => model.CanSubmit);
        create.IsDefault = true;
        // Close and Cancel are both blocked while creating, so the sheet stays open until the
        // request ends.
        return new SheetScaffold
        {
            Title = "Новый воркфлоу", Width = 520,
            CloseCommand = new Design.Command(() => { if (!model.IsCreating) onClose(); }),
            Content = Ui.Stack(16,
                new FormField
                {
                    Label = "Название",
                    Content = name
                },
                new FormField { Label = "Описание", Content = description }.Watch(model, field =>
                    field.Hint = $"{model.Description.Length} / {WorkflowCreateModel.DescriptionLimit}"),
                Region.Keyed(model, () => model.Error, error => error == null
                    ? null : Parts.InlineNote(error, KitTone.Danger))),
            Footer =
            {
                Ui.Button("Отмена", "secondary", onClose).Enabled(model, () => !model.IsCreating),
                create
            }
        };
    }
}
