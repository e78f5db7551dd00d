/*
 * Turns the catalog's current sheet value into its control: a create form, rename and delete
 * prompts built by Parts helpers, the share sheet, or an empty Panel for any other value. Every
 * input and flag reaches ProjectsModel through getter and setter lambdas. Every submit action
 * hands the model's async submit task to Ui.Guard. Each edit in the create form stores a copy of
 * CreateDraft made with a `with` expression that changes only the edited field.
 */
using Avalonia.Controls;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

/// <summary>Листы проектов: создание, переименование, шеринг, удаление.</summary>
internal static class CatalogSheets
{
    /// <summary>
    /// Limits handed to ProjectsText.Prefix when a field is edited. Rename reuses NameLength, so
    /// its name limit matches the create form's.
    /// </summary>
    const int NameLength = 120;
    const int DescriptionLength = 1000;
    const int InstructionsLength = 20000;

    public static Control Build(ProjectsModel model, CatalogSheet sheet)
    {
        // The type pattern picks the sheet. Rename, Delete and Share unpack the entry they act on,
        // and that entry is passed on to the submit call.
        return sheet switch
        {
            CatalogSheet.Create              => CreateProject(model),

            CatalogSheet.Rename(var entry)   => Parts.RenameSheet(
                "Переименовать проект", "Название проекта",
                () => model.RenameText,
                value => model.RenameText = ProjectsText.Prefix(value, NameLength),
                () => model.SheetError,
                () => model.IsSubmitting,
                () => Ui.Guard(model.SubmitRenameAsync(entry)),
                model.DismissSheet),

            CatalogSheet.Delete(var entry)   => Parts.ConfirmSheet(
                "Удалить проект?",
                ProjectsModel.DeleteMessage(entry),
                () => Ui.Guard(model.SubmitDeleteAsync(entry)),
                model.DismissSheet,
                "Удалить",
                () => model.SheetError,
                () => model.IsSubmitting),

            CatalogSheet.Share(var share)    => ShareSheet.Build(share, model.DismissSheet),

            _ => new Panel()
        };
    }

    /// <summary>Форма создания проекта: название, описание, инструкции.</summary>
    public static SheetScaffold CreateProject(ProjectsModel model)
    {
        // OnSubmit gets the same guarded SubmitCreateAsync call as the Create button.
        var name = Ui.OnSubmit(Ui.Bound(new TextInput { PlaceholderText = "Например, «Договоры с подрядчиками»" },
                () => model.CreateDraft.Name,
                value => model.CreateDraft = model.CreateDraft with { Name = ProjectsText.Prefix(value, NameLength) }),
            () => Ui.Guard(model.SubmitCreateAsync()));

        // The setter keeps Name and Instructions and replaces only Description, with the typed
        // value passed through Prefix and DescriptionLength.
        var description = Ui.Area("Коротко, о чём проект — видно на карточке", 56,
            () => model.CreateDraft.Description,
            value => model.CreateDraft = model.CreateDraft with
            {
                Description = ProjectsText.Prefix(value, DescriptionLength)
            });

        var instructions = Ui.Area("Что модель должна знать и как отвечать в этом проекте: роль, стиль, ограничения, важный контекст",
            110,
            () => model.CreateDraft.Instructions,
            value => model.CreateDraft = model.CreateDraft with
            {
                Instructions = ProjectsText.Prefix(value, InstructionsLength)
            });

        // Cancel is blocked only while a submit runs. Create follows the model's CanSubmitCreate
        // instead.
        var cancel = Ui.Enabled(Ui.Button("Отмена", "secondary", model.DismissSheet), () => !model.IsSubmitting);
        var submit = Ui.Enabled(Ui.Button("Создать", "primary",
            () => Ui.Guard(model.SubmitCreateAsync())), () => model.CanSubmitCreate);

        // With IsDefault set, Avalonia presses this button when Enter is pressed in its window.
        submit.IsDefault = true;

        return new SheetScaffold
        {
            Title = "Новый проект",
            CloseCommand = Ui.Do(model.DismissSheet),
            Width = 520,
            Height = 540,
            Footer = { cancel, submit },

            Content = Ui.Column(16,
                new FormField { Label = "Название", Content = name },
                new FormField { Label = "Описание", Content = description },
                new FormField
                {
                    Label = "Инструкции для модели",
                    Hint = "Эти правила получит каждый чат. Файлы и базы знаний можно добавить после создания проекта.",
                    Content = instructions
                },
                Ui.When(() => model.SheetError != null, Error))
        };

        // This local function is passed to Ui.When as a factory, and the error view it builds
        // reads SheetError through a lambda.
        Control Error() => Parts.InlineError(() => model.SheetError);
    }
}
