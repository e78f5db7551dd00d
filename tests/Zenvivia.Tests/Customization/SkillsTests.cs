/*
 * Drives the skills service straight from session.Services.Skills, with no UI model in between,
 * covering upload, the file tree, edits, deletion with dependents and access grants. Zip builds
 * in-memory archives; it is internal, and the section tests reuse it for skills and plugins.
 */
using System.IO.Compression;
using System.Text;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>Skills through the Core service against the stand-in: upload, catalog, editor files, rename, sharing and delete.</summary>
public sealed class SkillsTests
{
    private const string Markdown = "---\nname: razbor\ndescription: Проверяет договор\n---\n\n# Разбор\n";

    /// <summary>
    /// Builds the archive on a MemoryStream. leaveOpen is true so that disposing the ZipArchive,
    /// which writes the archive's central directory, leaves the stream readable. ToArray runs only
    /// after that block, so the bytes form a complete archive. Each path is stored as given, with
    /// its text in UTF-8.
    /// </summary>
    internal static byte[] Zip(params (string Path, string Text)[] files)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (path, text) in files)
            {
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        return output.ToArray();
    }

    [Fact]
    public async Task UploadedSkillIsListedAndItsFilesFormATree()
    {
        await using var session = await CustomizationSession.StartAsync();
        var skills = session.Services.Skills;
        var skill = await skills.UploadAsync("razbor.zip", Zip(("razbor/SKILL.md", Markdown), ("razbor/scripts/run.py", "print(1)"), ("razbor/templates/a.md", "A")));
        // HasScripts is true because of the file under scripts/.
        Assert.True(skill.HasScripts);
        // A skill uploaded by the current user, with the current folders, resolves to the Personal
        // source.
        Assert.Equal(SkillSource.Personal, Assert.Single(await skills.ListAsync()).Source(session.UserId, await skills.FoldersAsync()));

        var content = await skills.ContentAsync(skill.Id);
        var tree = SkillFileNode.Tree(content.Files);
        // The tree strips the top-level folder and lists folders before files, and a child's path
        // is relative to the skill's root.
        Assert.Equal(["scripts", "templates", "SKILL.md"], tree.Select(node => node.Name));
        Assert.Equal("scripts/run.py", Assert.Single(tree[0].Children).Path);
        Assert.Equal("print(1)", await skills.FileTextAsync(skill.Id, "scripts/run.py"));

        using var archive = new ZipArchive(new MemoryStream(await skills.ArchiveAsync(skill.Id)));
        // The exported archive restores the top-level folder. The names are sorted ordinally, so
        // the assertion does not depend on entry order.
        Assert.Equal(["razbor/SKILL.md", "razbor/scripts/run.py", "razbor/templates/a.md"], archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task EditsReadBack()
    {
        await using var session = await CustomizationSession.StartAsync();
        var skills = session.Services.Skills;
        var skill = await skills.UploadAsync("SKILL.md", Encoding.UTF8.GetBytes(Markdown));
        // Each UpdateAsync call changes only the named argument and returns the updated skill.
        Assert.Equal("Договоры", (await skills.UpdateAsync(skill.Id, title: "Договоры")).Title);
        Assert.False((await skills.UpdateAsync(skill.Id, isEnabled: false)).IsEnabled);
        await skills.SaveSourceAsync(skill.Id, Markdown.Replace("Проверяет договор", "Ищет риски"));
        var content = await skills.ContentAsync(skill.Id);
        // The description comes from the saved markdown's front matter, while the display name
        // follows the title set through UpdateAsync.
        Assert.Equal(("Ищет риски", "Договоры"), (content.Description, content.DisplayName));
        Assert.Contains("Ищет риски", content.RawMarkdown);
    }

    [Fact]
    public async Task DeleteOfAUsedSkillReportsItsWorkflowsUntilDeactivated()
    {
        await using var session = await CustomizationSession.StartAsync();
        var skill = await session.Services.Skills.UploadAsync("SKILL.md", Encoding.UTF8.GetBytes(Markdown));
        var scenario = await session.Services.Workflows.CreateAsync("Проверка договоров", "");
        var detail = await session.Services.Workflows.DetailAsync(scenario.Id);
        // WithResources puts the skill's id into the node's "skills" resources, making the
        // scenario depend on the skill.
        var action = new WorkflowNode(new System.Text.Json.Nodes.JsonObject { ["id"] = "a", ["kind"] = "action", ["title"] = "Разбор", ["config"] = new System.Text.Json.Nodes.JsonObject { ["instruction"] = "Разбери" } })
            .WithResources("skills", [skill.Id]);
        await session.Services.Workflows.SaveGraphAsync(scenario.Id, detail.Version!.Graph!.Add(action), detail.Version.Id, false);

        // Without deactivation, deleting a skill in use is refused. FromError reads the dependent
        // workflows from the refusal, and it returns null for an error that carries no server
        // reply, such as a timeout.
        var refused = await Assert.ThrowsAsync<ApiException>(() => session.Services.Skills.DeleteAsync(skill.Id, deactivate: false));
        var dependents = SkillDependents.FromError(refused);
        Assert.Equal("Проверка договоров", Assert.Single(dependents!.Workflows).Name);
        Assert.Null(SkillDependents.FromError(new ApiException(ConnectionFailure.TimedOut)));

        // Deleting with deactivation succeeds and also removes the skill's id from the node's
        // resources.
        await session.Services.Skills.DeleteAsync(skill.Id, deactivate: true);
        Assert.Empty(await session.Services.Skills.ListAsync());
        Assert.Empty((await session.Services.Workflows.DetailAsync(scenario.Id)).Version!.Graph!.Node("a")!.Resources("skills"));
    }

    [Fact]
    public async Task AccessIsGrantedInABatchChangedAndRevoked()
    {
        await using var session = await CustomizationSession.StartAsync();
        var skill = await session.Services.Skills.UploadAsync("SKILL.md", Encoding.UTF8.GetBytes(Markdown));
        var access = session.Services.Access;
        var candidates = await access.CandidatesAsync(AccessResource.Skill, skill.Id);
        // Every candidate user gets reader access and the first team gets editor access. The three
        // resulting grants mean that two users were candidates.
        var granted = await access.GrantBatchAsync(
            [.. candidates.Users.Select(user => new AccessChange(AccessSubjectKind.User, user.Id, AccessLevel.Reader)),
             new AccessChange(AccessSubjectKind.Company, candidates.Teams[0].Id, AccessLevel.Editor)],
            AccessResource.Skill, skill.Id);
        Assert.Equal(3, granted.Grants.Count);
        // Granting again to a subject that already holds a grant changes its level instead of
        // adding a second grant.
        var changed = await access.GrantAsync(new AccessChange(AccessSubjectKind.User, "user-2", AccessLevel.Editor), AccessResource.Skill, skill.Id);
        Assert.Equal(AccessLevel.Editor, changed.Grants.Single(grant => grant.SubjectId == "user-2").Level);
        // Revoking the team leaves only the two user grants.
        var revoked = await access.RevokeAsync(AccessSubjectKind.Company, candidates.Teams[0].Id, AccessResource.Skill, skill.Id);
        Assert.Equal(["user-2", "user-3"], revoked.Grants.Select(grant => grant.SubjectId).Order());
    }
}
