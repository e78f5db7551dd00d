/*
 * End-to-end tests of the knowledge section's view models. Each test starts an ApiSession, builds
 * a KnowledgeModel over KnowledgeServices for that session's API and activates it. It then drives
 * the bases list, an opened base, the collection tree, search and folder access as the views
 * would. Panels replaces the file dialogs by handing back preset items and keeping what was saved
 * or opened. The model's sleep delegate finishes at once unless a test passes its own; the search
 * test does, to hold the search pause until it releases it.
 */
using Avalonia.Headless.XUnit;
using System.Text;
using Xunit;
using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Knowledge;

namespace Zenvivia.Tests.Knowledge;

/// <summary>The knowledge section's models over the real services against the stand-in.</summary>
public sealed class KnowledgeModelTests
{
    /// <summary>File panels that hand back chosen items and keep what was saved or opened.</summary>
    private sealed class Panels : IKnowledgeFilePanels
    {
        /// <summary>
        /// Tests set this before each choose call; it is returned as is, whatever extensions are
        /// asked for.
        /// </summary>
        public IReadOnlyList<LocalItem> Chosen { get; set; } = [];
        public byte[]? Saved { get; private set; }
        public string? Opened { get; private set; }

        public Task<IReadOnlyList<LocalItem>> ChooseFilesAsync(IReadOnlyList<string> extensions) => Task.FromResult(Chosen);

        /// <summary>
        /// Returns a destination whose write callback stores the bytes in Saved and completes at
        /// once.
        /// </summary>
        public Task<LocalDestination?> ChooseDestinationAsync(string fileName) =>
            Task.FromResult<LocalDestination?>(new LocalDestination(fileName, (data, _) => { Saved = data; return Task.CompletedTask; }));

        public Task<bool> OpenAsync(string path)
        {
            // Reads the file the model opens as text, so a preview can be compared with the
            // uploaded content.
            Opened = File.ReadAllText(path);
            return Task.FromResult(true);
        }
    }

    /// <summary>Waits until the documents the tree reads on its own have landed.</summary>
    private static async Task SettledAsync(RagCollectionsModel collections)
    {
        // Polls every 20 ms, at most 100 times (about two seconds), then returns whether or not
        // loading has finished.
        for (var wait = 0; wait < 100 && collections.LoadingDocuments.Count > 0; wait++) await Task.Delay(20);
    }

    /// <summary>
    /// The item's bytes are the UTF-8 encoding of the text, produced only when the model asks for
    /// them.
    /// </summary>
    private static LocalItem Item(string name, string text) => new(name, _ => Task.FromResult(Encoding.UTF8.GetBytes(text)));

    private static (KnowledgeModel Model, Panels Panels) Section(ApiSession session, Func<TimeSpan, CancellationToken, Task>? sleep = null)
    {
        var panels = new Panels();
        // The default sleep completes at once, so any delay the model requests costs no time.
        return (new KnowledgeModel(KnowledgeServices.Over(session.Api), sleep ?? ((_, _) => Task.CompletedTask), filePanels: panels), panels);
    }

