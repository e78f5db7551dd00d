/*
 * Runs the Projects section's models against a live session and checks the results in both the
 * models and the session's services. The flows covered are the catalog's create, rename, filter
 * and delete; a project page's merged chat history; starting a chat on a machine, which creates or
 * reuses a workspace and picks a free name; notice dismissal; settings autosave; file upload with
 * a failing file; sharing and revocation; and the sidebar tree and search. Each test first calls
 * ActivateAsync on the model, and screens call LoadAsync before they are used.
 */
using System.Text;
using Xunit;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Projects;

namespace Zenvivia.Tests.Projects;

/// <summary>The Projects section's catalogue and project page through its models against the stand-in.</summary>
public sealed class ProjectsModelTests
{
    [Fact]
    public async Task SectionLoadsAndTheCatalogCreatesRenamesAndDeletes()
    {
        await using var session = await ProjectsSession.StartAsync();
        var model = session.Model();
        // Activation loads the shared hub state, and the checks after it show that code features
        // are on and the default runner is listed.
        await model.ActivateAsync();
        Assert.True(model.Hub.IsCodeEnabled);
        Assert.Contains(model.Hub.Runners, runner => runner.Id == "default");

        model.PresentCreate();
        model.CreateDraft = new CreateDraft("Сайт клиники", "Запись к врачу");
        // A successful create switches the model's screen to the new project's page.
        await model.SubmitCreateAsync();
        var project = Assert.IsType<ProjectScreenModel>(model.Screen);
        model.Jump(new Destination.Catalog());
        var entry = Assert.Single(model.Catalog);

        model.PresentRename(entry);
        model.RenameText = "Сайт";
        await model.SubmitRenameAsync(entry);
        // A lowercase query matches the stored name "Сайт", so the catalog filter ignores case.
        model.Query = "сайт";
        Assert.Equal("Сайт", Assert.Single(model.VisibleCatalog).Name);

        await model.SubmitDeleteAsync(model.Catalog[0]);
        Assert.Empty(model.Catalog);
        // The delete is checked both in the model's list and on the server's project list.
        Assert.Empty(await session.Services.Projects.ListAsync());
        // The catalog entry points to the same project the create opened.
        Assert.Equal(project.ProjectId, entry.Reference.Id);
    }

    [Fact]
    public async Task ProjectHistoryMergesWorkspaceChatsAcrossPages()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("История", "", "");
        var workspace = await session.Services.Code.CreateWorkspaceAsync(new WorkspaceForm("Среда", project.Id));
        // 61 project chats get ascending timestamps from 1_800_000_000, and the workspace chat
        // below is later than all of them.
        for (var index = 0; index < 61; index++) session.AddChat("p" + index, "Чат " + index, project.Id, null, 1_800_000_000 + index);
        session.AddChat("w1", "В среде", null, workspace.Id, 1_900_000_000);
        var model = session.Model();
        await model.ActivateAsync();
        model.ShowProject(project.Id);
        var screen = Assert.IsType<ProjectScreenModel>(model.Screen);
        await screen.LoadAsync();

