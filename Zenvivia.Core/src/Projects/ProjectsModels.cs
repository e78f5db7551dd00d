/*
 * Records that carry project and workspace data to and from the server as JSON. WorkspaceForm and
 * WorkspacePatch build outgoing request bodies. ExecutorStatus, CodeCapabilities and ProvisionStep
 * are parsed from server responses through the Json and JsonReading helpers, with defaults filled
 * in for keys that are missing. List properties are stored in ValueList backing fields, so record
 * equality compares those fields.
 */
using System.Text.Json.Nodes;

using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// Create-workspace request: a name plus optional project/runner to bind.
/// </summary>
public sealed record WorkspaceForm(
    string Name,
    string? ProjectId = null,
    string? RunnerId = null,
    string Runtime = "sandbox")
{
    /// <summary>
    /// All four keys are always written, so an unset ProjectId or RunnerId is sent as JSON null
    /// instead of being left out, unlike in WorkspacePatch.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["project_id"] = ProjectId,
        ["runner_id"] = RunnerId,
        ["runtime"] = Runtime,
    };
}

/// <summary>
/// Partial update of a workspace / project. <see cref="ToJson"/> emits only the
/// fields that are set.
/// </summary>
public sealed record WorkspacePatch
{
    private readonly ValueList<string>? toolsets;
    private readonly ValueList<string>? skillIds;

    public string? Name { get; init; }
    public string? Description { get; init; }

    public string? RepoUrl { get; init; }
    public string? RepoBranch { get; init; }
    public string? Instructions { get; init; }

    public IReadOnlyList<string>? Toolsets
    {
        get => toolsets;
        init => toolsets = ValueList.From(value);
    }

    public IReadOnlyList<string>? SkillIds
    {
        get => skillIds;
        init => skillIds = ValueList.From(value);
    }

    /// <summary>
    /// Compares this patch with a new default instance using record equality over every backing
    /// field, including the ValueList fields. The result is true only when nothing would be sent.
    /// </summary>
    public bool IsEmpty => this == new WorkspacePatch();

    /// <summary>
    /// Null means leave the field unchanged. An empty string or an empty list is still sent:
    /// Toolsets = [] emits "toolsets": [], which is different from omitting the key.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Name is not null) o["name"] = Name;
        if (Description is not null) o["description"] = Description;
        if (RepoUrl is not null) o["repo_url"] = RepoUrl;
        if (RepoBranch is not null) o["repo_branch"] = RepoBranch;
        if (Instructions is not null) o["instructions"] = Instructions;
        if (Toolsets is not null) o["toolsets"] = ProjectsJson.Strings(Toolsets);
        if (SkillIds is not null) o["skill_ids"] = ProjectsJson.Strings(SkillIds);
        return o;
    }
}

/// <summary>Executor (task runtime) status.</summary>
public sealed record ExecutorStatus(bool IsOk = false, string Error = "")
{
    public static ExecutorStatus FromJson(JsonNode? json) => new(
        Json.Bool(Json.At(json, "ok")) ?? false,
        Json.Str(Json.At(json, "error")) ?? "");
}

/// <summary>
/// Server code-execution capabilities. An unavailable (old) server would go through the
/// projects path in plain chat and get a default tool error — dangerous, so it's reported
/// unambiguously.
/// </summary>
public sealed record CodeCapabilities
{
    private readonly ValueList<string> runtimes = ValueList.Create<string>(["sandbox", "files"]);

    public bool IsEnabled { get; init; } = true;
    public ExecutorStatus Executor { get; init; } = new(true, "");
    public bool CanAddRunners { get; init; }

    public IReadOnlyList<string> Runtimes
    {
        get => runtimes;
        init => runtimes = ValueList.From(value);
    }

    public int CommandTimeout { get; init; } = 120;
    public int MaxCommandTimeout { get; init; } = 900;

    /// <summary>
    /// Returns null when "enabled" is missing or not a boolean, and callers read that as a server
    /// without the capability. If max_command_timeout_seconds is absent, the limit falls back to
    /// the parsed command timeout rather than 900. For example, command_timeout_seconds 60 with no
    /// max gives MaxCommandTimeout 60.
    /// </summary>
    public static CodeCapabilities? FromJson(JsonNode? json)
    {
        if (Json.Bool(Json.At(json, "enabled")) is not { } enabled) return null;
        var timeout = (int)(Json.Int(Json.At(json, "command_timeout_seconds")) ?? 120);
        return new CodeCapabilities
        {
            IsEnabled = enabled,
            Executor = ExecutorStatus.FromJson(Json.At(json, "executor")),
            CanAddRunners = Json.Bool(Json.At(json, "can_add_runners")) ?? false,
            Runtimes = JsonReading.Strings(Json.At(json, "runtimes")) ?? new[] { "sandbox", "files" },
            CommandTimeout = timeout,
            MaxCommandTimeout = (int)(Json.Int(Json.At(json, "max_command_timeout_seconds")) ?? timeout),
        };
    }

    /// <summary>
    /// Gives a warning only when code execution is enabled and the executor is not ok, so a
    /// disabled feature yields null. A non-empty error is appended after a colon.
    /// </summary>
    public string? ExecutorWarning
    {
        get
        {
            if (!IsEnabled || Executor.IsOk) return null;
            var detail = Executor.Error.Length == 0 ? "" : ": " + Executor.Error;
            return "Среда выполнения недоступна" + detail +
                   ". Запуск задач временно недоступен. Обратитесь к администратору.";
        }
    }
}

/// <summary>
/// The user's runner (execution host) provisioning step. A step is
/// identified by its `step` name.
/// </summary>
public sealed record ProvisionStep(string Step, string Status, string Output = "")
{
    /// <summary>
    /// The step name doubles as the identity, so two steps with the same name share an Id.
    /// </summary>
    public string Id => Step;

    public static ProvisionStep? FromJson(JsonNode? json)
    {
        // Entries whose step name JsonReading.NonBlank rejects are dropped as null, while a
        // missing status or output becomes an empty string.
        if (JsonReading.NonBlank(Json.At(json, "step")) is not { } step) return null;
        return new ProvisionStep(step,
            Json.Str(Json.At(json, "status")) ?? "",
            Json.Str(Json.At(json, "output")) ?? "");
    }
}
