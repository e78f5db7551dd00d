using Avalonia.Controls;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;
using static Zenvivia.UI.Projects.Parts;

namespace Zenvivia.UI.Projects;

// Шиты страницы среды: переименование и удаление чата, удаление среды, несохранённые настройки; у вкладки
// «Файлы» — новый файл и несохранённые правки. Значения шитов живут в моделях.
internal static class WorkspaceSheets
{
    public static Control Build(WorkspaceScreenModel model, WorkspaceSheet sheet) => sheet switch
    {
        WorkspaceSheet.RenameChat rename => RenameSheet(
            "Переименовать чат",
            "Название чата",
            () => model.ChatTitleText,
            value => model.ChatTitleText = value,
            () => model.SheetError,
            () => model.IsSubmitting,
            () => Ui.Guard(model.SubmitRenameAsync(rename.Chat)),
            model.DismissSheet),
        WorkspaceSheet.DeleteChat delete => ConfirmSheet(
            "Удаление чата",
            $"Удалить чат «{delete.Chat.Title}»? Переписка будет удалена без возможности восстановления.",
            () => Ui.Guard(model.SubmitDeleteAsync(delete.Chat)),
            model.DismissSheet,
            "Удалить",
            () => model.SheetError!,
            () => model.IsSubmitting),
        WorkspaceSheet.DeleteWorkspace => ConfirmSheet(
            "Удаление среды",
            $"Удалить рабочую среду «{model.Title}»? Её файлы, сервисы и история задач будут удалены.",
            () => Ui.Guard(model.SubmitDeleteWorkspaceAsync()),
            model.DismissSheet,
            "Удалить",
            () => model.SheetError!,
            () => model.IsSubmitting),
        WorkspaceSheet.DiscardSettings discard => ConfirmSheet(
            "Несохранённые настройки",
            "Изменения настроек среды не сохранены. Отменить их?",
            () => model.ConfirmDiscard(discard.Next),
            model.DismissSheet,
            "Отменить изменения"),
        _ => new Panel(),
    };

    public static Control Build(WorkspaceFilesModel model, FilesSheet sheet) => sheet switch
    {
        FilesSheet.NewFile => NewFile(model),
        FilesSheet.Unsaved unsaved => Unsaved(model, unsaved.Next),
        _ => new Panel(),
    };

    private static SheetScaffold NewFile(WorkspaceFilesModel model)
    {
        var cancel = Ui.Enabled(Ui.Button("Отмена", "secondary", model.DismissSheet), () => !model.IsCreating);
        var create = Ui.Enabled(Ui.Button("Создать", "primary", model.CreateFileAsync), () => model.CanCreateFile);
        create.IsDefault = true;
        return new SheetScaffold
        {
            Title = "Новый файл",
            Subtitle = "Путь от корня проекта, например src/app/notes.md. Каталог должен существовать.",
            CloseCommand = Ui.Do(model.DismissSheet),
            Width = 540D,
            Height = 460D,
            Footer = { cancel, create },
            Content = Ui.Column(12,
                new FormField
                {
                    Label = "Путь",
                    Content = Ui.OnSubmit(Ui.Bound(new TextInput(), () => model.NewFilePath, value => model.NewFilePath = value),
                        () => _ = Ui.Guard(model.CreateFileAsync())),
                },
                new FormField
                {
                    Label = "Содержимое",
                    Content = Ui.Area("Текст файла (можно оставить пустым)", 180,
                        () => model.NewFileText, value => model.NewFileText = value),
                },
                Ui.When(() => model.NewFileError is not null, () => InlineError(() => model.NewFileError))),
        };
    }

    private static SheetScaffold Unsaved(WorkspaceFilesModel model, string? next)
    {
        var discard = Ui.Enabled(Ui.Button("Не сохранять", "secondary", () => model.ResolveUnsavedAsync(next, saving: false)), () => !model.IsSaving);
        var save = Ui.Enabled(Ui.Button("Сохранить", "primary", () => model.ResolveUnsavedAsync(next, saving: true)), () => !model.IsSaving);
        save.IsDefault = true;
        return new SheetScaffold
        {
            Title = "Несохранённые правки",
            CloseCommand = Ui.Do(model.DismissSheet),
            Width = 460D,
            Footer = { discard, save },
            Content = Ui.Column(12, Paragraph(
                $"В файле «{model.SelectedPath}» есть несохранённые правки. Сохранить их перед тем, как "
                + (next is null ? "закрыть файл?" : $"открыть «{next}»?"), "Nk.Text")),
        };
    }
}
