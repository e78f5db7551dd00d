/*
 * Turns the model's current ProjectSheet case into a sheet control. The delete cases go through
 * ConfirmSheet, rename goes through RenameSheet, and sharing hands off to ShareSheet.Build. The
 * instructions and new-chat sheets are built here as SheetScaffold instances. Sheet text, error
 * and busy flags are read from and written to ProjectScreenModel through lambdas, so the controls
 * keep no values of their own. The shown close and cancel buttons all call model.DismissSheet.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Data;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;
using static Zenvivia.UI.Projects.Parts;

namespace Zenvivia.UI.Projects;

// Шиты страницы проекта: инструкции, удаление, переименование, новый чат. Все поля привязаны к модели напрямую –
// значения шита живут в ProjectScreenModel.
internal static class ProjectSheets
{
    /// <summary>
    /// Picks the sheet from the ProjectSheet case; any case not matched below yields an empty
    /// Panel.
    /// </summary>
    public static Control Build(ProjectScreenModel model, ProjectSheet sheet)
    {
        // DeleteFile, RenameChat, DeleteChat and Share carry their target, either a file, a
        // conversation or a share model, which is bound into the submit lambda.
        return sheet switch
        {
            ProjectSheet.Instructions => Instructions(model),
            ProjectSheet.DeleteFile delete => ConfirmSheet(
                "Удаление файла",
                $"Удалить «{delete.File.Filename}» из проекта? Файл будет удалён безвозвратно, если он не используется в базах знаний и других проектах.",
                () => Ui.Guard(model.SubmitDeleteAsync(delete.File)),
                model.DismissSheet,
                "Удалить",
                () => model.SheetError,
                () => model.IsSubmitting),
            ProjectSheet.RenameChat rename => RenameSheet(
                "Переименовать чат",
                "Название чата",
                () => model.ChatTitleText,
                value => model.ChatTitleText = value,
                () => model.SheetError,
                () => model.IsSubmitting,
                () => Ui.Guard(model.SubmitRenameAsync(rename.Conversation)),
                model.DismissSheet),
            ProjectSheet.DeleteChat delete => ConfirmSheet(
                "Удаление чата",
                $"Удалить чат «{delete.Conversation.Chat.Title}»? Переписка будет удалена без возможности восстановления.",
                () => Ui.Guard(model.SubmitDeleteAsync(delete.Conversation)),
                model.DismissSheet,
                "Удалить",
                () => model.SheetError,
                () => model.IsSubmitting),
            ProjectSheet.DeleteProject => ConfirmSheet(
                "Удаление проекта",
                $"Удалить проект «{model.Title}»? Файлы проекта будут удалены, чаты останутся в общем списке.",
                () => Ui.Guard(model.SubmitDeleteProjectAsync()),
                model.DismissSheet,
                "Удалить",
                () => model.SheetError,
                () => model.IsSubmitting),
            ProjectSheet.Share share => ShareSheet.Build(share.Model, model.DismissSheet),
            ProjectSheet.NewChat => NewChat(model),
            _ => new Panel()
        };
    }

    public static SheetScaffold Instructions(ProjectScreenModel model)
    {
        // Both buttons get a predicate that is false while model.IsSubmitting is true, so a save
        // cannot be started twice.
        Button cancel = Ui.Enabled(Ui.Button("Отмена", "secondary", model.DismissSheet), () => !model.IsSubmitting);
        Button save = Ui.Enabled(Ui.Button("Сохранить", "primary", model.SubmitInstructionsAsync), () => !model.IsSubmitting);
        // As the default button, Save also answers the Enter key.
        save.IsDefault = true;

        SheetScaffold sheet = new()
        {
            Title = "Инструкции проекта",
            Subtitle = "Опишите, как отвечать в этом проекте: роль, стиль и важные ограничения.",
            CloseCommand = Ui.Do(model.DismissSheet),
            Width = 520,
            Height = 420
        };
        sheet.Footer.Add(cancel);
        sheet.Footer.Add(save);
        // Every edit passes through ProjectsText.Prefix with ProjectRules.InstructionsLimit before
        // it is stored on the model. The error line is added only while SheetError is non-null.
        sheet.Content = Ui.Column(12,
            Ui.Area("Что модель должна знать и как отвечать в этом проекте: роль, стиль, ограничения, важный контекст",
                200,
                () => model.InstructionsText,
                value => model.InstructionsText = ProjectsText.Prefix(value, ProjectRules.InstructionsLimit)),
            Ui.When(() => model.SheetError != null, () => InlineError(() => model.SheetError)));
        return sheet;
    }

    public static SheetScaffold NewChat(ProjectScreenModel model)
    {
        ProjectsHub hub = model.Hub;

        // Refresh is gated on neither runners loading nor a machine being prepared.
        IconButton refresh = Ui.Enabled(
            Ui.IconButton("arrow.clockwise", "Обновить список машин", hub.ReloadMachinesAsync),
            () => !hub.IsLoadingRunners && !model.IsPreparingMachine);

        // A null entry is put before the options and stands for the chat without a machine. For
        // options with ids a and b, the keys are "without-machine", "a" and "b". The whole list is
        // gated on no machine being prepared.
        Control list = Ui.Enabled(Ui.Each<RowGroup, MachineOption?>(
            new RowGroup(),
            () => [null, .. model.MachineOptions],
            option => option?.Id ?? "without-machine",
            option => option == null ? WithoutMachine(model) : MachineRow(model, option)), () => !model.IsPreparingMachine);

        // Priority: loading is shown only while there are no options yet, then the runners error,
        // then the empty state. Example: loading with three options already present falls through
        // to the error check, or else to None, which yields null and no hint.
        Decorator? machinesMessage = Ui.Switch(() => hub.IsLoadingRunners && model.MachineOptions.Count == 0
                ? MachinesNote.Loading
                : hub.RunnersError != null
                    ? MachinesNote.Error
                    : model.MachineOptions.Count == 0
                        ? MachinesNote.Empty
                        : MachinesNote.None,
            state => state switch
            {
                MachinesNote.Loading => HintText("Загружаем машины…"),
                MachinesNote.Error => HintText(() => hub.RunnersError),
                MachinesNote.Empty => HintText("Нет доступных машин"),
                _ => null
            });

        SheetScaffold sheet = new()
        {
            Title = "Новый чат",
            Subtitle = "Выберите, где будет идти работа. Машину можно сменить только в новом чате.",
            CloseCommand = Ui.Do(model.DismissSheet),
            Width = 540,
            Height = 520
        };
        // The sheet is dismissed before the machines screen is opened.
        sheet.Footer.Add(Ui.Button("Управление машинами", "secondary", () =>
        {
            model.DismissSheet();
            hub.OpenMachines();
        }));
        sheet.Footer.Add(Ui.Button("Закрыть", "secondary", model.DismissSheet));
        sheet.Content = Ui.Column(12,
            Ui.Spread(GroupLabel("Рабочая машина"), refresh),
            list,
            machinesMessage,
            Ui.When(() => model.IsPreparingMachine, () => Ui.Spread(
                BusyLabel("Подключаем машину…"),
                Ui.Button("Отмена", "secondary", model.CancelMachinePreparation))),
            Ui.When(() => model.MachineError != null, () => InlineError(() => model.MachineError)));
        return sheet;
    }

    private static Control Chevron() => Ui.Icon("chevron.right", 13, "Nk.TextTertiary");

    private static ListRow WithoutMachine(ProjectScreenModel model)
    {
        ListRow row = new()
        {
            Title = "Без машины",
            Subtitle = "Обычный чат проекта: инструкции, файлы и базы знаний",
            Command = Ui.Do(model.StartChatWithoutMachine)
        };
        row.Leading.Add(RowIcon("bubble.left", 32));
        row.Trailing.Add(Chevron());
        return row;
    }

    private static ListRow MachineRow(ProjectScreenModel model, MachineOption option)
    {
        // Subtitle parts are joined with " · ", giving for example "Среда: Name · hint". The
        // workspace part is added only when ShowsWorkspaceName is true and a Workspace is present.
        List<string> subtitle = [];
        if (option is { ShowsWorkspaceName: true, Workspace: Workspace workspace })
        {
            subtitle.Add($"Среда: {workspace.Name}");
        }
        subtitle.Add(option.Hint);

        (string title, string badge) = option.Title;
        // An option is available only when DisabledReason is null. Unavailable rows get no
        // command, opacity 0.55 and no chevron.
        bool available = option.DisabledReason == null;
        ListRow row = new()
        {
            Title = title,
            Subtitle = string.Join(" · ", subtitle),
            Command = available ? Ui.Do(() => model.StartChatAsync(option)) : null,
            Opacity = available ? 1 : 0.55
        };
        // The icon shows the runner status and is a laptop when IsComputer is true, otherwise a
        // server rack.
        row.Leading.Add(RunnerIcon(option.Runner!.Status, option.IsComputer ? "laptopcomputer" : "server.rack", 32));
        // An empty badge string adds no badge.
        if (badge.Length > 0)
        {
            row.Trailing.Add(new Badge { Text = badge });
        }
        if (available)
        {
            row.Trailing.Add(Chevron());
        }
        return row;
    }

    /// <summary>
    /// Which hint the machine list shows under it; None renders nothing.
    /// </summary>
    private enum MachinesNote { None, Loading, Error, Empty }
}
