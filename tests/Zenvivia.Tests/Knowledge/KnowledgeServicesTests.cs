/*
 * Tests KnowledgeServices directly, with no view models. Bases, files, collections, documents,
 * search and access each run against a fresh ApiSession, and every call is cancelled through the
 * xUnit test token. Each test creates what it later reads and checks the list, details or error
 * the API returns after each step. The RagTree sorting test builds its folders in memory and needs
 * no session.
 */
using System.Text;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Knowledge;

namespace Zenvivia.Tests.Knowledge;

/// <summary>The knowledge section's Core services against the stand-in.</summary>
public sealed class KnowledgeServicesTests
{
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    /// <summary>
    /// The content type is derived from the file name's extension.
    /// </summary>
    private static LocalFile Text(string name, string text) => new(name, FileFormat.ContentType(name), Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task ABaseIsCreatedListedAndDeleted()
    {
        await using var session = await ApiSession.StartAsync();
        var bases = KnowledgeServices.Over(session.Api).Bases;
        var created = await bases.CreateAsync("Регламенты", "Для отдела продаж", Token);
        // The listed base carries a CreatedAt filled in by the service.
        Assert.Contains(await bases.ListAsync(Token), b => b.Id == created.Id && b.Name == "Регламенты" && b.CreatedAt is not null);
        await bases.DeleteAsync(created.Id, Token);
        Assert.DoesNotContain(await bases.ListAsync(Token), b => b.Id == created.Id);
    }

    [Fact]
    public async Task AnUploadedFileJoinsTheBaseReadsBackAndIsRemoved()
    {
        await using var session = await ApiSession.StartAsync();
        var services = KnowledgeServices.Over(session.Api);
        var created = await services.Bases.CreateAsync("База", "", Token);
        var uploaded = await services.Files.UploadAsync(Text("план.txt", "Сроки релиза"), Token);
        Assert.Null(uploaded.ProcessingError);

        // AddFileAsync returns the base's updated details, including its files.
        var details = await services.Bases.AddFileAsync(created.Id, uploaded.Id, Token);
        var file = Assert.Single(details.Files);
        // The size is the UTF-8 byte count of the text (the u8 literal), not its character count.
        Assert.Equal(("план.txt", (long?)"Сроки релиза"u8.Length), (file.Name, file.Size));
        Assert.Equal("Сроки релиза", Encoding.UTF8.GetString(await services.Files.ContentAsync(uploaded.Id, Token)));

        // Removing the file from the base leaves no files in the details, but the upload itself
        // lives on until DeleteAsync.
        Assert.Empty((await services.Bases.RemoveFileAsync(created.Id, uploaded.Id, Token)).Files);
        await services.Files.DeleteAsync(uploaded.Id, Token);
        // Once the upload is deleted, reading its content throws ApiException.
        await Assert.ThrowsAsync<ApiException>(() => services.Files.ContentAsync(uploaded.Id, Token));
    }

    [Fact]
    public async Task AFileWithoutTextReportsItsProcessingErrorAndTheBaseRefusesIt()
    {
        await using var session = await ApiSession.StartAsync();
        var services = KnowledgeServices.Over(session.Api);
        var created = await services.Bases.CreateAsync("База", "", Token);
        var uploaded = await services.Files.UploadAsync(Text("пусто.txt", ""), Token);
        Assert.NotNull(uploaded.ProcessingError);
        var refused = await Assert.ThrowsAsync<ApiException>(() => services.Bases.AddFileAsync(created.Id, uploaded.Id, Token));
        // Describing the refusal gives the same text as the upload's processing error; the second
        // argument is the fallback text.
        Assert.Equal(uploaded.ProcessingError, KnowledgeErrorText.Describe(refused, "Не удалось добавить файл"));
    }

    [Fact]
    public async Task CollectionsFormATreeThatMovesAndDeletesWithItsSubtree()
    {
        await using var session = await ApiSession.StartAsync();
        var collections = KnowledgeServices.Over(session.Api).Collections;
        // The fifth argument is the parent id: the top-level folders pass an empty string there,
        // and alpha passes projects.Id.
        var projects = await collections.CreateAsync("Проекты", "", "personal", "", "", Token);
        var alpha = await collections.CreateAsync("Альфа", "", "", "", projects.Id, Token);
        var archive = await collections.CreateAsync("Архив", "", "personal", "", "", Token);

        var tree = RagTree.Build(await collections.ListAsync(RagContour.Personal, Token));
        Assert.Equal([alpha.Id], RagTree.Find(projects.Id, tree)!.Children.Select(child => child.Id));
        // Neither the folder itself, nor its own children, nor where it already sits is a target.
        Assert.DoesNotContain(RagTree.MoveTargets(tree, projects.Id), node => node.Id == alpha.Id || node.Id == projects.Id);

        // Moving projects carries alpha with it, giving archive → projects → alpha.
        await collections.MoveAsync(projects.Id, archive.Id, Token);
        tree = RagTree.Build(await collections.ListAsync(RagContour.Personal, Token));
        Assert.Equal(alpha.Id, RagTree.Find(archive.Id, tree)!.Children.Single().Children.Single().Id);
        Assert.DoesNotContain(tree, root => root.Id == projects.Id);

        // Deleting archive removes its whole subtree, not just the folder.
        await collections.DeleteAsync(archive.Id, Token);
        var left = await collections.ListAsync(RagContour.Personal, Token);
        Assert.DoesNotContain(left, c => c.Id == alpha.Id || c.Id == projects.Id || c.Id == archive.Id);
        // The deleted child is absent from the organisation contour as well.
        Assert.DoesNotContain(await collections.ListAsync(RagContour.Organization, Token), c => c.Id == alpha.Id);
    }

    [Fact]
    public void TranscriptDatesSortNewestFirstAndOtherNamesNaturally()
    {
        RagCollection Folder(string id, string name, string? parent = null) => new(id, name) { ParentId = parent };
        var tree = RagTree.Build([
            Folder("t", RagTree.TranscriptsName), Folder("d1", "2026-01-05", "t"), Folder("d2", "2026-03-01", "t"), Folder("x", "Разное", "t"),
            Folder("f10", "file10"), Folder("f2", "file2"),
        ]);
        // The transcripts root comes first, then file2 before file10, because the numbers in the
        // names are compared by value.
        Assert.Equal(["t", "f2", "f10"], tree.Select(node => node.Id));
        // Dated children come newest first (2026-03-01 before 2026-01-05), with the undated name
        // after them.
        Assert.Equal(["d2", "d1", "x"], RagTree.Find("t", tree)!.Children.Select(node => node.Id));
    }

    [Fact]
    public async Task DocumentsAreUploadedFoundByTheirTextAndDeleted()
    {
        await using var session = await ApiSession.StartAsync();
        var collections = KnowledgeServices.Over(session.Api).Collections;
        var notes = await collections.CreateAsync("Заметки по проекту", "", "personal", "", "", Token);
        var receipt = await collections.UploadDocumentAsync(notes.Id, Text("итоги.md", "Бюджет утверждён на второй квартал"), Token);
        Assert.Equal(notes.Id, receipt.CollectionId);
        var document = Assert.Single(await collections.DocumentsAsync(notes.Id, Token));
        Assert.Equal(("итоги.md", "md"), (document.Name, document.FileExtension));

        var hits = await collections.SearchAsync("бюджет квартал", [notes.Id], 50, Token);
        Assert.Equal(receipt.DocumentId, Assert.Single(hits).DocumentId);
        var tree = RagTree.Build(await collections.ListAsync(RagContour.Personal, Token));
        // Given the server hits, the filter keeps the notes root for the query.
        Assert.Equal([notes.Id], RagTree.Filter(tree, "бюджет", null, new RagSearchMatches(hits)).Select(node => node.Id));

        await collections.DeleteDocumentAsync(notes.Id, receipt.DocumentId, Token);
        Assert.Empty(await collections.DocumentsAsync(notes.Id, Token));
        // A deleted document is no longer found by search.
        Assert.Empty(await collections.SearchAsync("бюджет", [notes.Id], 50, Token));
    }

    [Fact]
    public async Task AccessIsGrantedInBatchesOfAtMostFiveHundredChangedAndRevoked()
    {
        await using var session = await ApiSession.StartAsync();
        var collections = KnowledgeServices.Over(session.Api).Collections;
        var folder = await collections.CreateAsync("Общая", "", "personal", "", "", Token);
        var candidates = await collections.AccessCandidatesAsync(folder.Id, Token);
        // The stand-in refuses a batch of more than 500 changes, so 1 200 go through only in parts.
        var changes = Enumerable.Range(0, 1200).Select(i => new RagGrantChange(RagSubjectType.User, candidates.Users[i % candidates.Users.Count].Id, RagGrantLevel.Reader)).ToList();
        var access = await collections.GrantAsync(folder.Id, changes, Token);
        Assert.Equal(candidates.Users.Count, access.Grants.Count);

        var team = candidates.Companies[0];
        access = await collections.GrantAsync(folder.Id, [new RagGrantChange(RagSubjectType.Company, team.Id, RagGrantLevel.Editor)], Token);
        // A company grant is labelled with the company's name.
        Assert.Equal((team.Name, RagGrantLevel.Editor), access.Grants.Where(g => g.SubjectId == team.Id).Select(g => (g.Label, g.Level)).Single());

        access = await collections.RevokeAsync(folder.Id, RagSubjectType.Company, team.Id, Token);
        Assert.DoesNotContain(access.Grants, g => g.SubjectId == team.Id);
        // The access returned by RevokeAsync matches a fresh read of the folder's access.
        Assert.Equal(access.Grants.Count, (await collections.AccessAsync(folder.Id, Token)).Grants.Count);
    }
}
