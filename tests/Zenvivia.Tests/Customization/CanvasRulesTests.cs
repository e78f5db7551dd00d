/*
 * Checks the canvas helpers without any UI. CanvasLayout places graph nodes that have no saved
 * position in rows by distance from the start node, and lays legacy steps out by dependency depth.
 * CanvasSnap rounds a drag offset to the grid and then pulls it onto a neighbour's edge.
 * CanvasViewport frames the content when the canvas opens. Each test builds its input inline and
 * asserts either relative order or exact snapped values.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core.Customization;

namespace Zenvivia.Tests.Customization;

/// <summary>The canvas rules the editor leans on: automatic layout by level, the legacy layout by
/// dependencies, and snapping to the grid and to neighbours.</summary>
public sealed class CanvasRulesTests
{
    /// <summary>
    /// Five nodes, none with a position field: start leads to check, check branches to yes on port
    /// b1 and to no on the else port, and loose has no edges, so start never reaches it.
    /// </summary>
    private static WorkflowGraph Unplaced() => new(JsonNode.Parse("""
        {"nodes":[
          {"id":"start","kind":"start","title":"Старт","config":{}},
          {"id":"check","kind":"condition","title":"Проверка","config":{"branches":[{"id":"b1","label":"Да","join":"and","rules":[]}]}},
          {"id":"yes","kind":"action","title":"Да","config":{"instruction":"x"}},
          {"id":"no","kind":"action","title":"Нет","config":{"instruction":"y"}},
          {"id":"loose","kind":"action","title":"Отдельно","config":{"instruction":"z"}}],
         "edges":[
          {"id":"e1","source":"start","target":"check","port":"out"},
          {"id":"e2","source":"check","target":"yes","port":"b1"},
          {"id":"e3","source":"check","target":"no","port":"else"}]}
        """)!);

    [Fact]
    public void NodesWithoutPositionsAreLaidOutInRowsByTheirDistanceFromStart()
    {
        var canvas = CanvasLayout.Graph(Unplaced());
        double Row(string id) => canvas.Node(id)!.Origin.Y;
        // The rows are compared only by order, so the test holds for any row spacing. The
        // unreachable node must sit below the deepest reached row, and the two branch targets
        // share a row but not a column.
        Assert.True(Row("start") < Row("check") && Row("check") < Row("yes"));
        Assert.Equal(Row("yes"), Row("no"));
        Assert.True(Row("loose") > Row("yes"));
        Assert.NotEqual(canvas.Node("yes")!.Origin.X, canvas.Node("no")!.Origin.X);
        // A condition node is drawn with the branch tone.
        Assert.Equal(CanvasTone.Branch, canvas.Node("check")!.Tone);
    }

    [Fact]
    public void LegacyStepsStandBelowTheirDeepestDependency()
    {
        WorkflowStep Step(string id, params string[] after) => new(new JsonObject
        {
            ["id"] = id, ["title"] = id, ["type"] = "task", ["depends_on"] = new JsonArray([.. after.Select(item => (JsonNode)item)]),
        });
        // c depends on both a and b, and d depends on c. So a and b share the top row, c sits one
        // row lower and d one row below that.
        var canvas = CanvasLayout.Legacy([Step("a"), Step("b"), Step("c", "a", "b"), Step("d", "c")], 2);
        double Row(string id) => canvas.Node(id)!.Origin.Y;
        Assert.Equal(Row("a"), Row("b"));
        Assert.True(Row("a") < Row("c") && Row("c") < Row("d"));
    }

    [Fact]
    public void DraggedNodesSnapToTheGridThenToANeighbourWithinSixScreenPixels()
    {
        var graph = CanvasLayout.Graph(new WorkflowGraph(JsonNode.Parse("""
            {"nodes":[
              {"id":"a","kind":"action","title":"A","position":{"x":0,"y":0},"config":{}},
              {"id":"b","kind":"action","title":"B","position":{"x":504,"y":400},"config":{}}],
             "edges":[]}
            """)!));
        // With the last argument at 1, the offset 47,211 comes back rounded as 40,220. No column
        // or row guide is reported, since b is too far from a's moved edges.
        var (grid, noColumn, noRow) = CanvasSnap.Offset(["a"], new CanvasSize(47, 211), graph, 1);
        Assert.Equal(new CanvasSize(40, 220), grid);
        Assert.Empty(noColumn);
        Assert.Empty(noRow);

        // A move of 498 puts a's left edge six units short of b's x of 504. The offset snaps onto
        // 504 and reports 504 as the column guide.
        var (snapped, columns, _) = CanvasSnap.Offset(["a"], new CanvasSize(498, 0), graph, 1);
        Assert.Equal(504, snapped.Width);
        Assert.Equal([504d], columns);
        // With the last argument at 2, the same move no longer snaps to b and is only rounded to
        // the grid, 498 to 500.
        Assert.Equal(500, CanvasSnap.Offset(["a"], new CanvasSize(498, 0), graph, 2).Offset.Width);
    }

    [Fact]
    public void OpeningPutsTheContentsTopSixtyPointsDown()
    {
        var bounds = new CanvasRect(100, 400, 2000, 900);
        // The content bounds start at y 400. Whatever scale the opening view picks, that top edge
        // must map to screen y 60, checked to six decimal places.
        var view = CanvasViewport.Opening(bounds, new CanvasSize(1096, 800));
        Assert.Equal(60, view.Screen(new CanvasPoint(bounds.X, bounds.Y)).Y, 6);
    }
}
