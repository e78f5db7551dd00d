using System;
using System.Collections.Generic;
using System.Linq;
using Zenvivia.Core;

namespace Zenvivia.Core.Customization;

/// <summary>
/// Детали сценария: одна версия, все версии и состояние публикации.
/// </summary>
public sealed record WorkflowDetail(WorkflowScenario Scenario)
{
    private readonly IReadOnlyList<WorkflowVersion> versions = Values.Empty<WorkflowVersion>();

    public WorkflowVersion? Version { get; init; }
    public IReadOnlyList<WorkflowVersion> Versions { get => versions; init => versions = Values.List(value); }
    public WorkflowState? State { get; init; }

    public static WorkflowDetail? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        var scenario = WorkflowScenario.FromJson(Json.At(json, "scenario"));
        if (scenario is null) return null;
        return new WorkflowDetail(scenario)
        {
            Version = WorkflowVersion.FromJson(Json.At(json, "version")),
            Versions = Json.Arr(Json.At(json, "versions")).Select(WorkflowVersion.FromJson).OfType<WorkflowVersion>().ToArray(),
            State = WorkflowState.FromJson(Json.At(json, "state")),
        };
    }
}

/// <summary>
/// Отказ проверки или публикации. Отличает отказ по смыслу — с проблемами и адресом — от отказа сети или авторизации.
/// </summary>
public sealed record WorkflowRefusal(string Code, string Message, string Target)
{
    public const string CheckFailed = "WORKFLOW_CHECK_FAILED";
    public const string StateStale = "WORKFLOW_STATE_STALE";
    public const string PublishDenied = "PUBLISH_DENIED";
    public const string PluginNotAllowed = "plugin_not_allowed";

    private readonly IReadOnlyList<WorkflowProblem> problems = Values.Empty<WorkflowProblem>();

    public IReadOnlyList<WorkflowProblem> Problems { get => problems; init => problems = Values.List(value); }

    public static WorkflowRefusal? FromError(Exception error)
    {
        var detail = ServiceErrors.ServerDetail(error);
        if (detail is null) return null;
        var code = JsonSupport.NonBlank(Json.At(detail, "code"));
        if (code is null) return null;
        return new WorkflowRefusal(code, Json.Str(Json.At(detail, "message")) ?? "", Json.Str(Json.At(detail, "target")) ?? "")
        {
            Problems = Json.Arr(Json.At(detail, "problems")).Select(WorkflowProblem.FromJson).OfType<WorkflowProblem>().ToArray(),
        };
    }
}
