/*
 * Drives the workspace page, its files, diff, terminal and services tools, the services board and
 * the machines list through their UI models against a stub server session. After each action the
 * tests check the server's state as well as the model's. OpenAsync creates a workspace, activates
 * the section model, opens the workspace and loads its screen, and returns what the tests need.
 * Some tests write server state directly under the stub state's Gate lock to set up cases the API
 * can't produce. Several start a model call without awaiting it, to check that overlapping loads
 * end in the right state.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Projects;

namespace Zenvivia.Tests.Projects;

/// <summary>The workspace page with its tools, the services board and the machines through their models against
/// the stand-in.</summary>
public sealed class WorkspaceModelTests
{
    /// <summary>
    /// Returns the section model along with the screen, because some tests check the catalog or use
    /// the model's Hub after the screen is gone.
    /// </summary>
    private static async Task<(ProjectsModel Model, WorkspaceScreenModel Screen, string Id)> OpenAsync(ProjectsSession session)
    {
        var workspace = await session.Services.Code.CreateWorkspaceAsync(new WorkspaceForm("Сайт"));
        var model = session.Model();
        await model.ActivateAsync();
        model.Hub.OpenWorkspace(workspace.Id);
        var screen = Assert.IsType<WorkspaceScreenModel>(model.Screen);
        await screen.LoadAsync();
        return (model, screen, workspace.Id);
    }

    [Fact]
    public async Task WorkspacePageShowsChatsWithTheirLatestTaskAndResources()
    {
        await using var session = await ProjectsSession.StartAsync();
        var workspace = await session.Services.Code.CreateWorkspaceAsync(new WorkspaceForm("Задачи"));
        session.AddChat("c1", "Форма записи", null, workspace.Id);
        // Tasks are written straight into the stub's state under its Gate lock, the same lock
        // AddChat takes, so the server never reads half-written data.
        lock (session.Stub.State.Gate)
        {
            var data = session.Stub.State.Projects;
            // t2 is listed before t1, and t2 is the one expected as the chat's latest task, so the
            // latest is not simply the last entry in list order.
            data.Workspaces[workspace.Id].Tasks.Add(new JsonObject { ["id"] = "t2", ["chat_id"] = "c1", ["status"] = "done", ["changed_files"] = new JsonArray("a.ts", "b.ts") });
            data.Workspaces[workspace.Id].Tasks.Add(new JsonObject { ["id"] = "t1", ["chat_id"] = "c1", ["status"] = "failed" });
        }
        var model = session.Model();
        await model.ActivateAsync();
        model.Hub.OpenWorkspace(workspace.Id);
        var screen = Assert.IsType<WorkspaceScreenModel>(model.Screen);
        await screen.LoadAsync();

        Assert.Equal("c1", Assert.Single(screen.Chats).Id);
        Assert.Equal("t2", screen.LatestTasks["c1"].Id);
        // The summary gives t2's done status together with the count of its two changed_files.
        Assert.Equal("готово · 2 файла", WorkspaceRules.TaskSummary(screen.LatestTasks["c1"]));
        Assert.Equal(2, screen.Resources!.Toolsets.Count);
    }

    [Fact]
    public async Task SettingsSaveUnlessTheServerChangedThemAndTheEnvironmentStopsAndGoes()
    {
        await using var session = await ProjectsSession.StartAsync();
        var (model, screen, id) = await OpenAsync(session);
        // The branch is edited locally first, and then the server changes the same field, so the
        // save runs against settings the server no longer holds.
        screen.Edit(draft => draft with { RepoBranch = "feature" });
        await session.Services.Code.UpdateWorkspaceAsync(id, new WorkspacePatch { RepoBranch = "main" });
        // The save is refused: SettingsError is set and the server keeps "main", not the draft's
        // "feature".
        await screen.SaveSettingsAsync();
        Assert.NotNull(screen.SettingsError);
        Assert.Equal("main", (await session.Services.Code.WorkspaceAsync(id)).Workspace.RepoBranch);

        // ResetSettings drops the stale draft, so the next edit starts from the server's current
        // settings and its save is accepted.
        screen.ResetSettings();
        screen.Edit(draft => draft with { Instructions = "Пиши тесты" });
        await screen.SaveSettingsAsync();
        Assert.Equal("Пиши тесты", (await session.Services.Code.WorkspaceAsync(id)).Workspace.Instructions);

        // Stopping the machine leaves the workspace in the "hibernated" status.
        await screen.StopMachineAsync();
        Assert.Equal("hibernated", screen.Workspace!.Status);
        // Deleting the only workspace empties the server's list and returns the section model to
        // its catalog view.
        await screen.SubmitDeleteWorkspaceAsync();
        Assert.Empty(await session.Services.Code.WorkspacesAsync());
        Assert.True(model.IsCatalog);
    }

    [Fact]
    public async Task FileEditIsRefusedWhenTheFileChangedMeanwhile()
    {
        await using var session = await ProjectsSession.StartAsync();
        var (_, screen, id) = await OpenAsync(session);
        await session.Services.Code.WriteFileAsync(id, "src/app.ts", "let a = 1;\n");
        await session.Services.Code.WriteFileAsync(id, "src/old.ts", "old");
        var files = screen.Files;
        await files.LoadRootAsync();
        // A file chosen while another is still loading is read all the same.
        var first = files.SelectAsync("src/old.ts");
        await files.SelectAsync("src/app.ts");
        await first;
        Assert.Equal("let a = 1;\n", files.Text);

        await files.StartEditingAsync();
        files.EditText = "let a = 2;\n";
        // A new file waits behind the unsaved prompt instead of dropping the edit.
        files.PresentNewFile();
        files.NewFilePath = "src/new.ts";
        await files.CreateFileAsync();
        // The sheet holds the pending new path, while the selected file and its unsaved edit text
        // stay as they were.
        Assert.Equal(new FilesSheet.Unsaved("src/new.ts"), files.Sheet);
        Assert.Equal(("src/app.ts", "let a = 2;\n"), (files.SelectedPath, files.EditText));
        // The server's copy changes under the open edit, so SaveAsync returns false and sets
        // SaveError instead of overwriting "let a = 3;".
        await session.Services.Code.WriteFileAsync(id, "src/app.ts", "let a = 3;\n");
        Assert.False(await files.SaveAsync());
        Assert.NotNull(files.SaveError);

        // Cancelling, reloading and editing again picks up the server's current version, after
        // which the save is accepted and read back from the server.
        files.CancelEditing();
        await files.ReloadFileAsync();
        await files.StartEditingAsync();
        files.EditText = "let a = 4;\n";
        Assert.True(await files.SaveAsync());
        Assert.Equal("let a = 4;\n", (await session.Services.Code.ReadFileAsync(id, "src/app.ts", 0, 1000)).Text);
    }

    [Fact]
    public async Task FileSearchStopsAtItsCapsAndSaysSo()
    {
        await using var session = await ProjectsSession.StartAsync();
        var (_, screen, id) = await OpenAsync(session);
        lock (session.Stub.State.Gate)
        {
            var stored = session.Stub.State.Projects.Workspaces[id].Files;
            // 120 names match "note", more than SearchResultLimit, so the results stop at the cap
            // and SearchNote says that not every file was checked.
            for (var index = 0; index < 120; index++) stored[$"docs/note{index:000}.md"] = "todo: " + index;
            // A match under node_modules, which the content search below must leave out.
            stored["node_modules/pkg/todo.js"] = "todo";
        }
        var files = screen.Files;
        files.SearchQuery = "note";
        await files.SearchAsync();
        Assert.Equal(WorkspaceFilesModel.SearchResultLimit, files.SearchResults!.Count);
        Assert.Contains("проверены не все файлы", files.SearchNote);

        files.ResetSearch();
        files.SearchQuery = "todo";
        files.SearchesContent = true;
        await files.SearchAsync();
        Assert.Equal(WorkspaceFilesModel.SearchResultLimit, files.SearchResults!.Count);
        Assert.DoesNotContain(files.SearchResults, result => result.Path.StartsWith("node_modules", StringComparison.Ordinal));
    }

    [Fact]
    public async Task DiffTerminalAndServicesWorkOnTheWorkspacesFiles()
    {
        await using var session = await ProjectsSession.StartAsync();
        var (model, screen, id) = await OpenAsync(session);
        await session.Services.Code.WriteFileAsync(id, "package.json", "{\"scripts\":{\"dev\":\"vite\",\"test\":\"vitest\"}}");
        await session.Services.Code.WriteFileAsync(id, "docker-compose.yml", "services:\n  web:\n    image: nginx\n");

        await screen.Diff.LoadAsync();
        // The two new files appear as diff sections in path order, not in the order they were
        // written.
        Assert.Equal(["docker-compose.yml", "package.json"], screen.Diff.Sections.Select(section => section.Path));

        screen.Terminal.Command = "ls";
        await screen.Terminal.RunAsync();
        // ls runs in the workspace and prints both files, one per line, as a single terminal
        // entry.
        Assert.Equal("docker-compose.yml\npackage.json\n", Assert.Single(screen.Terminal.Entries).Result!.Stdout);
        await screen.Terminal.LoadScriptsAsync();
        // The scripts come from package.json's "scripts" keys, each offered as "npm run <name>".
        Assert.Equal(["npm run dev", "npm run test"], screen.Terminal.Scripts);

        // Starting brings up the one service defined in docker-compose.yml, which then reports
        // "running".
        await screen.Services.StartAsync();
        Assert.Equal("running", Assert.Single(screen.Services.Services).State);
        var logs = new ServiceLogsModel(id, model.Hub, "web");
        await logs.LoadAsync();
        Assert.Contains("web", logs.Text);
        // A log read for web is started unawaited and the service is switched to db meanwhile; the
        // text must end empty, as db's log, not web's from the earlier read.
        var reading = logs.LoadAsync();
        await logs.SelectServiceAsync("db");
        await reading;
        Assert.Equal("", logs.Text);
        var board = new ServicesBoardModel(model.Hub);
        await board.RefreshAsync();
        // The board shows one group holding one service.
        Assert.Single(Assert.Single(board.Groups).Services);
        await screen.Services.StopAsync();
        // Stopping leaves the service in the "exited" state.
        Assert.Equal("exited", Assert.Single(screen.Services.Services).State);
    }

    [Fact]
    public async Task MachineAddedOverSshIsWatchedUntilInstalledThenDeleted()
    {
        await using var session = await ProjectsSession.StartAsync();
        var model = session.Model();
        await model.ActivateAsync();
        var machines = new MachinesModel(model.Hub);
        machines.PresentAdd();
        machines.Draft = machines.Draft with { Name = "Офис", Host = "10.0.0.7", Password = "secret" };
        // Submitting the draft adds the runner on the server and closes the add sheet.
        await machines.SubmitAddAsync();
        var added = model.Hub.Runners.Single(runner => runner.Name == "Офис");
        Assert.Null(machines.Sheet);

        using var leave = new CancellationTokenSource();
        // The watch runs until its token is cancelled; Until polls every 25 ms, up to 200 times
        // (about five seconds), for the new runner to report online.
        var watch = machines.WatchInstallsAsync(leave.Token);
        await ProjectsSession.Until(() => machines.Runner(added.Id)!.Status == "online");
        // Cancelling and awaiting the watch ends it, so it is no longer running when the runner is
        // deleted.
        await leave.CancelAsync();
        await watch;

        // Deleting through the model removes the runner from the server's list.
        await machines.SubmitDeleteAsync(machines.Runner(added.Id)!);
        Assert.DoesNotContain(await session.Services.Code.RunnersAsync(), runner => runner.Id == added.Id);
    }
}
