/*
 * Runs the agents UI on Avalonia's headless test platform against a real model backed by the
 * in-process server. It checks the select field, the section page and sidebar, and every sheet
 * opening over them. An ILogSink swapped in for the run collects binding and property warnings, so
 * the long fact fails at its end if any appeared. Until polls while pumping the UI dispatcher,
 * because model loads finish asynchronously and views only update when queued jobs run.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Agents;
using Zenvivia.UI.Kit;

namespace Zenvivia.Tests.Agents;

/// <summary>The section and its sidebar opened headless on a loaded model, every sheet opened over it.</summary>
public sealed class AgentsViewTests
{
    /// <summary>Binding and property errors Avalonia logs while the views run.</summary>
    private sealed class Errors : ILogSink
    {
        public List<string> Lines { get; } = [];
        /// <summary>
        /// Only warnings and above, and only from the binding and property areas, are collected.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area is LogArea.Binding or LogArea.Property;
        /// <summary>
        /// Only the message template is kept, not its values; that is enough to show which warning
        /// fired.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string template) => Lines.Add(template);
        public void Log(LogEventLevel level, string area, object? source, string template, params object?[] values) => Lines.Add(template);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 25 ms intervals, about five seconds in all. After each wait it
        // runs the queued UI jobs so bindings catch up with the model.
        for (var tries = 0; !done(); tries++)
        {
            Assert.True(tries < 200, "the model did not get there");
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        // One more pass after success applies view updates triggered by the final state before the
        // caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The titles of the sheets on screen, or null when none is.</summary>
    private static string? OpenSheet(Window window) =>
        string.Join(" | ", window.GetVisualDescendants().OfType<SheetScaffold>().Where(sheet => sheet.IsEffectivelyVisible).Select(sheet => sheet.Title)) is { Length: > 0 } titles ? titles : null;

    [AvaloniaFact]
    public void ASelectFieldShowsTheChosenLabelInItsClosedBox()
    {
        var live = new Live();
        SelectOption[] options = [new("daily", "Каждый день"), new("weekly", "Каждую неделю", "по понедельникам")];
        var box = (ComboBox)SelectFields.Select(live, () => options, () => "weekly", _ => { }, "Повторять", "Выберите");
        var window = new Window { Content = box };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // Only the chosen option's label is visible in the closed box; its detail text and the
        // placeholder are not.
        var shown = box.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text);
        Assert.Equal(["Каждую неделю"], shown);
        // Its list opens again on other options, which recycles the items.
        box.IsDropDownOpen = true;
        Dispatcher.UIThread.RunJobs();
        box.IsDropDownOpen = false;
        // The options lambda captures this local, so reassigning it changes what the field reads
        // on its next update.
        options = [options[1]];
        live.Update();
        box.IsDropDownOpen = true;
        Dispatcher.UIThread.RunJobs();
        window.Close();
    }

    [AvaloniaFact]
    public async Task SectionAndSidebarOpenOnALoadedModelAndEverySheetOpensOverThem()
    {
        var errors = new Errors();
        // The previous sink is kept so it can be put back after the run.
        var sink = Logger.Sink;
        Logger.Sink = errors;
        await using var session = await ApiSession.StartAsync();
        var id = (await new AgentsApi(session.Api).CreateAsync(AgentFormRules.CreateForm("Юрист", "", "", "auto", false))).Id;
        // The delay function waits forever until cancelled, so anything the model delays through
        // it never completes during the test.
        using var model = new AgentsModel(AgentsServices.Over(session.Api), (_, cancellation) => Task.Delay(-1, cancellation));
        await model.ActivateAsync();
        var window = new Window { Width = 1200, Height = 900, Content = new DockPanel { Children = { new AgentsSidebarView { DataContext = model, Width = 260 }.Dock(Dock.Left), new AgentsSectionView { DataContext = model } } } };
        window.Show();
        // The sidebar lists the agent created above once the model has loaded it.
        await Until(() => window.GetVisualDescendants().OfType<SidebarItem>().Any(item => item.Title == "Юрист"));
        Assert.IsType<WindowDesktop>(model.Desktop);
        Assert.Contains(window.GetVisualDescendants().OfType<SectionPage>(), page => page.Title == "Агенты");

        model.StartCreating();
        await Until(() => OpenSheet(window) is not null);
        // Clearing Creation must close the create sheet.
        model.Creation = null;
        await Until(() => OpenSheet(window) is null);

        model.ShowAgentSettings(id);
        await Until(() => model.Settings?.State.Kind == LoadKind.Loaded);
        var settings = model.Settings!;
        // Every settings sheet kind is opened in turn; each only has to render some sheet for the
        // loop to move on.
        foreach (var kind in Enum.GetValues<SettingsSheetKind>())
        {
            settings.Sheet = new SettingsSheet(kind);
            await Until(() => OpenSheet(window) is not null);
        }
        settings.Sheet = null;

        settings.Select(SettingsTab.Triggers);
        await Until(() => settings.Triggers.State.Kind == LoadKind.Loaded);
        // Single requires the new agent to come with exactly one trigger.
        settings.Triggers.Configure(settings.Triggers.List.Single());
        await Until(() => OpenSheet(window) == "Настройки триггера");
        var form = settings.Triggers.Form!;
        form.Sheet = new TriggerSheet(TriggerSheetKind.DisconnectBot);
        // Sheets stack, so the bot sheet opens over the trigger form and both titles appear in
        // visual order.
        await Until(() => OpenSheet(window) == "Настройки триггера | Отключение бота");
        // Closing the form removes both sheets.
        form.Close();
        await Until(() => OpenSheet(window) is null);

        settings.Select(SettingsTab.Runs);
        await Until(() => settings.Runs.State.Kind == LoadKind.Loaded);
        model.Context.Notify("Агент сохранён");
        await Until(() => window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Агент сохранён" && text.IsEffectivelyVisible));
        // Showing the agent's home page after settings must still reach the loaded state.
        model.ShowAgent(id);
        await Until(() => model.Home?.State == HomeState.Loaded);

        window.Close();
        // The logger is restored before the assertion, so a failure here still leaves it as it was
        // found.
        Logger.Sink = sink;
        Assert.Empty(errors.Lines);
    }
}
