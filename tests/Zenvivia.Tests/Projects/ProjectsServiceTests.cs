/*
 * Calls each Projects service of a live session directly and checks the server's answers: project
 * create, update and delete; file upload, attach and detach; batch sharing, changes and
 * revocation; workspace name clashes, stop and delete; workspace files, diffs, compose services
 * and exec; runner setup over SSH; and chat rename, pin and delete. Each test starts its own
 * session and builds all of its data there, so no test depends on another.
 */
using System.Text;
using Xunit;
using Zenvivia.Core.Projects;

namespace Zenvivia.Tests.Projects;

/// <summary>The Projects services against the stand-in: projects, files, sharing, chats, workspaces and runners.</summary>
public sealed class ProjectsServiceTests
{
    [Fact]
    public async Task ProjectIsCreatedListedChangedAndDeleted()
    {
        await using var session = await ProjectsSession.StartAsync();
        var projects = session.Services.Projects;
        var project = await projects.CreateAsync("Договоры", "Шаблоны", "Отвечай кратко");
        Assert.Contains(await projects.ListAsync(), summary => summary.Id == project.Id && summary.AccessLevel == ProjectAccessLevel.Owner);

        // The name is sent with spaces around it and comes back trimmed, as detail.Project.Name
        // shows.
        var patch = ProjectSettingsDraft.From(project) with { Name = " Договоры 2026 ", KnowledgeIds = ["kb-faq"], WebSearch = false };
        await projects.UpdateAsync(project.Id, patch.Patch(project));
        var detail = await projects.DetailAsync(project.Id);
        Assert.Equal(("Договоры 2026", false), (detail.Project.Name, detail.Project.WebSearch));
        // The knowledge id sent with the patch comes back resolved to its knowledge entry's name.
        Assert.Equal("Вопросы клиентов", Assert.Single(detail.Knowledge).Name);

        await projects.DeleteAsync(project.Id);
        Assert.DoesNotContain(await projects.ListAsync(), summary => summary.Id == project.Id);
    }

    [Fact]
    public async Task UploadedFileIsAttachedReadAndDetached()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("Файлы", "", "");
        // "a,b\n1,2\n" is 8 ASCII characters, so the attached file's size should be 8.
        var bytes = Encoding.UTF8.GetBytes("a,b\n1,2\n");
        // The content type is derived from the file name.
        var uploaded = await session.Services.Files.UploadAsync("table.csv", Zenvivia.Core.ContentTypes.For("table.csv"), bytes);
        await session.Services.Projects.AttachFileAsync(project.Id, uploaded.Id);

        var file = Assert.Single((await session.Services.Projects.DetailAsync(project.Id)).Files);
        Assert.Equal(("table.csv", (long?)bytes.Length), (file.Filename, file.Size));
        Assert.Equal(bytes, await session.Services.Files.ContentAsync(file.Id));