        // 61 project chats plus 1 workspace chat gives 62, so every page was read and merged.
        Assert.Equal(62, screen.Conversations.Count);
        // The workspace chat has the latest time, so it comes first and keeps its workspace id.
        Assert.Equal(("w1", workspace.Id), (screen.Conversations[0].Id, screen.Conversations[0].WorkspaceId));
        Assert.Null(screen.ChatsError);
    }

    [Fact]
    public async Task NewChatOnAMachineCreatesItsSandboxOnceAndReusesIt()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("Бот", "", "");
        var model = session.Model();
        var started = new List<ProjectChatContext>();
        model.OnNewChat = started.Add;
        await model.ActivateAsync();
        model.ShowProject(project.Id);
        var screen = Assert.IsType<ProjectScreenModel>(model.Screen);
        await screen.LoadAsync();

        // Both calls pick the default runner; the first creates a workspace for the project and
        // the second reuses it.
        await screen.StartChatAsync(screen.MachineOptions.First(option => option.Runner.Id == "default"));
        await screen.StartChatAsync(screen.MachineOptions.First(option => option.Runner.Id == "default"));

        var workspace = Assert.Single(await session.Services.Code.WorkspacesAsync());
        Assert.Equal(project.Id, workspace.Workspace.ProjectId);
        Assert.All(started, context => Assert.Equal((project.Id, workspace.Id), (context.ProjectId!, context.WorkspaceId!)));
        // Each start still raises OnNewChat once, and both times it carries the same project and
        // workspace.
        Assert.Equal(2, started.Count);
    }

    [Fact]
    public async Task NewSandboxTakesTheNextNameWhenItsNameIsTaken()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("Бот", "", "");
        var model = session.Model();
        await model.ActivateAsync();
        var runner = model.Hub.Runners.Single(item => item.Id == "default");
        // A workspace with no project is created first under the exact name the project's sandbox
        // would get, so that name is already taken.
        await session.Services.Code.CreateWorkspaceAsync(new WorkspaceForm(MachineRules.WorkspaceName(runner.Name, project.Name)));
        model.ShowProject(project.Id);
        var screen = Assert.IsType<ProjectScreenModel>(model.Screen);
        await screen.LoadAsync();

        await screen.StartChatAsync(screen.MachineOptions.First(option => option.Runner.Id == "default"));
        // The name clash is handled inside StartChatAsync and does not show up as a machine error.
        Assert.Null(screen.MachineError);
        var linked = Assert.Single(await session.Services.Code.WorkspacesAsync(), summary => summary.Workspace.ProjectId == project.Id);
        // The new sandbox takes the name with suffix 1, the next one after the taken name.
        Assert.Equal(MachineRules.WorkspaceName(runner.Name, project.Name, 1), linked.Workspace.Name);
    }

    [Fact]
    public async Task DismissingAnOlderToastLeavesTheNewerOne()
    {
        await using var session = await ProjectsSession.StartAsync();
        var hub = session.Model().Hub;
        // Both notices have the same text, so dismissing by Id is the only way to tell which one
        // goes.
        var first = new Notice("Файл удалён из проекта");
        var second = new Notice("Файл удалён из проекта");
        hub.Show(first);
        hub.Show(second);
        // Dismissing the older notice leaves the newer one showing; the hub clears only the notice
        // whose Id matches.
        hub.DismissNotice(first.Id);
        Assert.Same(second, hub.Notice);
        hub.DismissNotice(second.Id);
        Assert.Null(hub.Notice);
    }

    [Fact]
    public async Task SettingsSaveAsTypedAndFilesUploadAndProjectIsDeleted()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("Черновик", "", "");
        var model = session.Model();
        await model.ActivateAsync();
        model.ShowProject(project.Id);
        var screen = Assert.IsType<ProjectScreenModel>(model.Screen);
        await screen.LoadAsync();

        // Edit only changes the draft; saving happens on its own, so the test polls until the
        // screen is neither dirty nor saving.
        screen.Edit(draft => draft with { Name = "Договоры", UsesMemory = false });
        await ProjectsSession.Until(() => !screen.IsDirty && !screen.IsSaving);
        Assert.Equal(("Договоры", false), ((await session.Services.Projects.DetailAsync(project.Id)).Project.Name, screen.Project!.UsesMemory));

        // The first file reads as UTF-8 text, and the second throws when it is read.
        await screen.UploadAsync([new PickedFile("notes.md", () => Task.FromResult(Encoding.UTF8.GetBytes("# Итоги"))),
            new PickedFile("photo.exe", () => throw new InvalidOperationException("не читается"))]);
        // Only the file that could be read is attached, and the failing one does not stop the
        // upload.
        Assert.Equal("notes.md", Assert.Single(screen.Detail!.Files).Filename);
        // The failed file is reported as a warning notice, not as an error.
        Assert.Equal(StatusTone.Warning, model.Hub.Notice!.Tone);
        // The in-flight counter is back to 0 after both the successful and the failed file.
        Assert.Equal(0, screen.UploadsInFlight);

        await screen.SubmitDeleteProjectAsync();
        Assert.Empty(await session.Services.Projects.ListAsync());
        // Deleting from the project page returns the model to the catalog.
        Assert.True(model.IsCatalog);
    }

    [Fact]
    public async Task ProjectIsSharedWithChosenPeopleThenRevoked()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("Общий", "", "");
        var model = session.Model();
        await model.ActivateAsync();
        var share = new ShareModel(project.Id, project.Name, model.Hub);
        await share.LoadAsync();

        // ToggleAll selects every candidate that was loaded, and sharing grants each of them; here
        // that gives two grants.
        share.ToggleAll();
        await share.ShareAsync();
        Assert.Equal(2, share.Grants.Count);
        await share.RevokeAsync(share.Grants[0]);
        Assert.Single(await session.Services.Projects.AccessAsync(project.Id));
    }

    [Fact]
    public async Task SidebarTreeLoadsAWorkspacesChatsAndSearchListsProjects()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("Поиск", "по проектам", "");
        var workspace = await session.Services.Code.CreateWorkspaceAsync(new WorkspaceForm("Отдельная"));
        session.AddChat("w1", "В среде", null, workspace.Id);
        var model = session.Model();
        await model.ActivateAsync();

        // The workspace has no project, so it is listed in the catalog as a non-project entry.
        var entry = model.Catalog.Single(item => !item.IsProject);
        // Expanding the entry loads the workspace's chats into its branch of the tree.
        await model.Hub.Tree.ExpandAsync(entry);
        Assert.Equal("w1", Assert.Single(model.Hub.Tree.Branch(entry).Chats).Id);

        // Search returns only the project; the workspace created above is not among the results.
        var found = Assert.Single(await ProjectsModel.SearchItemsAsync(session.Services));
        Assert.Equal((project.Id, "Поиск"), (found.Id, found.Title));
    }
}
