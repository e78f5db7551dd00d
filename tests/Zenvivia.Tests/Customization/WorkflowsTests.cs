/*
 * Drives the workflow service straight from session.Services.Workflows: creation and naming
 * refusals, graph saves and the stale-base conflict, publishing and restore, wiring rules, legacy
 * steps, runs, the node library and triggers. Graph builds the shared four-node graph from a raw
 * string with three dollar signs. In it `{{{bigInstruction}}}` interpolates big's instruction,
 * while `{{sum}}` stays a literal placeholder that runs fill with the start field's value. The
 * other test classes reuse Graph, often with RemoveLink or an empty instruction to produce a graph
 * that fails its checks.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>Workflow scenarios through the Core service against the stand-in: create, graph saves and
/// their conflict, publishing, legacy steps, runs, the node library and triggers.</summary>
public sealed class WorkflowsTests
{
    /// <summary>start → check (condition on "sum" &gt; 100) → big | else → small.</summary>
    internal static WorkflowGraph Graph(string bigInstruction = "Согласуй сумму {{sum}}") => new(JsonNode.Parse($$$"""
        {"nodes":[
          {"id":"start","kind":"start","title":"Старт","position":{"x":0,"y":0},"config":{"fields":[{"key":"sum","label":"Сумма","type":"number"}]}},
          {"id":"check","kind":"condition","title":"Проверка","position":{"x":300,"y":0},"config":{"branches":[{"id":"b1","label":"Больше 100","join":"and","rules":[{"variable":"sum","operator":"greater","value":"100"}]}]}},
          {"id":"big","kind":"action","title":"Крупная","position":{"x":600,"y":0},"config":{"instruction":"{{{bigInstruction}}}"}},
          {"id":"small","kind":"action","title":"Мелкая","position":{"x":600,"y":200},"config":{"instruction":"Оплати {{sum}}"}}],
         "edges":[
          {"id":"e1","source":"start","target":"check","port":"out"},
          {"id":"e2","source":"check","target":"big","port":"b1"},
          {"id":"e3","source":"check","target":"small","port":"else"}],
         "stickies":[]}
        """)!);

    [Fact]
    public async Task ScenarioIsCreatedListedAndItsNameChecked()
    {
        await using var session = await CustomizationSession.StartAsync();
        var workflows = session.Services.Workflows;
        var created = await workflows.CreateAsync("Согласование", "Счета на оплату");
        Assert.Contains("Согласование", (await session.Services.WorkflowSearchItemsAsync()).Select(item => item.Title));
        // A blank name, a name of 121 characters and a name already in use are each refused with
        // their own code. WorkflowRefusal.FromError reads the code from the exception.
        foreach (var (name, code) in new[] { ("  ", "scenario_name_required"), (new string('я', 121), "scenario_name_too_long"), ("Согласование", "scenario_name_taken") })
            Assert.Equal(code, WorkflowRefusal.FromError(await Assert.ThrowsAsync<ApiException>(() => workflows.CreateAsync(name, "")))!.Code);
        var detail = await workflows.DetailAsync(created.Id);
        // For a new scenario the state points at the current version, whose graph holds a single
        // start node.
        Assert.Equal(detail.Version!.Id, detail.State!.Id);
        Assert.Equal("start", Assert.Single(detail.Version.Graph!.Nodes).Kind);
    }

    [Fact]
    public async Task AStaleGraphSaveIsRefusedUntilOverwritten()
    {
        await using var session = await CustomizationSession.StartAsync();
        var workflows = session.Services.Workflows;
        var id = (await workflows.CreateAsync("Сценарий", "")).Id;
        var first = await workflows.DetailAsync(id);
        var saved = await workflows.SaveGraphAsync(id, Graph(), first.Version!.Id, false);
        var now = await workflows.DetailAsync(id);
        Assert.Equal(now.Version!.Id, saved.Id);
        // A save produces a new current version with a different fingerprint.
        Assert.NotEqual(first.Version.Fingerprint, now.Version.Fingerprint);

        // The first version is no longer current, so saving against it is refused with StateStale.
        // Passing true as the last argument forces the same save through.
        var stale = await Assert.ThrowsAsync<ApiException>(() => workflows.SaveGraphAsync(id, Graph("Другое"), first.Version.Id, false));
        Assert.Equal(WorkflowRefusal.StateStale, WorkflowRefusal.FromError(stale)!.Code);
        await workflows.SaveGraphAsync(id, Graph("Другое"), first.Version.Id, true);
        Assert.Equal("Другое", (await workflows.DetailAsync(id)).Version!.Graph!.Node("big")!.Instruction);
    }

    [Fact]
    public async Task PublishingNeedsACleanGraphAndVersionsRestore()
    {
        await using var session = await CustomizationSession.StartAsync();
        var workflows = session.Services.Workflows;
        var id = (await workflows.CreateAsync("Сценарий", "")).Id;
        var detail = await workflows.DetailAsync(id);
        var broken = Graph("").RemoveLink("e3");
        // A graph with problems is still saved. The problems come back on the state instead of
        // blocking the save: big's empty instruction and small, which is unreachable once e3 is
        // gone.
        var state = await workflows.SaveGraphAsync(id, broken, detail.Version!.Id, false);
        Assert.Equal(["instruction_missing", "node_unreachable"], state.Problems.Select(problem => problem.Code).Order());

        // Publishing refuses that graph with CheckFailed and returns the same two problems.
        var refusal = WorkflowRefusal.FromError(await Assert.ThrowsAsync<ApiException>(() => workflows.PublishAsync(id)));
        Assert.Equal((WorkflowRefusal.CheckFailed, 2), (refusal!.Code, refusal.Problems.Count));
        var broke = (await workflows.DetailAsync(id)).Version!;
        // The clean graph is saved against the broken version's id, which is current at that
        // moment, so the save is not stale.
        await workflows.SaveGraphAsync(id, Graph(), broke.Id, false);
        Assert.Equal("published", (await workflows.PublishAsync(id)).Status);
        Assert.Equal("draft", (await workflows.UnpublishAsync(id)).Status);

        // Restoring the broken version brings its two problems back. The history then holds four
        // versions.
        var restored = await workflows.RestoreAsync(id, broke.Id);
        Assert.Equal(2, restored.State!.Problems.Count);
        Assert.Equal(4, restored.Versions.Count);
    }

    [Fact]
    public void WiringRulesRefuseCyclesInputsToStartAndTakenBranches()
    {
        var graph = Graph();
        // A link into start is refused, and so is big back to check, which would close a cycle
        // through check. Branch b1 already feeds big, and check's config defines no b2. Only big
        // to small passes, so ConnectionError is null.
        Assert.NotNull(graph.ConnectionError("big", "out", "start"));
        Assert.NotNull(graph.ConnectionError("big", "out", "check"));
        Assert.NotNull(graph.ConnectionError("check", "b1", "small"));
        Assert.NotNull(graph.ConnectionError("check", "b2", "small"));
        Assert.Null(graph.ConnectionError("big", "out", "small"));
    }

    [Fact]
    public async Task LegacyStepsAreSavedAndAPluginOutsideWorkflowsRefused()
    {
        await using var session = await CustomizationSession.StartAsync();
        var workflows = session.Services.Workflows;
        var id = (await workflows.CreateAsync("Шаги", "")).Id;
        var step = new WorkflowStep(JsonNode.Parse("""{"id":"s1","title":"Собери данные","type":"task","prompt":"Собери","depends_on":[],"toolsets":[],"plugins":[]}""")!);
        var variable = new WorkflowVariable(JsonNode.Parse("""{"name":"client","label":"Клиент","type":"string","required":true}""")!);
        // A legacy scenario keeps steps and variables, and both come back in the saved version.
        var version = await workflows.SaveStepsAsync(id, [step], [variable]);
        Assert.Equal((1, 1), (version.Steps.Count, version.Variables.Count));

        var withPlugin = new WorkflowStep(JsonNode.Parse("""{"id":"s2","title":"CRM","type":"task","prompt":"Найди","plugins":["missing"]}""")!);
        // A step that names a plugin outside the allowed set is refused with PluginNotAllowed. The
        // refusal's Target is that step's id.
        var refusal = WorkflowRefusal.FromError(await Assert.ThrowsAsync<ApiException>(() => workflows.SaveStepsAsync(id, [withPlugin], [])));
        Assert.Equal((WorkflowRefusal.PluginNotAllowed, "s2"), (refusal!.Code, refusal.Target));
    }

    [Fact]
    public async Task RunsAreFilteredAndTheirCardsFollowTheGraph()
    {
        await using var session = await CustomizationSession.StartAsync();
        var workflows = session.Services.Workflows;
        var id = (await workflows.CreateAsync("Сценарий", "")).Id;
        await workflows.SaveGraphAsync(id, Graph(), (await workflows.DetailAsync(id)).Version!.Id, false);
        var now = DateTimeOffset.UtcNow;
        JsonObject big, small;
        lock (session.Stub.State.Gate)
        {
            // Three runs are seeded: sum 500 by the current user an hour ago, sum 50 by user-2
            // three days ago and failing, and sum 5 forty days ago.
            big = session.Data.Run(id, session.UserId, "chat", new JsonObject { ["sum"] = "500" }, now.AddHours(-1));
            small = session.Data.Run(id, "user-2", "agent", new JsonObject { ["sum"] = "50" }, now.AddDays(-3), fails: true);
            session.Data.Run(id, session.UserId, "section", new JsonObject { ["sum"] = "5" }, now.AddDays(-40));
        }
        // The 30-day filter drops the forty-day-old run, leaving 2. The status filter keeps only
        // user-2's failed run, and source plus user keeps only the chat run.
        Assert.Equal(2, (await workflows.RunsAsync(id, new WorkflowRunFilters(now.AddDays(-30)))).Count);
        var failed = Assert.Single(await workflows.RunsAsync(id, new WorkflowRunFilters(now.AddDays(-30)) { Status = "failed" }));
        Assert.Equal((WorkflowRunSeries.Error, "user-2"), (failed.Series, failed.UserId));
        Assert.Single(await workflows.RunsAsync(id, new WorkflowRunFilters(now.AddDays(-30)) { Source = "chat", UserId = session.UserId }));

        var card = await workflows.RunAsync(id, (string)big["run_id"]!);
        // Sum 500 is above 100, so the run took branch b1 and the path label joins the titles of
        // start, check and big. The result text has the placeholder filled with 500.
        Assert.Equal("Старт → Проверка → Крупная", card.PathLabel);
        Assert.Equal(4, card.Nodes.Count);
        Assert.Contains("Согласуй сумму 500", card.ResultText);
        var node = await workflows.RunNodeAsync(id, (string)big["run_id"]!, "big");
        Assert.Equal("Согласуй сумму 500", node.Result);
        // The node's recorded finish is exactly 800 ms after its start.
        Assert.Equal(TimeSpan.FromMilliseconds(800), node.FinishedAt - node.StartedAt);
        // Sum 50 takes the else branch, so the failed run reports small as its failing node.
        Assert.Equal("small", (await workflows.RunAsync(id, (string)small["run_id"]!)).Failure!.NodeId);
    }

    [Fact]
    public async Task LibraryTemplatesAreKeptAndPresetsLocked()
    {
        await using var session = await CustomizationSession.StartAsync();
        var workflows = session.Services.Workflows;
        var template = await workflows.CreateLibraryNodeAsync("action", "Письмо клиенту", new JsonObject { ["instruction"] = "Напиши письмо" });
        // UpdateLibraryNodeAsync takes the title and the config, and returns the updated template.
        Assert.Equal("Ответ клиенту", (await workflows.UpdateLibraryNodeAsync(template.Id, "Ответ клиенту", template.Config)).Title);
        var nodes = await workflows.LibraryNodesAsync();
        Assert.Contains(nodes, node => node.Id == template.Id && !node.IsPreset);
        var preset = nodes.First(node => node.IsPreset);
        // Presets cannot be deleted, while own templates, listed with IsPreset false, can.
        await Assert.ThrowsAsync<ApiException>(() => workflows.DeleteLibraryNodeAsync(preset.Id));
        await workflows.DeleteLibraryNodeAsync(template.Id);
        Assert.DoesNotContain(await workflows.LibraryNodesAsync(), node => node.Id == template.Id);
    }

    [Fact]
    public async Task TriggersOfTheScenarioAreListed()
    {
        await using var session = await CustomizationSession.StartAsync();
        var id = (await session.Services.Workflows.CreateAsync("Сценарий", "")).Id;
        // The trigger is written straight into the session's data for this scenario, with a
        // 120-minute interval.
        lock (session.Stub.State.Gate)
            session.Data.WorkflowTriggers.Add(new JsonObject { ["id"] = "t1", ["agent_id"] = "a1", ["agent_name"] = "Бухгалтер", ["scenario_id"] = id, ["kind"] = "heartbeat", ["channel"] = "web", ["enabled"] = true, ["interval_minutes"] = 120 });
        var trigger = Assert.Single(await session.Services.Workflows.TriggersAsync(id));
        // The 120-minute interval comes back as a schedule label for every two hours.
        Assert.Equal(("a1", "Каждые 2 часа"), (trigger.AgentId, trigger.Schedule));
    }
}