        await session.Services.Projects.DetachFileAsync(project.Id, file.Id);
        Assert.Empty((await session.Services.Projects.DetailAsync(project.Id)).Files);
    }

    [Fact]
    public async Task ProjectIsSharedInABatchChangedAndRevoked()
    {
        await using var session = await ProjectsSession.StartAsync();
        var projects = session.Services.Projects;
        var project = await projects.CreateAsync("Общий", "", "");
        var candidates = await projects.AccessCandidatesAsync(project.Id);
        var user = candidates.Users[0];
        var team = candidates.Companies[0];

        var grants = await projects.GrantBatchAsync(project.Id, [
            new AccessChange(AccessSubjectType.User, user.Id, AccessGrantLevel.Reader),
            new AccessChange(AccessSubjectType.Company, team.Id, AccessGrantLevel.Editor)]);
        // The returned grants carry the subjects' display names in the order the changes were
        // sent.
        Assert.Equal([user.Name, team.Name], grants.Select(grant => grant.Label));

        grants = await projects.GrantAsync(project.Id, new AccessChange(AccessSubjectType.User, user.Id, AccessGrantLevel.Editor));
        // Granting again to a user who already has a grant changes that grant's level; after it
        // both grants are Editor.
        Assert.All(grants, grant => Assert.Equal(AccessGrantLevel.Editor, grant.Level));

        grants = await projects.RevokeAsync(project.Id, AccessSubjectType.Company, team.Id);
        Assert.Equal(AccessSubjectType.User, Assert.Single(grants).SubjectType);
    }

    [Fact]
    public async Task WorkspaceNameClashIsReportedByItsCode()
    {
        await using var session = await ProjectsSession.StartAsync();
        var code = session.Services.Code;
        var workspace = await code.CreateWorkspaceAsync(new WorkspaceForm("Сайт"));
        var clash = await Assert.ThrowsAsync<Zenvivia.Core.ApiException>(() => code.CreateWorkspaceAsync(new WorkspaceForm("Сайт")));
        // The second create with the same name fails with an ApiException whose failure code is
        // MachineRules.NameTakenCode.
        Assert.Equal(MachineRules.NameTakenCode, ProjectsFailures.FailureCode(clash));

        var stopped = await code.StopWorkspaceAsync(workspace.Id);
        // Stopping a workspace puts it in the hibernated status.
        Assert.Equal("hibernated", stopped.Status);
        await code.DeleteWorkspaceAsync(workspace.Id);
        Assert.DoesNotContain(await code.WorkspacesAsync(), summary => summary.Id == workspace.Id);
    }

    [Fact]
    public async Task WorkspaceFilesAreListedReadInPagesAndDiffed()
    {
        await using var session = await ProjectsSession.StartAsync();
        var code = session.Services.Code;
        var workspace = await code.CreateWorkspaceAsync(new WorkspaceForm("Код"));
        await code.WriteFileAsync(workspace.Id, "src/app.ts", "one\ntwo\n");
        await code.WriteFileAsync(workspace.Id, "README.md", "# Код\n");

        var root = await code.TreeAsync(workspace.Id, "");
        // The root listing returns the file README.md and the directory src, not the files inside
        // src.
        Assert.Equal(["README.md:file", "src:dir"], root.Entries.Select(entry => entry.Path + ":" + entry.Type));
        var page = await code.ReadFileAsync(workspace.Id, "src/app.ts", 0, 4);
        // Reading 4 characters from offset 0 returns "one\n", and NextOffset 4 is where the next
        // page starts.
        Assert.Equal(("one\n", 4), (page.Text, page.NextOffset));

        var diff = await code.DiffAsync(workspace.Id);
        var sections = DiffParser.Sections(diff.Diff, diff.Files);
        Assert.Equal(["README.md", "src/app.ts"], sections.Select(section => section.Path));
        // app.ts was written as two new lines, so its section counts 2 added and 0 removed.
        Assert.Equal((2, 0), (sections[1].Added, sections[1].Removed));
    }

    [Fact]
    public async Task ServicesComeUpFromTheComposeFileAndStop()
    {
        await using var session = await ProjectsSession.StartAsync();
        var code = session.Services.Code;
        var workspace = await code.CreateWorkspaceAsync(new WorkspaceForm("Сервисы"));
        await code.WriteFileAsync(workspace.Id, "docker-compose.yml", "services:\n  web:\n    image: nginx\n  db:\n    image: postgres\n");

        var services = await code.StartServicesAsync(workspace.Id, null);
        // Services come back in the order they are declared in the compose file.
        Assert.Equal(["web", "db"], services.Select(service => service.Service));
        Assert.Contains("web", await code.ServiceLogsAsync(workspace.Id, "web", 100));
        await code.StopServicesAsync(workspace.Id);
        // After the stop, every service reports the exited state.
        Assert.All(await code.ServicesAsync(workspace.Id), service => Assert.Equal("exited", service.State));

        var result = await code.ExecAsync(workspace.Id, "ls", "/work", 30);
        // ls in /work lists the workspace's files, and only the compose file was written there.
        Assert.Equal("docker-compose.yml\n", result.Stdout);
    }

    [Fact]
    public async Task MachineAddedOverSshIsInstalledThenDeleted()
    {
        await using var session = await ProjectsSession.StartAsync();
        var code = session.Services.Code;
        var draft = new RunnerDraft { Name = "Офис", Host = "10.0.0.5", Password = "secret" };
        var runner = await code.CreateRunnerAsync(draft.SshForm);
        Assert.Equal("running", runner.ProvisionStatus);
        while (runner.ProvisionStatus == "running") runner = await code.RunnerAsync(runner.Id);
        // When provisioning is done, the machine reports itself online.
        Assert.Equal(("done", "online"), (runner.ProvisionStatus, runner.Status));

        await code.DeleteRunnerAsync(runner.Id);
        Assert.DoesNotContain(await code.RunnersAsync(), item => item.Id == runner.Id);
    }

    [Fact]
    public async Task ChatIsRenamedPinnedAndDeleted()
    {
        await using var session = await ProjectsSession.StartAsync();
        var project = await session.Services.Projects.CreateAsync("Чаты", "", "");
        session.AddChat("c-1", "Черновик", project.Id, null);
        var chats = session.Services.Chats;
        await chats.RenameAsync("c-1", "Итог");
        // TogglePinAsync returns the new pinned state, which is true here because the chat started
        // unpinned.
        Assert.True(await chats.TogglePinAsync("c-1"));
        var chat = Assert.Single(await session.Services.Projects.ChatsAsync(project.Id, 1));
        Assert.Equal(("Итог", true), (chat.Title, chat.IsPinned));

        await chats.DeleteAsync("c-1");
        Assert.Empty(await session.Services.Projects.ChatsAsync(project.Id, 1));
    }
}
