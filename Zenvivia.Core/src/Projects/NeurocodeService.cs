/*
 * Wraps the Neurocode HTTP routes for workspaces, their files, commands and compose services, tool
 * catalogs and runners. Each call becomes an ApiRequest sent through the shared ApiClient, and the
 * JSON reply is mapped onto a model. Routes are built by WorkspacePath and RunnerPath from the
 * Base root, with each id passed through ProjectsFailures.PathSegment. Calls that can run long go
 * through Slow, which gives the request its own timeout from Timeouts; the other calls keep the
 * client's default. A reply whose top-level shape does not fit, such as a non-array where a list
 * is expected, raises ApiException.Malformed.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>The Neurocode IDE API. Slow operations are given an individual timeout instead of the client's default,
/// so a short default does not cancel the genuine work part-way through.</summary>
public sealed class NeurocodeService : INeurocodeApi
{
    /// <summary>
    /// The ApiClient is the only state, and every request in this class goes through it, either via
    /// Send or via ProjectsRequests.DiscardAsync.
    /// </summary>
    public NeurocodeService(ApiClient api)
    {
        _api = api;
    }

    private readonly ApiClient _api;

    /// <summary>
    /// This is the root of every route here, so WorkspacePath("w1", "/stop") yields this prefix,
    /// then "/workspaces/", then the PathSegment form of "w1", then "/stop".
    /// </summary>
    private const string Base = "/api/v1/neurocode";

    /// <summary>
    /// The suffix is appended as is and does not go through PathSegment, so callers pass fixed
    /// fragments that already start with a slash. An empty suffix addresses the workspace itself.
    /// </summary>
    private static string WorkspacePath(string id, string suffix = "")
        => Base + "/workspaces/" + ProjectsFailures.PathSegment(id) + suffix;

    private static string RunnerPath(string id, string suffix = "")
        => Base + "/runners/" + ProjectsFailures.PathSegment(id) + suffix;

    /// <summary>
    /// Every call that returns a single Workspace uses this, so a reply that Workspace.FromJson
    /// cannot map surfaces as ApiException.Malformed instead of a null model; RunnerModel below
    /// does the same for Runner.
    /// </summary>
    private static Workspace WorkspaceModel(JsonNode json) => Workspace.FromJson(json) ?? throw ApiException.Malformed();

    private static Runner RunnerModel(JsonNode json) => Runner.FromJson(json) ?? throw ApiException.Malformed();

    private async Task<JsonNode> Send(ApiRequest request, CancellationToken cancellation)
        => await _api.SendAsync(request, cancellation).ConfigureAwait(false);

    /// <summary>
    /// The with expression produces a copy whose Timeout replaces the default and leaves the passed
    /// request unchanged. For example, 120 gives StopWorkspaceAsync a two-minute limit.
    /// </summary>
    private static ApiRequest Slow(ApiRequest request, int seconds)
        => request with { Timeout = TimeSpan.FromSeconds(seconds) };

    // MARK: Capabilities

    public async Task<CodeCapabilities> CapabilitiesAsync(CancellationToken cancellation = default)
        => CodeCapabilities.FromJson(await Send(ApiRequest.Get(Base + "/capabilities"), cancellation))
           ?? throw ApiException.Malformed();

    // MARK: Workspaces

    public async Task<IReadOnlyList<WorkspaceSummary>> WorkspacesAsync(CancellationToken cancellation = default)
    {
        // Only a non-array reply throws. Entries that WorkspaceSummary.FromJson maps to null are
        // dropped by OfType, so the list can be shorter than the array; the task, skill and
        // toolset lists below follow the same pattern.
        JsonArray arr = await Send(ApiRequest.Get(Base + "/workspaces"), cancellation) as JsonArray
                        ?? throw ApiException.Malformed();
        var list = new List<WorkspaceSummary>();
        list.AddRange(arr.Select(WorkspaceSummary.FromJson).OfType<WorkspaceSummary>());
        return list;
    }

    public async Task<WorkspaceDetail> WorkspaceAsync(string id, CancellationToken cancellation = default)
        => WorkspaceDetail.FromJson(await Send(ApiRequest.Get(WorkspacePath(id)), cancellation))
           ?? throw ApiException.Malformed();

    public async Task<Workspace> CreateWorkspaceAsync(WorkspaceForm form, CancellationToken cancellation = default)
        => WorkspaceModel(
            await Send(ApiRequest.Json(HttpMethod.Post, Base + "/workspaces", form.ToJson()), cancellation));

    public async Task<Workspace> UpdateWorkspaceAsync(string id, WorkspacePatch patch,
        CancellationToken cancellation = default)
        => WorkspaceModel(
            await Send(ApiRequest.Json(HttpMethod.Patch, WorkspacePath(id), patch.ToJson()), cancellation));

    public Task DeleteWorkspaceAsync(string id, CancellationToken cancellation = default)
        => ProjectsRequests.DiscardAsync(_api, ApiRequest.Delete(WorkspacePath(id)), cancellation);

    /// <summary>
    /// The stop request is posted with no body and given Timeouts.StopWorkspace (120 s), and the
    /// reply is parsed as the resulting Workspace.
    /// </summary>
    public async Task<Workspace> StopWorkspaceAsync(string id, CancellationToken cancellation = default)
        => WorkspaceModel(await Send(
            Slow(ApiRequest.Json(HttpMethod.Post, WorkspacePath(id, "/stop"), null), Timeouts.StopWorkspace),
            cancellation));

    /// <summary>
    /// ProjectsRequests.Page turns the page number into query items, and the reply is parsed by the
    /// same ChatList helper that ProjectsService.ChatsAsync uses.
    /// </summary>
    public async Task<IReadOnlyList<ProjectChat>> ChatsAsync(string workspaceId, int page,
        CancellationToken cancellation = default)
        => ProjectsRequests.ChatList(await Send(
            ApiRequest.Get(WorkspacePath(workspaceId, "/chats"), ProjectsRequests.Page(page)), cancellation));

    public async Task<IReadOnlyList<WorkspaceTask>> TasksAsync(string workspaceId,
        CancellationToken cancellation = default)
    {
        JsonArray arr = await Send(ApiRequest.Get(WorkspacePath(workspaceId, "/tasks")), cancellation) as JsonArray
                        ?? throw ApiException.Malformed();
        var list = new List<WorkspaceTask>();
        list.AddRange(arr.Select(WorkspaceTask.FromJson).OfType<WorkspaceTask>());
        return list;
    }

    public async Task<WorkspaceResources> ResourcesAsync(string workspaceId,
        CancellationToken cancellation = default)
        => WorkspaceResources.FromJson(
            await Send(ApiRequest.Get(WorkspacePath(workspaceId, "/resources")), cancellation));

    // MARK: Catalogs

    public async Task<IReadOnlyList<ResourceChoice>> SkillCatalogAsync(CancellationToken cancellation = default)
    {
        JsonArray arr = await Send(ApiRequest.Get(Base + "/catalog/skills"), cancellation) as JsonArray
                        ?? throw ApiException.Malformed();
        var list = new List<ResourceChoice>();
        // Skill entries go through ResourceChoice.FromSkill and toolset entries below go through
        // FromToolset, so both catalogs yield the same ResourceChoice type.
        list.AddRange(arr.Select(ResourceChoice.FromSkill).OfType<ResourceChoice>());
        return list;
    }

    public async Task<IReadOnlyList<ResourceChoice>> ToolsetCatalogAsync(CancellationToken cancellation = default)
    {
        JsonArray arr = await Send(ApiRequest.Get(Base + "/catalog/toolsets"), cancellation) as JsonArray
                        ?? throw ApiException.Malformed();
        var list = new List<ResourceChoice>();
        list.AddRange(arr.Select(ResourceChoice.FromToolset).OfType<ResourceChoice>());
        return list;
    }

    // MARK: Filesystem & build

    public async Task<FileTree> TreeAsync(string workspaceId, string path, CancellationToken cancellation = default)
        => FileTree.FromJson(await Send(ApiRequest.Get(
            WorkspacePath(workspaceId, "/tree"),
            ProjectsRequests.Pair("path", path),
            ProjectsRequests.Pair("depth", "1")), cancellation));

    /// <summary>
    /// A negative offset is clamped to zero before it is sent, so -10 becomes "0". The limit is
    /// passed unchanged, and both travel as query items alongside path.
    /// </summary>
    public async Task<FilePage> ReadFileAsync(string workspaceId, string path, int offset, int limit,
        CancellationToken cancellation = default)
        => FilePage.FromJson(await Send(ApiRequest.Get(
            WorkspacePath(workspaceId, "/file"),
            ProjectsRequests.Pair("path", path),
            ProjectsRequests.Pair("offset", ProjectsRequests.Number(Math.Max(0, offset))),
            ProjectsRequests.Pair("limit", ProjectsRequests.Number(limit))), cancellation));

    public async Task WriteFileAsync(string workspaceId, string path, string content,
        CancellationToken cancellation = default)
    {
        var body = new JsonObject { ["path"] = path, ["content"] = content };
        JsonNode json = await Send(
            ApiRequest.Json(HttpMethod.Put, WorkspacePath(workspaceId, "/file"), body), cancellation);
        // Only an explicit false fails, because a pattern of is false does not match null. When
        // Json.Bool yields null the write counts as success.
        if (Json.Bool(Json.At(json, "ok")) is false)
        {
            throw ApiException.Malformed();
        }
    }

    public async Task<WorkspaceDiff> DiffAsync(string workspaceId, CancellationToken cancellation = default)
        => WorkspaceDiff.FromJson(await Send(
            Slow(ApiRequest.Get(WorkspacePath(workspaceId, "/diff")), Timeouts.Diff), cancellation));

    /// <summary>The request timeout outlives the command by a margin, so a finished-but-timed-out command is never
    /// reported as a network failure.</summary>
    public async Task<ExecResult> ExecAsync(string workspaceId, string command, string directory, int timeout,
        CancellationToken cancellation = default)
    {
        var body = new JsonObject
        {
            ["cmd"] = command,
            ["cwd"] = directory,
            ["timeout_seconds"] = timeout,
        };
        // The command's own limit travels as timeout_seconds, and the request limit adds
        // ExecMargin on top. For example, a timeout of 300 gives a request timeout of 360 s.
        return ExecResult.FromJson(await Send(
            Slow(ApiRequest.Json(HttpMethod.Post, WorkspacePath(workspaceId, "/exec"), body),
                timeout + Timeouts.ExecMargin), cancellation));
    }

    /// <summary>
    /// Listing services gets Timeouts.Services (60 s), and ProjectService.List parses the reply.
    /// </summary>
    public async Task<IReadOnlyList<ProjectService>> ServicesAsync(string workspaceId,
        CancellationToken cancellation = default)
        => ProjectService.List(await Send(
            Slow(ApiRequest.Get(WorkspacePath(workspaceId, "/services")), Timeouts.Services), cancellation));

    public async Task<IReadOnlyList<ProjectService>> StartServicesAsync(string workspaceId, string? composeFile,
        CancellationToken cancellation = default)
    {
        // A null composeFile is stored as a JSON null rather than left out, and build is always
        // true. The call gets Timeouts.StartServices, 960 s or sixteen minutes, which is the
        // largest constant in Timeouts.
        var body = new JsonObject { ["compose_file"] = composeFile, ["build"] = true };
        return ProjectService.List(await Send(
            Slow(ApiRequest.Json(HttpMethod.Post, WorkspacePath(workspaceId, "/services/up"), body),
                Timeouts.StartServices), cancellation));
    }

    /// <summary>
    /// This posts with no body under Timeouts.StopServices (180 s), and no reply body is returned
    /// to the caller.
    /// </summary>
    public Task StopServicesAsync(string workspaceId, CancellationToken cancellation = default)
        => ProjectsRequests.DiscardAsync(
            _api,
            Slow(ApiRequest.Json(HttpMethod.Post, WorkspacePath(workspaceId, "/services/stop"), null),
                Timeouts.StopServices),
            cancellation);

    public async Task<string> ServiceLogsAsync(string workspaceId, string? service, int tail,
        CancellationToken cancellation = default)
    {
        // The tail value is always sent, but service is added only when it is neither null nor
        // empty, so either of those sends no service query item.
        var queryItems = new List<KeyValuePair<string, string>> { ProjectsRequests.Pair("tail", ProjectsRequests.Number(tail)) };
        if (!string.IsNullOrEmpty(service))
        {
            queryItems.Add(ProjectsRequests.Pair("service", service));
        }

        JsonNode json = await Send(
            Slow(ApiRequest.Get(WorkspacePath(workspaceId, "/services/logs"), queryItems.ToArray()), Timeouts.ServiceLogs), cancellation);
        // The reply must carry a string under "log"; otherwise Malformed is thrown rather than an
        // empty text being returned.
        return Json.Str(Json.At(json, "log")) ?? throw ApiException.Malformed();
    }

    // MARK: Runners

    public async Task<IReadOnlyList<Runner>> RunnersAsync(CancellationToken cancellation = default)
        => Runner.List(await Send(ApiRequest.Get(Base + "/runners"), cancellation));

    public async Task<Runner> RunnerAsync(string id, CancellationToken cancellation = default)
        => RunnerModel(await Send(ApiRequest.Get(RunnerPath(id)), cancellation));

    /// <summary>
    /// The address form gets Timeouts.CreateRunner (45 s), whereas the SSH overload below posts to
    /// /runners/ssh under the client's default timeout.
    /// </summary>
    public async Task<Runner> CreateRunnerAsync(RunnerAddressForm form, CancellationToken cancellation = default)
        => RunnerModel(await Send(
            Slow(ApiRequest.Json(HttpMethod.Post, Base + "/runners", form.ToJson()), Timeouts.CreateRunner),
            cancellation));

    public async Task<Runner> CreateRunnerAsync(RunnerSshForm form, CancellationToken cancellation = default)
        => RunnerModel(await Send(
            ApiRequest.Json(HttpMethod.Post, Base + "/runners/ssh", form.ToJson()), cancellation));

    public Task DeleteRunnerAsync(string id, CancellationToken cancellation = default)
        => ProjectsRequests.DiscardAsync(_api, ApiRequest.Delete(RunnerPath(id)), cancellation);

    /// <summary>
    /// The check posts with no body under Timeouts.CheckRunner (45 s). ProvisionRunnerAsync below
    /// keeps the default timeout.
    /// </summary>
    public async Task<Runner> CheckRunnerAsync(string id, CancellationToken cancellation = default)
        => RunnerModel(await Send(
            Slow(ApiRequest.Json(HttpMethod.Post, RunnerPath(id, "/check"), null), Timeouts.CheckRunner),
            cancellation));

    public async Task<Runner> ProvisionRunnerAsync(string id, CancellationToken cancellation = default)
        => RunnerModel(await Send(ApiRequest.Json(HttpMethod.Post, RunnerPath(id, "/provision"), null), cancellation));

    /// <summary>Per-call timeouts for the slow Neurocode operations (seconds), exposed so callers can reason about
    /// how long a call may block.</summary>
    public static class Timeouts
    {
        /// <summary>
        /// All values are seconds as passed to Slow. ExecMargin is not a whole timeout; it is added
        /// to the caller's exec timeout.
        /// </summary>
        public const int StopWorkspace = 120;
        public const int Diff = 60;
        public const int ExecMargin = 60;
        public const int Services = 60;
        public const int StartServices = 960;
        public const int StopServices = 180;
        public const int ServiceLogs = 60;
        public const int CreateRunner = 45;
        public const int CheckRunner = 45;
    }
}
