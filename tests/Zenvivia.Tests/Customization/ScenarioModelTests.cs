/*
 * Exercises the scenario editor's models (ScenarioModel, ScenarioRunsModel, the node library and
 * the access tab) through a CustomizationContext built over a session's services. Most tests begin
 * with OpenAsync, which creates a scenario, saves a given graph over its first version and returns
 * a loaded model. The session comes back to the caller, who disposes it with `await using`. Runs
 * are seeded, or a graph is stripped, by writing to the session's data while holding the state's
 * Gate lock. Until polls for the results of reloads that filter changes start in the background.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>The scenario editor's models over CustomizationServices against the stand-in: graph edits
/// with undo, the save conflict, publishing, the runs chart and the library.</summary>
public sealed class ScenarioModelTests
{
    /// <summary>
    /// Hands back the session with the model so that the test owns its disposal. The context is
    /// returned too, so that further models can share the same services and current user.
    /// </summary>
    private static async Task<(CustomizationSession Session, ScenarioModel Model, CustomizationContext Context)> OpenAsync(WorkflowGraph graph)
    {
        var session = await CustomizationSession.StartAsync();
        var id = (await session.Services.Workflows.CreateAsync("Счета", "")).Id;
        // The save is based on the id of the version that DetailAsync reports as current, and the
        // last argument is false, so it is not forced. It succeeds only because no other save
        // happened in between, as the stale-save tests show.
        await session.Services.Workflows.SaveGraphAsync(id, graph, (await session.Services.Workflows.DetailAsync(id)).Version!.Id, false);
        var context = new CustomizationContext(session.Services, currentUserId: session.UserId);
        var model = new ScenarioModel(id, context);
        await model.LoadAsync();
        return (session, model, context);
    }

    [Fact]
    public async Task EditsUndoAndAStaleSaveIsOverwritten()
    {
        var (session, model, _) = await OpenAsync(WorkflowsTests.Graph());
        // The session from the tuple is disposed when the test ends; the context element was
        // discarded in the deconstruction.
        await using var _ = session;
        Assert.True(model.IsGraphModel);
        model.AddNode(WorkflowLibraryNode.Branch());
        // Graph() has four nodes (start, check, big, small), so one added branch makes five. Undo
        // takes it back to four and Redo restores five.
        Assert.Equal(5, model.Graph!.Nodes.Count);
        Assert.True(model.IsDirty);
        model.Undo();
        Assert.Equal(4, model.Graph!.Nodes.Count);
        model.Redo();
        Assert.Equal(5, model.Graph!.Nodes.Count);
        // The link is refused because nothing may feed into the start node. Connect reports this
        // as false rather than throwing.
        Assert.False(model.Connect("big", "out", "start"));

        // Someone else saves meanwhile: the editor's base is stale.
        var other = await session.Services.Workflows.DetailAsync(model.ScenarioId);
        // This save moves the scenario's current version past the one the model loaded, so the
        // model's base becomes stale.
        await session.Services.Workflows.SaveGraphAsync(model.ScenarioId, WorkflowsTests.Graph("Чужая правка"), other.Version!.Id, false);
        // A stale save returns false and raises HasConflict instead of throwing. OverwriteAsync
        // then forces the model's graph through.
        Assert.False(await model.SaveAsync());
        Assert.True(model.HasConflict);
        Assert.True(await model.OverwriteAsync());
        Assert.False(model.HasConflict);
        // Five nodes means the model's edited graph replaced the other four-node save, not the
        // reverse.
        Assert.Equal(5, (await session.Services.Workflows.DetailAsync(model.ScenarioId)).Version!.Graph!.Nodes.Count);
    }

    [Fact]
    public async Task PublishingARefusedGraphListsItsProblems()
    {
        // An empty instruction on big and the loss of edge e3, which leaves small unreachable,
        // give exactly the two problems the model reports on load.
        var (session, model, _) = await OpenAsync(WorkflowsTests.Graph("").RemoveLink("e3"));
        await using var _ = session;
        Assert.Equal(2, model.Problems!.Count);
        model.RequestPublish();
        Assert.True(model.Canvas.ShowsProblems);
        // Publishing is refused, so the scenario stays in draft and the refused nodes are listed
        // in InvalidNodeIds.
        await model.PublishAsync();
        Assert.Contains("small", model.InvalidNodeIds);
        Assert.Equal("draft", (await session.Services.Workflows.DetailAsync(model.ScenarioId)).Scenario.Status);
    }

    [Fact]
    public async Task RunsAreCountedByDayAndFiltered()
    {
        var (session, model, context) = await OpenAsync(WorkflowsTests.Graph());
        await using var _ = session;
        var now = DateTimeOffset.UtcNow;
        // Four runs are seeded: two by the current user minutes ago, one of them failing, and two
        // by user-2 two and twelve days back.
        lock (session.Stub.State.Gate)
        {
            session.Data.Run(model.ScenarioId, session.UserId, "chat", new JsonObject { ["sum"] = "500" }, now.AddMinutes(-5));
            session.Data.Run(model.ScenarioId, session.UserId, "agent", new JsonObject { ["sum"] = "5" }, now.AddMinutes(-4), fails: true);
            session.Data.Run(model.ScenarioId, "user-2", "chat", new JsonObject { ["sum"] = "5" }, now.AddDays(-2));
            session.Data.Run(model.ScenarioId, "user-2", "chat", new JsonObject { ["sum"] = "5" }, now.AddDays(-12));
        }
        // The UTC time zone keeps the day buckets independent of the machine's zone.
        var runs = new ScenarioRunsModel(model.ScenarioId, context) { TimeZone = TimeZoneInfo.Utc };
        await runs.ReloadAsync();
        // Three of the four runs succeed and one fails because it was seeded with fails: true.
        Assert.Equal((4, 3, 1), (runs.List.Count, runs.Count(WorkflowRunSeries.Success), runs.Count(WorkflowRunSeries.Error)));
        var days = runs.Activity;
        // Activity covers 30 days by default, with today last. days[^1] holds both of today's runs
        // and days[^3] holds the run from two days ago.
        Assert.Equal(30, days.Count);
        Assert.Equal((1, 1), (days[^1].Success, days[^1].Error));
        Assert.Equal(1, days[^3].Success);
        // SuccessShare is a percentage: 3 successes out of 4 runs gives 75.
        Assert.Equal(75, runs.SuccessShare);

        // SetDays reloads in the background, so the test waits for the list. The twelve-day-old
        // run drops out, leaving 3, and Activity shrinks to 7 days.
        runs.SetDays(7);
        await Until(() => runs.Rows.IsLoaded && runs.List.Count == 3);
        Assert.Equal(7, runs.Activity.Count);
        // Only user-2's two-day-old run is within the seven days. The user options still include
        // the current user, so the user filter does not narrow them.
        runs.SetUser("user-2");
        await Until(() => runs.Rows.IsLoaded && runs.List.Count == 1);
        Assert.Contains(runs.UserOptions, option => option.Id == session.UserId);

        // That run's sum is 5, which is not above 100, so it took the else branch: the path label
        // joins the titles of start, check and small.
        runs.Open(runs.List[0]);
        await runs.Opened!.LoadAsync();
        Assert.Equal("Старт → Проверка → Мелкая", runs.Opened!.Card.Value!.PathLabel);
    }

    [Fact]
    public async Task TheStartingScenarioShowsTheRunsItHasHad()
    {
        await using var session = await CustomizationSession.StartAsync();
        // The session starts with a seeded scenario that already has three runs, one of them an
        // error, so no runs are seeded here.
        var scenario = (await session.Services.Workflows.ListAsync()).Single(item => item.Name == "Счета на оплату");
        var runs = new ScenarioRunsModel(scenario.Id, new CustomizationContext(session.Services, currentUserId: session.UserId)) { TimeZone = TimeZoneInfo.Utc };
        await runs.ReloadAsync();
        Assert.Equal((3, 1), (runs.List.Count, runs.Count(WorkflowRunSeries.Error)));
        Assert.Equal("Пользователь стенда", runs.List[0].UserName);
        runs.Open(runs.List[0]);
        await runs.Opened!.LoadAsync();
        Assert.Equal("Старт → Проверка суммы → Согласование", runs.Opened!.Card.Value!.PathLabel);
    }

    [Fact]
    public async Task AnUploadedSkillIsOfferedForANode()
    {
        var (session, model, _) = await OpenAsync(WorkflowsTests.Graph());
        await using var _ = session;
        var skill = await session.Services.Skills.UploadAsync("SKILL.md", System.Text.Encoding.UTF8.GetBytes("---\nname: razbor\ndescription: Проверяет договор\n---\n"));
        // The catalogs are loaded after the upload, so SkillOptions includes the new skill. Each
        // option carries the skill's id in Value.
        await model.LoadCatalogsAsync();
        Assert.Contains(model.SkillOptions, option => option.Value == skill.Id);
    }

    [Fact]
    public async Task OwnTemplatesAreMadeEditedRemovedAndAddedToTheGraph()
    {
        var (session, model, _) = await OpenAsync(WorkflowsTests.Graph());
        await using var _ = session;
        var library = model.Library;
        await library.LoadAsync();
        // Before any template exists, the tiles show presets, among them the branch node.
        Assert.Contains(library.Tiles, tile => tile.Id == WorkflowLibraryNode.Branch().Id);
        // The draft is started from the graph's big node; saving it creates a custom template.
        library.StartTemplate(model.Graph!.Node("big")!);
        await library.SaveDraftAsync();
        // The Custom tab shows only own templates, hence exactly one. Editing and saving it again
        // updates that same template rather than adding a second.
        library.Tab = NodeLibraryTab.Custom;
        var template = Assert.Single(library.Tiles);
        library.StartEditing(template);
        // The draft node is a record, so `with` makes a copy with the new title that UpdateDraft
        // takes in.
        library.UpdateDraft(library.Draft!.Node with { Title = "Согласование суммы" });
        await library.SaveDraftAsync();
        Assert.Equal("Согласование суммы", Assert.Single(library.Tiles).Title);

        // Adding a tile to the graph copies the template's title into the new node.
        model.AddNode(library.Tiles[0]);
        Assert.Contains(model.Graph!.Nodes, node => node.Title == "Согласование суммы");
        // Deletion is two-step: RequestDeletion marks the tile and only ConfirmDeletionAsync
        // removes it.
        library.RequestDeletion(library.Tiles[0]);
        await library.ConfirmDeletionAsync();
        Assert.Empty(library.Tiles);
    }

    [Fact]
    public async Task LegacyStepsAreEditedAndSaved()
    {
        await using var session = await CustomizationSession.StartAsync();
        var id = (await session.Services.Workflows.CreateAsync("Шаги", "")).Id;
        var step = new WorkflowStep(JsonNode.Parse("""{"id":"s1","title":"Собери данные","type":"task","prompt":"Собери","depends_on":[],"toolsets":[],"plugins":[]}""")!);
        await session.Services.Workflows.SaveStepsAsync(id, [step], []);
        // Clearing the stored graph leaves only the saved steps, so the model loads in steps mode,
        // with IsGraphModel false.
        lock (session.Stub.State.Gate) session.Data.Scenario(id)!.Current["graph"] = null;
        var model = new ScenarioModel(id, new CustomizationContext(session.Services, currentUserId: session.UserId));
        await model.LoadAsync();
        Assert.False(model.IsGraphModel);
        // The step is a record too; UpdateStep takes the retitled copy, and SaveAsync writes it to
        // the steps of the stored version.
        model.UpdateStep(model.Steps[0] with { Title = "Собери договоры" });
        Assert.True(await model.SaveAsync());
        Assert.Equal("Собери договоры", (await session.Services.Workflows.DetailAsync(id)).Version!.Steps[0].Title);
    }

    [Fact]
    public async Task OperatorsAreGrantedChangedAndRevokedAndAgentsWaitForAPublishedVersion()
    {
        var (session, model, _) = await OpenAsync(WorkflowsTests.Graph());
        await using var _ = session;
        // The access tab loads only after SelectTab followed by LoadTabAsync.
        model.SelectTab(ScenarioTab.Access);
        await model.LoadTabAsync();
        var access = model.Access;
        // A newly created scenario is a draft, so IsPublished is false.
        Assert.False(access.IsPublished);
        access.StartAdd(false);
        var form = access.AddForm!;
        form.SubjectId = "user-2";
        form.Level = AccessLevel.Editor;
        // A successful submit closes the form, which is why AddForm becomes null.
        await form.SubmitAsync();
        Assert.Null(access.AddForm);
        var granted = access.Operators.Single(item => item.SubjectId == "user-2");
        Assert.Equal(AccessLevel.Editor, granted.Level);
        await access.ChangeLevelAsync(granted, AccessLevel.Reader);
        Assert.Equal(AccessLevel.Reader, access.Operators.Single(item => item.SubjectId == "user-2").Level);
        // Revocation is also two-step: Revoking names the subject and ConfirmRevokeAsync applies
        // it.
        access.Revoking = new AccessRevokeTarget(AccessSubjectKind.User, "user-2", granted.Name);
        await access.ConfirmRevokeAsync();
        Assert.DoesNotContain(access.Operators, item => item.SubjectId == "user-2");

        // While the scenario is a draft, granting to an agent is refused with the
        // WORKFLOW_NOT_PUBLISHED code. Operators such as user-2 were granted without that
        // restriction.
        var refused = await Assert.ThrowsAsync<Zenvivia.Core.ApiException>(() => session.Services.Access.GrantAsync(
            new AccessChange(AccessSubjectKind.Agent, "a1", AccessLevel.Reader), AccessResource.WorkflowScenario, model.ScenarioId));
        Assert.Equal("WORKFLOW_NOT_PUBLISHED", refused.Server!.Code);
        Assert.Equal("published", (await session.Services.Workflows.PublishAsync(model.ScenarioId)).Status);
        // Publishing went through the services, not the model, so the model must reload and reload
        // its tab before IsPublished changes.
        await model.ReloadAsync();
        await model.LoadTabAsync();
        Assert.True(model.Access.IsPublished);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks up to 200 times, 25 ms apart, about five seconds in all. The final assert fails
        // the test if the condition never held.
        for (var wait = 0; wait < 200 && !condition(); wait++) await Task.Delay(25);
        Assert.True(condition());
    }
}