    [AvaloniaFact]
    public async Task TheSectionLoadsBasesAndSwitchesToTheCollectionTree()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        await model.ActivateAsync();
        Assert.True(model.Bases.Phase.IsLoaded);
        await model.SelectAsync(KnowledgeArea.Collections);
        Assert.True(model.IsCollections);
        // The tree has a root named RagTree.TranscriptsName even though this test created no
        // folders.
        Assert.Contains(model.Collections.Roots, root => root.Collection.Name == RagTree.TranscriptsName);
        Assert.True(model.ShowsContours);
    }

    [AvaloniaFact]
    public async Task BasesAreCreatedFilteredSortedAndDeleted()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        await model.ActivateAsync();
        foreach (var name in new[] { "Юристы", "Бухгалтерия" })
        {
            // A fresh Create sheet is put up before each base, as the view would do.
            model.Bases.Sheet = new BasesSheet.Create();
            Assert.True(await model.Bases.CreateAsync(name, "Документы отдела"));
        }
        // Sorting by name puts the second-created base first.
        model.Bases.ToggleSort(BasesSortColumn.Name);
        Assert.Equal(["Бухгалтерия", "Юристы"], model.Bases.VisibleBases.Select(b => b.Name));
        // The query matches "Юристы" despite the difference in case.
        model.Bases.Query = "юрист";
        var lawyers = Assert.Single(model.Bases.VisibleBases);
        // The sidebar still lists both bases, so the query filters only VisibleBases.
        Assert.Equal(2, model.SidebarBases.Count);

        model.Bases.Sheet = new BasesSheet.Delete(lawyers);
        // Confirming deletes the base named by the Delete sheet and closes the sheet.
        await model.Bases.ConfirmDeleteAsync();
        Assert.Null(model.Bases.Sheet);
        Assert.DoesNotContain(model.Bases.Bases, b => b.Id == lawyers.Id);
    }

    [AvaloniaFact]
    public async Task FilesUploadThroughIndexingIntoTheBaseArePreviewedSavedAndRemoved()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, panels) = Section(session);
        await model.ActivateAsync();
        model.Bases.Sheet = new BasesSheet.Create();
        await model.Bases.CreateAsync("Регламенты", "");
        await model.Bases.OpenAsync(model.Bases.Bases.Single());
        var files = model.OpenedBase!;

        var notices = new List<string>();
        model.Notices.PropertyChanged += (_, _) => { if (model.Notices.Current is { } notice) notices.Add(notice.Text); };
        var stages = new List<KnowledgeUploadStage>();
        // On every property change, records each upload stage the first time any upload shows it,
        // so the list keeps order of first appearance.
        files.PropertyChanged += (_, _) => stages.AddRange(files.Uploads.Select(upload => upload.Stage).Where(stage => !stages.Contains(stage)));
        // A text file, an empty text file and an executable.
        panels.Chosen = [Item("план.txt", "Сроки релиза"), Item("пусто.txt", ""), Item("setup.exe", "MZ")];
        await files.ChooseFilesAsync();

        // Trace: the plan file goes through Uploading and Indexing, and the empty file ends in
        // Failed. setup.exe never appears as an upload; it shows up only in a notice.
        Assert.Equal([KnowledgeUploadStage.Uploading, KnowledgeUploadStage.Indexing, KnowledgeUploadStage.Failed], stages);
        var file = Assert.Single(files.Files);
        // The failed upload stays in Uploads, while the one that succeeded is gone from the list.
        var failed = Assert.Single(files.Uploads);
        Assert.Equal(("пусто.txt", true), (failed.FileName, failed.Failure!.Contains("пусто.txt")));
        Assert.Contains(notices, text => text.Contains("setup.exe"));

        await files.PreviewAsync(file);
        Assert.Equal("Сроки релиза", panels.Opened);
        await files.SaveAsync(file);
        Assert.Equal("Сроки релиза", Encoding.UTF8.GetString(panels.Saved!));
        files.Query = "нет такого";
        // A query that matches no file sets ShowsNothingFound.
        Assert.True(files.ShowsNothingFound);

        files.FileToDelete = file;
        // After the delete, DeleteSheet is cleared.
        await files.ConfirmDeleteAsync();
        Assert.Empty(files.Files);
        Assert.Null(files.DeleteSheet);
    }

    [AvaloniaFact]
    public async Task FoldersAreCreatedRenamedMovedFilledAndDeleted()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, panels) = Section(session);
        await model.ActivateAsync();
        await model.SelectAsync(KnowledgeArea.Collections);
        var collections = model.Collections;
        collections.Sheet = new CollectionsSheet.Create(null);
        Assert.True(await collections.CreateAsync("Проекты", "Материалы проектов"));
        var projects = collections.Collections.Single(c => c.Name == "Проекты");

        collections.BeginRename(projects);
        collections.RenameDraft = "Проекты 2026";
        await collections.CommitRenameAsync();
        // The folder is looked up again by id, because the rename leaves a new record in
        // Collections.
        projects = collections.Collections.Single(c => c.Id == projects.Id);
        Assert.Equal("Проекты 2026", projects.Name);

        // "Заметки" exists without this test creating it.
        var notes = collections.Collections.Single(c => c.Name == "Заметки");
        collections.Sheet = new CollectionsSheet.Move(projects);
        Assert.True(await collections.MoveAsync(notes.Id));
        // After the move, the renamed folder is the only child of the notes folder.
        Assert.Equal([projects.Id], RagTree.Find(notes.Id, collections.Roots)!.Children.Select(child => child.Id));

        panels.Chosen = [Item("итоги.md", "Бюджет утверждён")];
        // Waits for the tree's own document loads before uploading, so the documents read below
        // are complete.
        await SettledAsync(collections);
        await collections.ChooseFilesAsync(projects);
        Assert.Equal("итоги.md", Assert.Single(collections.Documents[projects.Id]).Name);

        collections.Sheet = new CollectionsSheet.Delete(projects);
        await collections.ConfirmDeleteAsync();
        Assert.DoesNotContain(collections.Collections, c => c.Id == projects.Id);
    }

    [AvaloniaFact]
    public async Task SearchWaitsForThePauseDropsAnEarlierQueryAndMergesServerHits()
    {
        await using var session = await ApiSession.StartAsync();
        var pauses = new List<TaskCompletionSource>();
        // Only the search delay is held; any other delay finishes at once. Each held pause is
        // cancelled through its token, which is how a superseded query shows up here.
        var (model, panels) = Section(session, (delay, cancellation) =>
        {
            if (delay != RagCollectionsModel.SearchDelay) return Task.CompletedTask;
            var pause = new TaskCompletionSource();
            cancellation.Register(() => pause.TrySetCanceled());
            lock (pauses) pauses.Add(pause);
            return pause.Task;
        });
        await model.ActivateAsync();
        await model.SelectAsync(KnowledgeArea.Collections);
        var collections = model.Collections;
        var notes = collections.Collections.Single(c => c.Name == "Заметки");
        panels.Chosen = [Item("протокол.txt", "Согласовали бюджет квартала")];
        await SettledAsync(collections);
        await collections.ChooseFilesAsync(notes);

        collections.Query = "бюдж";
        // Two queries in quick succession; the second is expected to call off the first one's
        // pause.
        collections.Query = "бюджет";
        // A short real wait lets both pauses register before they are checked.
        await Task.Delay(50, TestContext.Current.CancellationToken);
        Assert.True(collections.IsSearching);
        // Only the pause of the last query is still waiting; the earlier one was called off.
        Assert.Single(pauses, pause => !pause.Task.IsCanceled).SetResult();
        await collections.WaitForSearchAsync();

        Assert.False(collections.IsSearching);
        // The server hits include the document uploaded to notes.
        Assert.Contains(collections.SearchMatches!.DocumentIds, id => collections.Documents[notes.Id].Any(doc => doc.Id == id));
        // With those hits, only the notes root stays visible.
        Assert.Equal([notes.Id], collections.VisibleRoots.Select(root => root.Id));
    }

    [AvaloniaFact]
    public async Task FolderAccessIsSharedWithEveryoneAfterConfirmationChangedAndRevoked()
    {
        await using var session = await ApiSession.StartAsync();
        var (model, _) = Section(session);
        await model.ActivateAsync();
        await model.SelectAsync(KnowledgeArea.Collections);
        var notes = model.Collections.Collections.Single(c => c.Name == "Заметки");
        model.Collections.OpenAccess(notes);
        var access = model.Collections.Access!;
        await access.LoadAsync();

        // Sharing with everyone first asks for confirmation; ShareAsync then grants one entry per
        // candidate user.
        access.ToggleEveryone();
        await access.RequestShareAsync();
        Assert.True(access.IsConfirmingEveryone);
        await access.ShareAsync();
        Assert.Equal(access.Candidates.Users.Count, access.Grants.Count);

        var first = access.GrantRows[0];
        first.Level = RagGrantLevel.Editor;
        // The level change is applied without an awaitable call, so the test waits 200 ms before
        // reading the grants.
        await Task.Delay(200, TestContext.Current.CancellationToken);
        Assert.Equal(RagGrantLevel.Editor, access.Grants.Single(g => g.SubjectId == first.Grant.SubjectId).Level);
        await access.RevokeAsync(first.Grant);
        Assert.DoesNotContain(access.Grants, g => g.SubjectId == first.Grant.SubjectId);
    }
}
