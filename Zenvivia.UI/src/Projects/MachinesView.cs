/*
 * Builds the machines screen as a section page whose body is picked from five states derived from
 * the model, layered under a sheet host that follows the model's current sheet. The page's action
 * button, the state content and every runner row call back into the model through lambdas such as
 * PresentAdd, LoadAsync, CheckAsync, PresentDelete and PresentProvision. Each runner becomes a
 * list row whose trailing columns have fixed widths.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;
namespace Zenvivia.UI.Projects;
/// <summary>
/// The machines mode: the list, the loading/empty/error states, and the
/// bound banner. Acts on the model through stored commands only.
/// </summary>
internal static class MachinesView
{
    /// <summary>The machines screen, with its sheet hosts as overlay layers.</summary>
    public static Control Build(MachinesModel model)
    {
        ProjectsHub hub = model.Hub;
        SectionPage page = new SectionPage();
        page.Title = "Машины";
        page.BackCommand = Ui.Do(hub.Back);
        page.Actions.Add(Ui.Visible(Ui.Button("Добавить свою ВМ", "primary", model.PresentAdd), () => model.CanAdd));
        // Checks run in this order: disabled beats everything, then loading, then a load error,
        // then an empty list. For example, enabled, not loading, no error and zero runners gives
        // Empty.
        page.Content = Ui.Switch(() => model.IsEnabled ? !model.IsLoading ? model.LoadError is not null ? State.Error : model.Runners.Count == 0 ? State.Empty : State.List : State.Loading : State.Disabled, Content);
        Ui.Live(model.LoadAsync);
        Ui.Live(model.WatchInstallsAsync);
        // The sheet key is the current sheet's Id, and a null Sheet supplies null content.
        return Ui.Layers(page, Ui.Sheets(() => model.Sheet?.Id, () => model.Sheet is { } sheet ? MachinesSheets.Build(model, sheet) : null));
        Control Content(State state)
        {
            return state switch
            {
                State.Disabled => new EmptyState(){Symbol = "server.rack", Title = "НейроCode недоступен", Message = "Обратитесь к администратору, чтобы включить его."}, 
                State.Loading => new LoadingState(), 
                State.Error => Ui.With<ErrorState, string?>(new ErrorState(){RetryCommand = Ui.Do(model.LoadAsync)}, () => model.LoadError, (view, error) => {
                    // The error view's message is taken from model.LoadError.
                    view.Message = error;
                }), 
                State.Empty => Ui.With<EmptyState, bool>(new EmptyState(){Symbol = "server.rack", Title = "Нет доступных машин"}, () => model.CanAdd, (view, can) => {
                    // The hint to connect a machine appears only when the user can add one;
                    // otherwise the message is null.
                    view.Message = can ? "Подключите свою ВМ — на ней будут храниться файлы и выполняться команды." : null;
                }), 
                _ => new SectionScroll(){Content = Ui.Column(16, Ui.When(() => hub.Capabilities?.ExecutorWarning is not null, () => Parts.InlineFailure(() => hub.Capabilities?.ExecutorWarning, null)), Ui.Each(new RowGroup(), () => model.Runners, runner => runner.Id, runner => RunnerRow(model, runner)))}
            };
        }
    }
    /// <summary>One machine row — status, configuration, check, remove.</summary>
    private static ListRow RunnerRow(MachinesModel model, Runner runner)
    {
        // The subtitle is the kind label, followed by the problem text only if there is one,
        // joined with " · ".
        List<string> parts = [RunnerRules.KindLabel(runner.Kind)];
        string? problem = RunnerRules.Problem(runner);
        if (problem is not null)
        {
            parts.Add(problem);
        }
        (string configuration, string tooltip) = RunnerRules.Capacity(runner);
        ListRow row = new ListRow();
        row.Title  = runner.Name;
        row.Subtitle = string.Join(" · ", parts);
        row.Leading.Add(Parts.RowIcon("server.rack", 32));
        ListRow listRow = row;
        // The install badge appears only for managed runners whose provisioning is not "done". It
        // is red for "failed", accent for "running" and neutral otherwise, and clicking it opens
        // the provision log.
        if (runner.IsManaged && runner.ProvisionStatus != "done")
        {
            string install = RunnerRules.ProvisionStatusLabel(runner.ProvisionStatus);
            listRow.Trailing.Add(Ui.Named(Ui.Help(Ui.Classes(new Button(){Content = new Badge(){Text = install, Tone = runner.ProvisionStatus switch 
            {
                "failed" => KitTone.Danger, 
                "running" => KitTone.Accent, 
                _ => KitTone.Neutral
            }}, Command = Ui.Do(() => model.PresentProvision(runner))}, "plain"), "Журнал установки"), install + ". Журнал установки раннера " + runner.Name));
        }
        // Fixed widths of 112, 60, 54, 28 and 28 keep each column at the same offset from row to
        // row.
        listRow.Trailing.Add(new Panel(){Width = 112, Children = {Ui.Align(Ui.Row(6, new ToneDot(){Tone = StatusTones.ToKit(RunnerRules.StatusTone(runner.Status))}, Ui.OneLine(Ui.Text(RunnerRules.StatusLabel(runner.Status), "caption secondary"))), HorizontalAlignment.Left)}});
        listRow.Trailing.Add(new Panel(){Width = 60, Children = {Ui.Align(Ui.Named(Ui.Help(Parts.MetaLabel("square.grid.2x2", configuration), tooltip), tooltip), HorizontalAlignment.Left)}});
        listRow.Trailing.Add(new Panel(){Width = 54, Children = {new Badge(){Text = runner.IsShared ? "общий" : "мой", HorizontalAlignment = HorizontalAlignment.Left}}});
        // Checking is disabled while this runner's id is in CheckingIds or while its provisioning
        // is "running".
        Button check = Ui.Enabled(Ui.Named(Ui.Classes(new Button(){Command = Ui.Do(() => model.CheckAsync(runner))}, "secondary"), "Проверить раннер " + runner.Name), () => !model.CheckingIds.Contains(runner.Id) && runner.ProvisionStatus != "running");
        // The button label switches to the busy text while this runner's check is in progress.
        Ui.Watch(() => model.CheckingIds.Contains(runner.Id), (bool busy) => {
            check.Content = busy ? "Проверяем…" : "Проверить";
        });
        listRow.Trailing.Add(check);
        Panel remove = new Panel(){Width = 28};
        // Shared runners get no delete button, but the empty 28-wide panel still holds the column.
        if (!runner.IsShared)
        {
            remove.Children.Add(Ui.IconButton("trash", "Удалить раннер " + runner.Name, () => model.PresentDelete(runner)));
        }
        listRow.Trailing.Add(remove);
        Panel more = new Panel(){Width = 28};
        // Only managed runners get the action menu, whose single entry opens the install log;
        // others keep an empty spacer.
        if (runner.IsManaged)
        {
            more.Children.Add(Parts.ActionMenu("Действия для раннера " + runner.Name, [new MenuAction("Журнал установки", "clock", () => model.PresentProvision(runner), false, false)], "ellipsis"));
        }
        listRow.Trailing.Add(more);
        return listRow;
    }
    /// <summary>
    /// The value shown is chosen by the nested condition in Build, not by the order of these
    /// members.
    /// </summary>
    private enum State
    {
        Disabled,
        Loading,
        Error,
        Empty,
        List,
    }
}
