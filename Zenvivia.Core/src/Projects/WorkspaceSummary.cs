using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>A workspace on the rail, together with how much has been done in it.</summary>
/// <param name="Workspace">The workspace itself.</param>
public sealed record WorkspaceSummary(Workspace Workspace)
{
    /// <summary>How many tasks have run in it.</summary>
    public int TaskCount { get; init; }

    /// <summary>The most recent task, when there is one.</summary>
    public WorkspaceTask? LastTask { get; init; }

    /// <summary>The workspace's id.</summary>
    public string Id => Workspace.Id;

    /// <summary>Whether a task is running against it right now.</summary>
    public bool IsBusy => Workspace.Status == "running" || LastTask?.Status == "running";

    /// <summary>Builds one from its JSON, or returns <c>null</c> when it carries nothing usable.</summary>
    public static WorkspaceSummary? FromJson(JsonNode? json)
    {
        // The workspace fields sit in the same object as task_count and last_task, not under a
        // nested key as in the detail envelope.
        if (Workspace.FromJson(json) is not { } workspace)
        {
            return null;
        }

        // A missing count reads 0. A last_task without an id gives a null LastTask.
        return new WorkspaceSummary(workspace)
        {
            TaskCount = (int)(Json.Int(Json.At(json, "task_count")) ?? 0),
            LastTask = WorkspaceTask.FromJson(Json.At(json, "last_task")),
        };
    }
}
