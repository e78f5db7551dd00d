using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Everything a model may ask the app to do besides answer aloud: show
/// something on the thread, drive a window, hand a job to an agent,
/// generate media, or delegate a whole goal to the orchestrator.
/// </summary>
internal abstract record VoiceDirective
{
    private static readonly HashSet<string> WindowActions = new()
    {
        "larger", "smaller", "wider", "taller", "full", "reset",
        "left", "right", "up", "down", "center"
    };

    public sealed record Show(VoiceShow Value) : VoiceDirective;

    public sealed record Window(string Action) : VoiceDirective;

    public sealed record Orchestrate(
        string Request,
        string? ProjectId = null,
        string? WorkspaceId = null) : VoiceDirective;

    public sealed record RunAgent(
        string Id,
        string? Name = null,
        string? Task = null) : VoiceDirective;

    /// <summary>
    /// Generate an image or video. The kind is "image" or "video"; the
    /// prompt is the description to render and must be non-blank — a
    /// directive with nothing to render is refused here, not submitted
    /// as an empty job.
    /// </summary>
    public sealed record Media(
        string Kind,
        string Prompt) : VoiceDirective;

    /// <summary>
    /// Anything malformed yields null. An orchestrate body that is not
    /// JSON at all is the model's request spoken plainly; empty JSON is
    /// never routed.
    /// </summary>
    public static VoiceDirective? Parse(string name, string body)
    {
        bool wasJson = VoiceJson.TryParse(body, out var node);
        // A JSON array or scalar counts as no object, so every field lookup below sees null.
        var obj = JsonReading.IsObject(node) ? node! : null;

        switch (name)
        {
            case "show":
            {
                // show parses the raw body itself and does not use obj or wasJson.
                if (VoiceShow.Parse(body) is not { } show)
                {
                    return null;
                }
                return new Show(show);
            }

            case "media":
            {
                // A missing kind becomes empty, which the check below refuses.
                string kind = Json.Str(Json.At(obj, "kind")) ?? "";
                string? prompt = Json.Str(Json.At(obj, "prompt"))?.Trim();
                // The prompt is trimmed first, so a whitespace-only prompt is refused.
                bool ok = (kind is "image" or "video") && !string.IsNullOrEmpty(prompt);
                return ok ? new Media(kind, prompt!) : null;
            }

            case "window":
            {
                string? action = Json.Str(Json.At(obj, "action"));
                // The set uses the default ordinal comparer, so "Larger" is refused.
                return action is not null && WindowActions.Contains(action)
                    ? new Window(action)
                    : null;
            }

            case "run_agent":
            {
                string? id = OptionalId(Json.At(obj, "id"));
                if (id is null)
                {
                    return null;
                }
                string? task = Json.Str(Json.At(obj, "task"))?.Trim();
                // A blank task becomes null, so the agent receives no task rather than an empty
                // one.
                task = string.IsNullOrEmpty(task) ? null : task;
                // The name is passed as given, untrimmed, and may be null.
                return new RunAgent(id, Json.Str(Json.At(obj, "name")), task);
            }

            case "orchestrate":
            {
                // The executor contract is "goal without preamble"; only
                // genuinely plain bodies are routable, never empty JSON.
                string? request = obj is not null
                    ? Json.Str(Json.At(obj, "request"))?.Trim()
                    : wasJson ? null : body.Trim();
                return request is { Length: > 0 }
                    ? new Orchestrate(
                        request,
                        OptionalId(Json.At(obj, "project_id")),
                        OptionalId(Json.At(obj, "workspace_id")))
                    : null;
            }

            default:
                // Unknown directive names are ignored rather than treated as errors.
                return null;
        }
    }

    /// <summary>
    /// A model's JSON null, or a copied placeholder that still carries
    /// markup, is not an id: routing must never depend on a string that
    /// was never a real one.
    /// </summary>
    private static string? OptionalId(JsonNode? value)
    {
        string? id = Json.Str(value)?.Trim();
        // Example: " p1 " gives "p1"; "<project_id>" and "" give null.
        return id is { Length: > 0 } && !id.Contains('<') ? id : null;
    }
}
