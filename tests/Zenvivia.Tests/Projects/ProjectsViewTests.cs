/*
 * Opens the Projects section headless against a stub server session, walks every screen, tab and
 * sheet the models can present, and checks that Avalonia logged no binding warnings or errors. A
 * custom log sink gathers binding-area messages at Warning and above while the test runs. Settle
 * pumps the UI dispatcher between steps so bindings resolve before the next change. Setup seeds a
 * project, a workspace with files and started services, and a linked chat, so each page has data
 * to bind. The collection runs without parallelism.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Xunit;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Projects;

namespace Zenvivia.Tests.Projects;

/// <summary>Runs alone: opened while the chat area's voice-mode test runs, a headless view test makes that test miss
/// its played clips.</summary>
[CollectionDefinition(nameof(ProjectsViewTests), DisableParallelization = true)]
public sealed class ProjectsViewCollection;

/// <summary>The section, its sidebar, every page with each tab and every sheet opened headless on loaded models,
/// with no binding error logged.</summary>
[Collection(nameof(ProjectsViewTests))]
public sealed class ProjectsViewTests
{
    /// <summary>
    /// Collects Avalonia log messages; it is installed as Logger.Sink for the whole test and
    /// cleared at the end so later tests don't write into its list.
    /// </summary>
    private sealed class BindingLog : ILogSink
    {
        public List<string> Errors { get; } = [];

        /// <summary>
        /// Only warnings and errors from the binding area are enabled, so messages from layout or
        /// other areas never reach Errors.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Errors.Add(messageTemplate);

        /// <summary>
        /// The formatted values are appended after the raw template, so a failing assertion shows
        /// which property and source the message was about.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues) =>
            Errors.Add(messageTemplate + " " + string.Join(", ", propertyValues));
    }

    /// <summary>
    /// Gives asynchronous view work time to land: four rounds of running queued dispatcher jobs
    /// with a 10 ms pause between them, then one last run so work queued during the final pause is
    /// also processed before the caller moves on.
    /// </summary>
    private static async Task Settle()
    {
        for (var round = 0; round < 4; round++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task EveryPageTabAndSheetOpensWithoutBindingErrors()
    {
        var log = new BindingLog();
        // Set before the session starts, so binding messages raised during setup or window
        // creation are caught too.
        Logger.Sink = log;
        await using var session = await ProjectsSession.StartAsync();
        var services = session.Services;
        var project = await services.Projects.CreateAsync("Сайт", "Запись к врачу", "");
        var workspace = await services.Code.CreateWorkspaceAsync(new WorkspaceForm("Сайт · среда", project.Id));
        await services.Code.WriteFileAsync(workspace.Id, "src/app.ts", "let a = 1;\n");
        await services.Code.WriteFileAsync(workspace.Id, "docker-compose.yml", "services:\n  web:\n    image: nginx\n");
        await services.Code.StartServicesAsync(workspace.Id, null);
        // The chat is linked to both the project and the workspace, so the project's conversations
        // and the workspace's chats are not empty; later steps index [0] into both lists.
        session.AddChat("c1", "Форма", project.Id, workspace.Id);

        // waitsForever makes the model's sleeps never finish, so polling views started by showing
        // a screen don't keep refreshing during the walk.
        var model = session.Model(waitsForever: true);
        // The sidebar and the section share one model, so each change of Screen drives both views
        // at once.
        var window = new Window { Width = 1200, Height = 800, Content = new DockPanel
        {
            Children = { new ProjectsSidebarView { DataContext = model, Width = 260, [DockPanel.DockProperty] = Dock.Left }, new ProjectsSectionView { DataContext = model } },
        } };
        window.Show();
        await model.ActivateAsync();
        await Settle();

        var entry = model.Catalog.Single(item => item.IsProject);
        // Expanding the catalog entry loads its tree children, so the sidebar's nested items get
        // bound too.
        await model.Hub.Tree.ExpandAsync(entry);
        // Each sheet is presented, rendered, then dismissed before the next one, so only one sheet
        // is bound at a time.
        foreach (Action present in new Action[] { model.PresentCreate, () => model.PresentRename(entry), () => model.PresentDelete(entry), () => model.PresentShare(entry) })
        {
            present();
            await Settle();
            model.DismissSheet();
        }

        model.ShowProject(project.Id);
        var page = Assert.IsType<ProjectScreenModel>(model.Screen);
        await page.LoadAsync();
        // The upload gives the project a file, which PresentDelete(page.Detail!.Files[0]) below
        // needs.
        await page.UploadAsync(new PickedFile("notes.md", () => Task.FromResult(Encoding.UTF8.GetBytes("# Итоги"))));
        // Iterating the enum makes any tab added to it get covered without changing the test.
        foreach (var tab in Enum.GetValues<ProjectTab>())
        {
            page.Tab = tab;
            await Settle();
        }
        var conversation = page.Conversations[0];
        foreach (Action present in new Action[] { page.PresentInstructions, () => page.PresentDelete(page.Detail!.Files[0]),
                     () => page.PresentRename(conversation), () => page.PresentDelete(conversation), page.PresentDeleteProject, page.PresentShare, page.StartNewChat })
        {
            present();
            await Settle();
            page.DismissSheet();
        }

        model.Hub.OpenWorkspace(workspace.Id);
        var room = Assert.IsType<WorkspaceScreenModel>(model.Screen);
        await room.LoadAsync();
        foreach (var tab in Enum.GetValues<WorkspaceTab>())
        {
            room.Select(tab);
            await Settle();
        }
        // Selecting a file and loading its diff in the split layout binds the file viewer and the
        // split diff, which an empty selection would leave unrendered.
        await room.Files.SelectAsync("src/app.ts");
        await room.Diff.LoadAsync();
        room.Diff.IsSplit = true;
        room.Select(WorkspaceTab.Diff);
        await Settle();
        var chat = room.Chats[0];
        foreach (Action present in new Action[] { () => room.PresentRename(chat), () => room.PresentDelete(chat), room.PresentDeleteWorkspace,
                     () => room.Sheet = new WorkspaceSheet.DiscardSettings(null), room.Files.PresentNewFile, () => room.Files.Sheet = new FilesSheet.Unsaved("README.md") })
        {
            present();
            await Settle();
            room.DismissSheet();
            // Files keeps its own Sheet apart from the room's sheet, so both are cleared after
            // each step.
            room.Files.Sheet = null;
        }

        model.Jump(new Destination.Machines());
        var machines = Assert.IsType<MachinesModel>(model.Screen);
        // Indexing [0] requires the hub to list at least one runner after activation, or the test
        // throws here.
        var runner = model.Hub.Runners[0];
        foreach (Action present in new Action[] { machines.PresentAdd, () => machines.PresentDelete(runner), () => machines.PresentProvision(runner) })
        {
            present();
            await Settle();
            machines.DismissSheet();
        }

        model.Jump(new Destination.Services());
        var board = Assert.IsType<ServicesBoardModel>(model.Screen);
        await board.RefreshAsync();
        await Settle();
        // Groups[0] is expected to hold the "web" service started from the docker-compose file
        // written during setup.
        model.Hub.OpenService(board.Groups[0], "web");
        var detail = Assert.IsType<ServiceDetailModel>(model.Screen);
        foreach (var tab in Enum.GetValues<ServiceDetailTab>())
        {
            detail.Tab = tab;
            await Settle();
        }

        window.Close();
        // The sink is cleared before asserting, so a failing assertion doesn't leave the global
        // logger pointing at this test's list.
        Logger.Sink = null;
        Assert.Empty(log.Errors);
    }
}
