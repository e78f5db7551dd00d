/*
 * Headless Avalonia tests of the screen-control settings tab, the chat strip and the approval
 * card, all bound to a real ScreenWorkModel whose runtime runs over StandInDesktop. ModelAsync
 * builds that model with a temporary folder for policy and screenshots, a runtime with zero settle
 * time, and a catalog of the desktop's running programs, then configures it as allowed. Each test
 * opens a Window and executes commands the way a click would. It checks both the model and the
 * policy saved to disk, then shuts the model down, deletes the folder and requires that BindingLog
 * recorded nothing.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Xunit;
using Zenvivia.Core.Screen;
using Zenvivia.StubDesktop;
using Zenvivia.Tests.Knowledge;
using Zenvivia.Tests.Local;
using Zenvivia.UI.Local;
using Zenvivia.UI.Screen;

namespace Zenvivia.Tests.Screen;

/// <summary>The settings tab, the request card and the chat strip, opened headless on a live ScreenWorkModel over the stand-in desktop.</summary>
public sealed class ScreenSettingsViewTests
{
    /// <summary>
    /// Both open-chat providers return this chat id. Control turned on from the strip therefore
    /// applies to the chat that requests are later filed under.
    /// </summary>
    private const string Chat = "chat-1";

    /// <summary>The model as the program builds it, its parts made over the stand-in desktop the way ScreenLive makes them over Windows.</summary>
    private static async Task<ScreenWorkModel> ModelAsync(StandInDesktop desktop, string folder)
    {
        var outbox = new ScreenshotOutbox(folder, folder);
        // The factory gets the policy and journal from the model. It returns the runtime's
        // control, approvals and executor, a start callback, and the surface's stop as the model's
        // parts.
        var dependencies = new ScreenDependencies(
            (policy, journal) =>
            {
                var runtime = ScreenRuntime.Create(desktop.Systems(outbox), policy, journal, (_, _) => new StandInIndicator(), desktop,
                    configuration: new ScreenExecutorConfiguration { Settle = TimeSpan.Zero });
                return new ScreenParts(runtime.Control, runtime.Approvals, runtime.Executor, () => runtime.Start(), runtime.Surface.Stop);
            },
            new ScreenApplicationCatalog(
                () => [.. desktop.Programs.Where(program => program.IsRunning).Select(program => new ScreenApplication(program.BundleId, program.Name))],
                _ => null,
                () => Task.FromResult<ScreenApplication?>(null)));
        // The dispatcher argument runs each action inline, so anything the model posts happens
        // immediately on the test thread.
        var model = new ScreenWorkModel(dependencies, action => action());
        // Configuring with ScreenAccess.Allowed turns the model on, which is why the master switch
        // is expected to be checked as soon as the view opens.
        await model.ConfigureAsync(folder, new ScreenAccess.Allowed());
        return model;
    }

    /// <summary>
    /// Do-nothing folder picker and revealer, needed only because LocalWorkModel takes both.
    /// </summary>
    private sealed class Folders : IFolderPicker, IFolderRevealer
    {
        public Task<string?> PickFolderAsync(string message) => Task.FromResult<string?>(null);
        public void Reveal(string directory) { }
    }

    /// <summary>
    /// The name is assumed to exist; if it does not, the failure shows up as a
    /// NullReferenceException where the result is used.
    /// </summary>
    private static T Named<T>(Control view, string name) where T : Control => view.FindControl<T>(name)!;

    [AvaloniaFact]
    public async Task TheSettingsTabSwitchesAddsSetsTheLevelAndRemovesAProgram()
    {
        using var log = new BindingLog();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var model = await ModelAsync(new StandInDesktop(), folder);
        var view = new ScreenSettingsView { DataContext = ScreenSettingsViewModel.For(model) };
        var window = new Window { Content = view };
        window.Show();

        // The switch draws its knob on the right while on, on the left while off.
        HorizontalAlignment Knob() => Named<ToggleButton>(view, "MasterSwitch").GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().Single().HorizontalAlignment;
        Assert.True(Named<ToggleButton>(view, "MasterSwitch").IsChecked);
        Assert.Equal(HorizontalAlignment.Right, Knob());
        // The switch's command turns the model off, unchecks the switch, moves the knob to the
        // left and writes IsEnabled as false. A fresh ScreenPolicyStore reads that value back from
        // the folder.
        Named<ToggleButton>(view, "MasterSwitch").Command!.Execute(null);
        Assert.False(model.IsActive);
        Assert.False(Named<ToggleButton>(view, "MasterSwitch").IsChecked);
        Assert.Equal(HorizontalAlignment.Left, Knob());
        Assert.False(new ScreenPolicyStore(folder, true).Policy.IsEnabled);
        Named<ToggleButton>(view, "MasterSwitch").Command!.Execute(null);
        Assert.True(model.IsActive);
        Assert.True(Named<ToggleButton>(view, "MasterSwitch").IsChecked);
        // With no program granted, the empty-state text is visible.
        Assert.True(Named<TextBlock>(view, "EmptyText").IsEffectivelyVisible);

        // Add reveals the candidate list. Adding Блокнот grants notepad.exe at Act level without
        // any level being chosen.
        Named<Button>(view, "AddButton").Command!.Execute(null);
        Assert.True(Named<Button>(view, "DoneButton").IsEffectivelyVisible);
        var candidates = (IReadOnlyList<ScreenCandidateRowModel>)Named<ItemsControl>(view, "CandidateList").ItemsSource!;
        candidates.First(row => row.Candidate.Name == "Блокнот").AddCommand.Execute(null);
        var rows = (IReadOnlyList<ScreenAppRowModel>)Named<ItemsControl>(view, "AppList").ItemsSource!;
        Assert.Equal(("Блокнот", ScreenAccessLevel.Act), (rows.Single().Row.Name, rows.Single().Row.Level));

        // Choosing View updates both the model's grant and the saved policy. ItemsSource is read
        // again so the check sees the rows as they stand after the change, with exactly one option
        // selected.
        rows.Single().Levels.First(option => option.Level == ScreenAccessLevel.View).ChooseCommand.Execute(null);
        Assert.Equal(ScreenAccessLevel.View, model.Policy.Grant("notepad.exe")!.Level);
        rows = (IReadOnlyList<ScreenAppRowModel>)Named<ItemsControl>(view, "AppList").ItemsSource!;
        Assert.True(rows.Single().Levels.Single(option => option.IsSelected).Level == ScreenAccessLevel.View);
        Assert.Equal(ScreenAccessLevel.View, new ScreenPolicyStore(folder, true).Policy.Grant("notepad.exe")!.Level);

        // Removing the row empties the grants and brings back the empty-state text.
        rows.Single().RemoveCommand.Execute(null);
        Assert.Empty(model.Policy.Apps);
        Assert.True(Named<TextBlock>(view, "EmptyText").IsEffectivelyVisible);
        // The model is shut down before its folder is deleted. The final check covers binding
        // messages from the whole test.
        window.Close();
        await model.ShutDownAsync();
        Directory.Delete(folder, true);
        Assert.Empty(log.Messages);
    }

    [AvaloniaFact]
    public async Task TheStripTurnsControlOnInItsChatAndTheRequestCardAnswersThePerson()
    {
        using var log = new BindingLog();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var desktop = new StandInDesktop();
        var model = await ModelAsync(desktop, folder);
        // Refresh loads the running programs so that AddCandidate can grant notepad.exe, the
        // program the press below targets.
        model.Refresh();
        model.AddCandidate("notepad.exe");

        // A local session and a LocalWorkCoordinator are started because ScreenWorkCoordinator
        // takes the local work. The strip's mark is expected to carry this session's device id.
        await using var session = await LocalSession.StartAsync();
        var local = new LocalWorkModel(new Folders(), new Folders(), action => action());
        using var work = new LocalWorkCoordinator(local, () => new OpenChat { ChatId = Chat, IsStarted = true });
        await work.StartAsync(new Zenvivia.UI.App.LocalEnvironmentAdapter(session.Engine, action => action()), Path.Combine(session.Root, "ui"));
        using var coordinator = new ScreenWorkCoordinator(model, work, () => new OpenChat { ChatId = Chat, IsStarted = true });
        var strip = coordinator.Strip;
        var stripView = new ScreenStripControl { DataContext = strip };
        var window = new Window { Content = stripView };
        window.Show();
        Assert.True(Named<Button>(stripView, "AvailableButton").IsVisible);
        Assert.Equal(ScreenStripState.TurnOn, strip.ToggleTitle);
        // Toggling turns control on for the chat returned by the open-chat provider and changes
        // the strip's title.
        strip.ToggleCommand.Execute(null);
        Assert.True(model.IsOn(Chat));
        Assert.Equal(ScreenStripState.TitleOn, strip.Title);
        Assert.Equal(session.DeviceId, coordinator.Mark.DeviceId);
        var toSettings = 0;
        coordinator.SettingsRequested += () => toSettings++;
        strip.SettingsCommand.Execute(null);
        Assert.Equal(1, toSettings);

        // Actions go through model.Bridge with the chat id and a turn id. The describe result
        // supplies the reference for the delete element.
        var described = await model.Bridge.PerformAsync(new ScreenActionCall("call-1", "screen_describe",
            new JsonObject { ["window"] = "w" + desktop.WindowOf("notepad.exe").Id }, Chat) { TurnId = "turn-1" }, _ => Task.CompletedTask);
        Assert.True(described.Result.IsSuccess, described.Result.Error?.Message);
        // The press is left running, and the loop polls for up to two seconds until its approval
        // request appears under the chat.
        var pressing = model.Bridge.PerformAsync(new ScreenActionCall("call-2", "screen_press",
            new JsonObject { ["window"] = "w" + desktop.WindowOf("notepad.exe").Id, ["element"] = ScreenDesk.Ref(described.Result.Value!.AsObject(), "Удалить") }, Chat)
            { TurnId = "turn-1" }, _ => Task.CompletedTask);
        for (var wait = 0; wait < 200 && model.RequestsOf(Chat).Count == 0; wait++) await Task.Delay(10);
        var request = Assert.Single(model.RequestsOf(Chat));
        // The card's callback forwards the answer to model.Answer with the request id. Allowing it
        // lets the pending press finish, presses the element once and clears the chat's requests.
        var card = new ScreenRequestCard { DataContext = new ScreenRequestCardModel(request, allow => model.Answer(request.Id, allow)) };
        window.Content = card;
        Assert.Equal("Хочет нажать", Named<TextBlock>(card, "IntentText").Text);
        Named<Button>(card, "AllowButton").Command!.Execute(null);
        var outcome = await pressing;
        Assert.True(outcome.Result.IsSuccess, outcome.Result.Error?.Message);
        Assert.Equal(1, desktop.Element("notepad.exe", "Удалить файл").Presses);
        Assert.Empty(model.RequestsOf(Chat));

        window.Content = stripView;
        // Back on the strip, a second toggle turns control off for the chat again.
        strip.ToggleCommand.Execute(null);
        Assert.False(model.IsOn(Chat));
        Assert.Equal(ScreenStripState.TurnOn, strip.ToggleTitle);
        window.Close();
        await model.ShutDownAsync();
        Directory.Delete(folder, true);
        Assert.Empty(log.Messages);
    }
}
