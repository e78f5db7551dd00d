// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): the user and their access.
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

/// <summary>
/// The version page (never with a licence: the stand-in issues none, so the app stays read-only for
/// writes), the one user, and every feature the client asks about switched on.
/// </summary>
public static class AccountEndpoints
{
    private static readonly string[] Features = ["agents", "neuroclaw", "transcriber", "desktop_files", "desktop_screen", "workflow_graph", "user-skills"];

    public static void Map(WebApplication app, StubState state)
    {
        app.MapGet("/api/version", () => Results.Json(new { version = "stand-in" }));

        app.MapGet("/api/v1/auths/", () =>
        {
            lock (state.Gate)
                return state.User.DeepClone();
        });

        app.MapGet("/api/v1/me/access", () =>
        {
            var features = new JsonObject();
            foreach (var name in Features)
                features[name] = new JsonObject { ["effective"] = true, ["platform"] = true, ["company"] = true };
            lock (state.Gate)
                return new JsonObject
                {
                    ["organization_id"] = state.User["organization"]?["id"]?.DeepClone(),
                    ["features"] = features,
                    ["permissions"] = new JsonObject { ["workflow.create"] = new JsonObject { ["effective"] = true } },
                };
        });

        app.MapGet("/api/v1/unleash/features", () =>
            new JsonObject { ["features"] = new JsonArray([.. Features.Select(name => new JsonObject { ["name"] = name, ["enabled"] = true })]) });
    }
}
