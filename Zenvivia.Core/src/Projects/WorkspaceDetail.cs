using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>
/// A workspace plus the inspection the rail shows alongside it — the last task, how many there have
/// been, whether one is running, and the isolated runner that would run it (<c>GET /v1/workspaces/{id}</c>).
/// </summary>
/// <param name="Workspace">The workspace itself.</param>
public sealed record WorkspaceDetail(Workspace Workspace)
{
    /// <summary>The most recent task, when there is one.</summary>
    public WorkspaceTask? LastTask { get; init; }

    /// <summary>How many tasks have run in it.</summary>
    public int TaskCount { get; init; }

    /// <summary>Whether the runtime reports a task running.</summary>
    public bool IsRunning { get; init; }

    /// <summary>The isolated runner that would run a task, when there is one.</summary>
    public Runner? Runner { get; init; }

    /// <summary>Whether services are enabled for it.</summary>
    public bool ServicesEnabled { get; init; }

    /// <summary>Whether any task is running against this workspace right now.</summary>
    public bool IsTaskRunning => IsRunning || Workspace.Status == "running";

    /// <summary>Builds one from its JSON, or returns <c>null</c> when the envelope carries no workspace.</summary>
    public static WorkspaceDetail? FromJson(JsonNode? json)
    {
        // Here the workspace is nested under "workspace". Without it the whole detail is null,
        // even when the other fields are present.
        if (Workspace.FromJson(Json.At(json, "workspace")) is not { } workspace)
        {
            return null;
        }

        // Missing running and services_enabled flags read false. IsTaskRunning still reports true
        // when the workspace status is running. Unlike IsBusy, it never looks at the last task's
        // status.
        return new WorkspaceDetail(workspace)
        {
            LastTask = WorkspaceTask.FromJson(Json.At(json, "last_task")),
            TaskCount = (int)(Json.Int(Json.At(json, "task_count")) ?? 0),
            IsRunning = Json.Bool(Json.At(json, "running")) ?? false,
            Runner = Runner.FromJson(Json.At(json, "runner")),
            ServicesEnabled = Json.Bool(Json.At(json, "services_enabled")) ?? false,
        };
    }
}
