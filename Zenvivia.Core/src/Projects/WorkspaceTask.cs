using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One run of work in a workspace (<c>GET /v1/workspaces/{id}/tasks</c>), in the project chat that owns it.
/// The rail shows these as a workspace's history.
/// </summary>
/// <param name="Id">The task's id.</param>
public sealed record WorkspaceTask(string Id)
{
    /// <summary>
    /// Starts empty, so a task without changed_files reads as an empty list.
    /// </summary>
    private readonly ValueList<string> changedFiles = [];

    /// <summary>The chat the task belongs to, when there is one.</summary>
    public string? ChatId { get; init; }

    /// <summary>Where the task stands — <c>running</c> unless it says otherwise.</summary>
    public string Status { get; init; } = "running";

    /// <summary>The files the task changed.</summary>
    public IReadOnlyList<string> ChangedFiles
    {
        get => changedFiles;
        init => changedFiles = ValueList.From(value);
    }

    /// <summary>Builds one from its JSON, or returns <c>null</c> when it carries no id.</summary>
    public static WorkspaceTask? FromJson(JsonNode? json)
    {
        // As with a workspace, a blank id counts as missing and yields null.
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id)
        {
            return null;
        }

        // A missing or blank status defaults to running, so an untagged last task makes
        // WorkspaceSummary.IsBusy true.
        return new WorkspaceTask(id)
        {
            ChatId = JsonReading.NonBlank(Json.At(json, "chat_id")),
            Status = JsonReading.NonBlank(Json.At(json, "status")) ?? "running",
            ChangedFiles = JsonReading.Strings(Json.At(json, "changed_files")) ?? [],
        };
    }
}
