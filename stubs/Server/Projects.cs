// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): projects, their chats, files and sharing, and the Neurocode workspaces and runners (machines).
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

/// <summary>
/// Projects with their chats, files and grants, and Neurocode: workspaces, their files, tasks, services and
/// the runners they run on. Neurocode stands in for a server that commands other machines: each workspace's
/// files live in memory (tree, read, write and diff are computed from them against the files it started
/// with), and commands, services, logs and provisioning are answered plainly from the request, with no
/// process, container or SSH behind them. Uploads live in the shared file store (Files.cs) and chats in the chat
/// area's (Chat.cs): this area keeps which project and workspace each chat belongs to.
/// </summary>
public static class ProjectsEndpoints
{
    /// <summary>The client stops paging on a shorter page.</summary>
    public const int ChatPage = 60;

    private const string Neurocode = "/api/v1/neurocode";

    public static void Map(WebApplication app, StubState state)
    {
        var data = state.Projects;
        lock (state.Gate) data.Seed(state);
        MapProjects(app, state, data);
        MapWorkspaces(app, state, data);
        MapRunners(app, state, data);
    }

    // MARK: Projects

    private static void MapProjects(WebApplication app, StubState state, ProjectsData data)
    {
        app.MapGet("/api/v1/projects", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonArray([.. data.Projects.Values.Select(project => (JsonNode)data.Summary(state, project))]));
        });

        app.MapPost("/api/v1/projects", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var name = body["name"]?.GetValue<string>()?.Trim() ?? "";
            if (name.Length == 0) return Error("Введите название проекта", 422);
            lock (state.Gate)
            {
                var now = Now();
                var project = new StubProject
                {
                    Json = new JsonObject
                    {
                        ["id"] = StubState.NewId(), ["name"] = name,
                        ["description"] = body["description"]?.GetValue<string>() ?? "",
                        ["instructions"] = body["instructions"]?.GetValue<string>() ?? "",
                        ["use_memory"] = true, ["knowledge_ids"] = new JsonArray(), ["web_search"] = true,
                        ["created_at"] = now, ["updated_at"] = now,
                    },
                    Owner = data.Me(state),
                };
                data.Projects[project.Id] = project;
                return Results.Json(project.Json.DeepClone());
            }
        });

        app.MapGet("/api/v1/projects/{id}", (string id) =>
        {
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                var knowledge = new JsonArray();
                foreach (var collectionId in project.Json["knowledge_ids"]!.AsArray().Select(item => item!.GetValue<string>()))
                {
                    if (data.Collections.OfType<JsonObject>().FirstOrDefault(item => (string?)item["id"] == collectionId) is { } collection)
                        knowledge.Add(new JsonObject { ["id"] = collectionId, ["name"] = collection["name"]?.DeepClone(), ["description"] = "", ["file_count"] = 0 });
                }
                return Results.Json(new JsonObject
                {
                    ["project"] = project.Json.DeepClone(),
                    ["files"] = new JsonArray([.. project.Files.Select(file => file.DeepClone())]),
                    ["knowledge"] = knowledge,
                    ["access_level"] = project.AccessLevel,
                    ["owner"] = project.Owner.DeepClone(),
                });
            }
        });

        app.MapMethods("/api/v1/projects/{id}", ["PATCH"], async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                if (project.AccessLevel == "reader") return Error("Недостаточно прав", 403);
                foreach (var key in new[] { "name", "description", "instructions", "use_memory", "knowledge_ids", "web_search" })
                    if (body[key] is { } value) project.Json[key] = value.DeepClone();
                project.Json["updated_at"] = Now();
                return Results.Json(project.Json.DeepClone());
            }
        });

        app.MapDelete("/api/v1/projects/{id}", (string id) =>
        {
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                if (project.AccessLevel != "owner") return Error("Удалить проект может только владелец", 403);
                data.Projects.Remove(id);
                foreach (var link in data.ChatLinks.Where(link => link.Value.ProjectId == id).ToList())
                    data.ChatLinks[link.Key] = link.Value with { ProjectId = null };
                foreach (var workspace in data.Workspaces.Values.Where(item => (string?)item.Json["project_id"] == id))
                    workspace.Json["project_id"] = null;
                return Results.Json(new { ok = true });
            }
        });

        app.MapGet("/api/v1/projects/{id}/chats", (string id, int? page) =>
        {
            lock (state.Gate)
            {
                if (!data.Projects.ContainsKey(id)) return NotFound("Проект не найден");
                return Results.Json(data.ChatPageOf(state, link => link.ProjectId == id, page));
            }
        });

        app.MapPost("/api/v1/projects/{id}/files", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            var fileId = body["file_id"]?.GetValue<string>() ?? "";
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                if (!state.Files.TryGetValue(fileId, out var upload)) return NotFound("Файл не найден");
                var file = new JsonObject { ["id"] = fileId, ["filename"] = upload.Name, ["size"] = upload.Data.Length, ["created_at"] = Now() };
                project.Files.RemoveAll(item => (string?)item["id"] == fileId);
                project.Files.Add(file);
                project.Json["updated_at"] = Now();
                return Results.Json(file.DeepClone());
            }
        });

        app.MapDelete("/api/v1/projects/{id}/files/{fileId}", (string id, string fileId) =>
        {
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                if (project.Files.RemoveAll(item => (string?)item["id"] == fileId) == 0) return NotFound("Файл не найден");
                return Results.Json(new { ok = true });
            }
        });

        // Sharing: every answer is the project's whole grant list.
        app.MapGet("/api/v1/projects/{id}/access", (string id) =>
        {
            lock (state.Gate)
                return data.Projects.TryGetValue(id, out var project) ? Results.Json(project.GrantList()) : NotFound("Проект не найден");
        });

        app.MapGet("/api/v1/projects/{id}/access/candidates", (string id) =>
        {
            lock (state.Gate)
                return data.Projects.ContainsKey(id) ? Results.Json(data.Candidates.DeepClone()) : NotFound("Проект не найден");
        });

        app.MapPut("/api/v1/projects/{id}/access", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                if (data.Grant(project, body) is { } problem) return Error(problem, 422);
                return Results.Json(project.GrantList());
            }
        });

        app.MapPut("/api/v1/projects/{id}/access/batch", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            var changes = body["changes"] as JsonArray ?? [];
            if (changes.Count > 500) return Error("Не больше 500 изменений за раз", 422);
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                foreach (var change in changes.OfType<JsonObject>())
                    if (data.Grant(project, change) is { } problem) return Error(problem, 422);
                return Results.Json(project.GrantList());
            }
        });

        app.MapDelete("/api/v1/projects/{id}/access/{type}/{subjectId}", (string id, string type, string subjectId) =>
        {
            lock (state.Gate)
            {
                if (!data.Projects.TryGetValue(id, out var project)) return NotFound("Проект не найден");
                project.Grants.RemoveAll(grant => (string?)grant["subject_type"] == type && (string?)grant["subject_id"] == subjectId);
                return Results.Json(project.GrantList());
            }
        });

        app.MapGet("/api/v1/rag/collections", () =>
        {
            lock (state.Gate)
                return Results.Json(data.Collections.DeepClone());
        });
    }

    // MARK: Workspaces

    private static void MapWorkspaces(WebApplication app, StubState state, ProjectsData data)
    {
        app.MapGet(Neurocode + "/capabilities", () => new JsonObject
        {
            ["enabled"] = true,
            ["executor"] = new JsonObject { ["ok"] = true, ["error"] = "" },
            ["can_add_runners"] = true,
            ["runtimes"] = new JsonArray("sandbox", "files"),
            ["command_timeout_seconds"] = 120,
            ["max_command_timeout_seconds"] = 600,
        });

        app.MapGet(Neurocode + "/catalog/skills", () => { lock (state.Gate) return Results.Json(data.Skills.DeepClone()); });
        app.MapGet(Neurocode + "/catalog/toolsets", () => { lock (state.Gate) return Results.Json(data.Toolsets.DeepClone()); });

        app.MapGet(Neurocode + "/workspaces", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonArray([.. data.Workspaces.Values.Select(workspace =>
                {
                    var json = workspace.Json.DeepClone().AsObject();
                    json["task_count"] = workspace.Tasks.Count;
                    json["last_task"] = workspace.Tasks.FirstOrDefault()?.DeepClone();
                    return (JsonNode)json;
                })]));
        });

        app.MapPost(Neurocode + "/workspaces", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var name = body["name"]?.GetValue<string>()?.Trim() ?? "";
            if (name.Length == 0) return Error("Введите название среды", 422);
            lock (state.Gate)
            {
                if (data.Workspaces.Values.Any(item => (string?)item.Json["name"] == name))
                    return Results.Json(new JsonObject { ["detail"] = new JsonObject { ["code"] = "workspace_name_taken", ["message"] = "Среда с таким названием уже есть" } }, statusCode: 409);
                var projectId = body["project_id"]?.GetValue<string>();
                if (projectId is not null && !data.Projects.ContainsKey(projectId)) return NotFound("Проект не найден");
                var runnerId = body["runner_id"]?.GetValue<string>();
                if (runnerId is not null && data.Runner(state, runnerId) is null) return NotFound("Машина не найдена");
                var now = Now();
                var workspace = new StubWorkspace(new JsonObject
                {
                    ["id"] = StubState.NewId(), ["name"] = name, ["project_id"] = projectId, ["description"] = "",
                    ["repo_url"] = "", ["repo_branch"] = "", ["runtime"] = body["runtime"]?.GetValue<string>() ?? "sandbox",
                    ["runner_id"] = runnerId == "default" ? null : runnerId, ["instructions"] = "",
                    ["toolsets"] = new JsonArray(), ["skill_ids"] = new JsonArray(), ["status"] = "ready", ["last_error"] = null,
                    ["disk_bytes"] = 0, ["created_at"] = now, ["updated_at"] = now,
                });
                data.Workspaces[workspace.Id] = workspace;
                return Results.Json(workspace.Json.DeepClone());
            }
        });

        app.MapGet(Neurocode + "/workspaces/{id}", (string id) => WithWorkspace(state, data, id, workspace =>
        {
            var runner = data.Runner(state, (string?)workspace.Json["runner_id"] ?? "default");
            return Results.Json(new JsonObject
            {
                ["workspace"] = workspace.Json.DeepClone(),
                ["last_task"] = workspace.Tasks.FirstOrDefault()?.DeepClone(),
                ["task_count"] = workspace.Tasks.Count,
                ["running"] = workspace.Tasks.Any(task => (string?)task["status"] == "running"),
                ["runner"] = runner?.DeepClone(),
                ["services_enabled"] = runner?["services_enabled"]?.GetValue<bool>() ?? false,
            });
        }));

        app.MapMethods(Neurocode + "/workspaces/{id}", ["PATCH"], async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            return WithWorkspace(state, data, id, workspace =>
            {
                if (body["name"]?.GetValue<string>() is { } name
                    && data.Workspaces.Values.Any(item => item != workspace && (string?)item.Json["name"] == name))
                    return Results.Json(new JsonObject { ["detail"] = new JsonObject { ["code"] = "workspace_name_taken", ["message"] = "Среда с таким названием уже есть" } }, statusCode: 409);
                foreach (var key in new[] { "name", "description", "repo_url", "repo_branch", "instructions", "toolsets", "skill_ids" })
                    if (body[key] is { } value) workspace.Json[key] = value.DeepClone();
                workspace.Json["updated_at"] = Now();
                return Results.Json(workspace.Json.DeepClone());
            });
        });

        app.MapDelete(Neurocode + "/workspaces/{id}", (string id) => WithWorkspace(state, data, id, workspace =>
        {
            data.Workspaces.Remove(workspace.Id);
            foreach (var link in data.ChatLinks.Where(link => link.Value.WorkspaceId == workspace.Id).ToList())
                data.ChatLinks[link.Key] = link.Value with { WorkspaceId = null };
            return Results.Json(new { ok = true });
        }));

        app.MapPost(Neurocode + "/workspaces/{id}/stop", (string id) => WithWorkspace(state, data, id, workspace =>
        {
            workspace.Json["status"] = "hibernated";
            workspace.Json["updated_at"] = Now();
            foreach (var service in workspace.Services) Stop(service);
            return Results.Json(workspace.Json.DeepClone());
        }));

        app.MapGet(Neurocode + "/workspaces/{id}/chats", (string id, int? page) =>
            WithWorkspace(state, data, id, workspace => Results.Json(data.ChatPageOf(state, link => link.WorkspaceId == workspace.Id, page))));

        app.MapGet(Neurocode + "/workspaces/{id}/tasks", (string id) =>
            WithWorkspace(state, data, id, workspace => Results.Json(new JsonArray([.. workspace.Tasks.Select(task => task.DeepClone())]))));

        app.MapGet(Neurocode + "/workspaces/{id}/resources", (string id) => WithWorkspace(state, data, id, workspace =>
        {
            var skillIds = workspace.Json["skill_ids"]!.AsArray().Select(item => item!.GetValue<string>()).ToHashSet();
            var toolsetNames = workspace.Json["toolsets"]!.AsArray().Select(item => item!.GetValue<string>()).ToHashSet();
            return Results.Json(new JsonObject
            {
                ["skills"] = new JsonArray([.. data.Skills.OfType<JsonObject>()
                    .Where(skill => skillIds.Count == 0 || skillIds.Contains((string)skill["id"]!))
                    .Select(skill => (JsonNode)new JsonObject { ["name"] = skill["name"]?.DeepClone() })]),
                ["toolsets"] = new JsonArray([.. data.Toolsets.OfType<JsonObject>()
                    .Where(toolset => toolsetNames.Count == 0 || toolsetNames.Contains((string)toolset["name"]!))
                    .Select(toolset =>
                    {
                        var json = toolset.DeepClone().AsObject();
                        json["available"] = true;
                        json["tools_count"] = toolset["tools_count"]?.DeepClone() ?? 0;
                        return (JsonNode)json;
                    })]),
                ["all_skills"] = skillIds.Count == 0,
                ["all_toolsets"] = toolsetNames.Count == 0,
            });
        }));

        // The workspace's files, kept in memory.
        app.MapGet(Neurocode + "/workspaces/{id}/tree", (string id, string? path) => WithWorkspace(state, data, id, workspace =>
        {
            var directory = (path ?? "").Trim('/');
            var prefix = directory.Length == 0 ? "" : directory + "/";
            if (directory.Length > 0 && !workspace.Files.Keys.Any(file => file.StartsWith(prefix, StringComparison.Ordinal)))
                return NotFound("Папка не найдена");
            var entries = new SortedDictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (var (file, content) in workspace.Files)
            {
                if (!file.StartsWith(prefix, StringComparison.Ordinal)) continue;
                var rest = file[prefix.Length..];
                var slash = rest.IndexOf('/');
                var entry = prefix + (slash < 0 ? rest : rest[..slash]);
                entries[entry] = slash < 0
                    ? new JsonObject { ["path"] = entry, ["type"] = "file", ["size"] = Encoding.UTF8.GetByteCount(content) }
                    : new JsonObject { ["path"] = entry, ["type"] = "dir" };
            }
            return Results.Json(new JsonObject { ["entries"] = new JsonArray([.. entries.Values]), ["truncated"] = false });
        }));

        app.MapGet(Neurocode + "/workspaces/{id}/file", (string id, string path, int? offset, int? limit) => WithWorkspace(state, data, id, workspace =>
        {
            if (!workspace.Files.TryGetValue(path.Trim('/'), out var content)) return NotFound("Файл не найден");
            var start = Math.Clamp(offset ?? 0, 0, content.Length);
            var length = Math.Min(Math.Max(limit ?? 100_000, 1), content.Length - start);
            var next = start + length;
            return Results.Json(new JsonObject
            {
                ["is_text"] = true,
                ["text"] = content.Substring(start, length),
                ["total_chars"] = content.Length,
                ["offset"] = start,
                ["next_offset"] = next < content.Length ? next : null,
            });
        }));

        app.MapPut(Neurocode + "/workspaces/{id}/file", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            var path = body["path"]?.GetValue<string>()?.Trim('/') ?? "";
            if (path.Length == 0 || path.Split('/').Any(part => part is "" or "." or "..")) return Error("Неверный путь", 422);
            return WithWorkspace(state, data, id, workspace =>
            {
                workspace.Files[path] = body["content"]?.GetValue<string>() ?? "";
                workspace.Json["disk_bytes"] = workspace.Files.Values.Sum(text => (long)Encoding.UTF8.GetByteCount(text));
                workspace.Json["updated_at"] = Now();
                return Results.Json(new { ok = true });
            });
        });

        app.MapGet(Neurocode + "/workspaces/{id}/diff", (string id) =>
            WithWorkspace(state, data, id, workspace => Results.Json(StubDiff.Of(workspace.Baseline, workspace.Files))));

        // A command is not run: the answer quotes it, and "pwd", "echo", "ls" and "cat" read the request and
        // the in-memory files.
        app.MapPost(Neurocode + "/workspaces/{id}/exec", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            var command = body["cmd"]?.GetValue<string>() ?? "";
            var directory = body["cwd"]?.GetValue<string>() ?? "/work";
            return WithWorkspace(state, data, id, workspace =>
            {
                var (exit, output, error) = StubDiff.Answer(workspace.Files, command, directory);
                return Results.Json(new JsonObject
                {
                    ["exit_code"] = exit, ["stdout"] = output, ["stderr"] = error,
                    ["timed_out"] = false, ["duration_ms"] = 1, ["truncated"] = false,
                });
            });
        });

        app.MapGet(Neurocode + "/workspaces/{id}/services", (string id) =>
            WithWorkspace(state, data, id, workspace => Results.Json(ServiceList(workspace))));

        app.MapPost(Neurocode + "/workspaces/{id}/services/up", async (string id, HttpRequest request) =>
        {
            var body = await Body(request);
            var composeFile = body["compose_file"]?.GetValue<string>();
            return WithWorkspace(state, data, id, workspace =>
            {
                var file = composeFile ?? new[] { "docker-compose.yml", "docker-compose.yaml", "compose.yml", "compose.yaml" }
                    .FirstOrDefault(workspace.Files.ContainsKey);
                if (file is null || !workspace.Files.TryGetValue(file, out var compose)) return Error("В среде нет compose-файла", 422);
                var names = StubDiff.ComposeServices(compose);
                if (names.Count == 0) return Error($"В {file} не описано ни одного сервиса", 422);
                var port = 8000;
                workspace.Services.Clear();
                foreach (var name in names)
                {
                    port++;
                    workspace.Services.Add(new JsonObject
                    {
                        ["service"] = name, ["name"] = workspace.Json["name"] + "-" + name + "-1",
                        ["state"] = "running", ["status"] = "Up 1 second", ["health"] = "",
                        ["ports"] = new JsonArray(new JsonObject { ["published"] = port, ["target"] = port, ["protocol"] = "tcp", ["url"] = $"http://localhost:{port}" }),
                    });
                    workspace.Log.Add($"{name}  | started from {file}");
                }
                return Results.Json(ServiceList(workspace));
            });
        });

        app.MapPost(Neurocode + "/workspaces/{id}/services/stop", (string id) => WithWorkspace(state, data, id, workspace =>
        {
            foreach (var service in workspace.Services)
            {
                Stop(service);
                workspace.Log.Add($"{service["service"]}  | stopped");
            }
            return Results.Json(new { ok = true });
        }));

        app.MapGet(Neurocode + "/workspaces/{id}/services/logs", (string id, int? tail, string? service) => WithWorkspace(state, data, id, workspace =>
        {
            var lines = workspace.Log.Where(line => service is null || line.StartsWith(service + " ", StringComparison.Ordinal)).ToList();
            var count = Math.Max(0, tail ?? 100);
            return Results.Json(new JsonObject { ["log"] = string.Join("\n", lines.Skip(Math.Max(0, lines.Count - count))) });
        }));
    }

    private static JsonObject ServiceList(StubWorkspace workspace) =>
        new() { ["services"] = new JsonArray([.. workspace.Services.Select(service => service.DeepClone())]) };

    private static void Stop(JsonObject service)
    {
        service["state"] = "exited";
        service["status"] = "Exited (0) 1 second ago";
        service["ports"] = new JsonArray();
    }

    // MARK: Runners

    private static void MapRunners(WebApplication app, StubState state, ProjectsData data)
    {
        app.MapGet(Neurocode + "/runners", () =>
        {
            lock (state.Gate)
            {
                foreach (var runner in data.Runners.Values) ProjectsData.Advance(runner);
                return Results.Json(new JsonArray([.. data.Runners.Values.Select(runner => runner.DeepClone()), .. data.DeviceRunners(state)]));
            }
        });

        app.MapGet(Neurocode + "/runners/{id}", (string id) => WithRunner(state, data, id, runner =>
        {
            ProjectsData.Advance(runner);
            return Results.Json(runner.DeepClone());
        }));

        app.MapPost(Neurocode + "/runners", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var name = body["name"]?.GetValue<string>()?.Trim() ?? "";
            var baseUrl = body["base_url"]?.GetValue<string>()?.Trim() ?? "";
            if (name.Length == 0 || !Uri.TryCreate(baseUrl, UriKind.Absolute, out _)) return Error("Укажите название и адрес раннера", 422);
            lock (state.Gate)
            {
                var runner = ProjectsData.NewRunner(name, body["kind"]?.GetValue<string>() ?? "docker", baseUrl, (string?)state.User["id"]);
                runner["status"] = "online";
                runner["last_seen_at"] = Now();
                data.Runners[(string)runner["id"]!] = runner;
                return Results.Json(runner.DeepClone());
            }
        });

        app.MapPost(Neurocode + "/runners/ssh", async (HttpRequest request) =>
        {
            var body = await Body(request);
            var name = body["name"]?.GetValue<string>()?.Trim() ?? "";
            var host = body["host"]?.GetValue<string>()?.Trim() ?? "";
            if (name.Length == 0 || host.Length == 0) return Error("Укажите название и адрес машины", 422);
            if ((body["password"]?.GetValue<string>() ?? "").Length == 0 && (body["private_key"]?.GetValue<string>() ?? "").Length == 0)
                return Error("Нужен пароль или SSH-ключ", 422);
            lock (state.Gate)
            {
                var runner = ProjectsData.NewRunner(name, "docker", $"https://{host}:8090", (string?)state.User["id"]);
                runner["ssh_host"] = host;
                runner["managed"] = true;
                ProjectsData.Provision(runner, $"{body["username"]?.GetValue<string>() ?? "root"}@{host}:{body["port"]?.GetValue<int>() ?? 22}");
                data.Runners[(string)runner["id"]!] = runner;
                return Results.Json(runner.DeepClone());
            }
        });

        app.MapDelete(Neurocode + "/runners/{id}", (string id) => WithRunner(state, data, id, runner =>
        {
            if (id == "default") return Error("Встроенную машину удалить нельзя", 403);
            data.Runners.Remove(id);
            foreach (var workspace in data.Workspaces.Values.Where(item => (string?)item.Json["runner_id"] == id))
                workspace.Json["runner_id"] = null;
            return Results.Json(new { ok = true });
        }));

        app.MapPost(Neurocode + "/runners/{id}/check", (string id) => WithRunner(state, data, id, runner =>
        {
            ProjectsData.Advance(runner);
            if ((string?)runner["provision_status"] != "running" && (string?)runner["provision_status"] != "failed")
            {
                runner["status"] = "online";
                runner["last_error"] = null;
            }
            runner["last_seen_at"] = Now();
            return Results.Json(runner.DeepClone());
        }));

        app.MapPost(Neurocode + "/runners/{id}/provision", (string id) => WithRunner(state, data, id, runner =>
        {
            if (runner["ssh_host"] is null) return Error("Машина подключена по адресу: установка не нужна", 422);
            ProjectsData.Provision(runner, (string)runner["ssh_host"]!);
            return Results.Json(runner.DeepClone());
        }));
    }

    // MARK: Helpers

    private static IResult WithWorkspace(StubState state, ProjectsData data, string id, Func<StubWorkspace, IResult> answer)
    {
        lock (state.Gate)
            return data.Workspaces.TryGetValue(id, out var workspace) ? answer(workspace) : NotFound("Среда не найдена");
    }

    private static IResult WithRunner(StubState state, ProjectsData data, string id, Func<JsonObject, IResult> answer)
    {
        lock (state.Gate)
            return data.Runners.TryGetValue(id, out var runner) ? answer(runner) : NotFound("Машина не найдена");
    }

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static async Task<JsonObject> Body(HttpRequest request)
    {
        if (request.ContentLength is 0) return [];
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    private static IResult Error(string detail, int status = 400) => Results.Json(new { detail }, statusCode: status);

    private static IResult NotFound(string detail) => Error(detail, 404);
}

/// <summary>The Projects and Neurocode part of the stand-in's state.</summary>
public sealed partial class StubState
{
    public ProjectsData Projects { get; } = new();
}

public sealed class StubProject
{
    public required JsonObject Json { get; init; }

    public required JsonObject Owner { get; init; }

    public string Id => (string)Json["id"]!;

    /// <summary>The caller's level: the stand-in user owns what they create.</summary>
    public string AccessLevel { get; set; } = "owner";

    public List<JsonObject> Files { get; } = [];

    public List<JsonObject> Grants { get; } = [];

    public JsonObject GrantList() => new() { ["grants"] = new JsonArray([.. Grants.Select(grant => grant.DeepClone())]) };
}

public sealed record ChatLink(string? ProjectId, string? WorkspaceId);

public sealed class StubWorkspace(JsonObject json)
{
    public JsonObject Json { get; } = json;

    public string Id => (string)Json["id"]!;

    /// <summary>The files by relative path, and the files it started with (what the diff compares with).</summary>
    public SortedDictionary<string, string> Files { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> Baseline { get; } = new(StringComparer.Ordinal);

    /// <summary>Newest first.</summary>
    public List<JsonObject> Tasks { get; } = [];

    public List<JsonObject> Services { get; } = [];

    public List<string> Log { get; } = [];
}

public sealed class ProjectsData
{
    public Dictionary<string, StubProject> Projects { get; } = [];

    /// <summary>
    /// Which project and workspace each chat of the chat area belongs to: a turn carrying a
    /// <c>project_id</c>/<c>workspace_id</c> records its chat through <see cref="Link"/>.
    /// </summary>
    public Dictionary<string, ChatLink> ChatLinks { get; } = [];

    public void Link(string chatId, string? projectId, string? workspaceId) => ChatLinks[chatId] = new ChatLink(projectId, workspaceId);

    public Dictionary<string, StubWorkspace> Workspaces { get; } = [];

    public Dictionary<string, JsonObject> Runners { get; } = [];

    public JsonArray Collections { get; private set; } = [];

    public JsonObject Candidates { get; private set; } = [];

    public JsonArray Skills { get; private set; } = [];

    public JsonArray Toolsets { get; private set; } = [];

    public JsonObject Me(StubState state) => new() { ["id"] = state.User["id"]?.DeepClone(), ["name"] = state.User["name"]?.DeepClone(), ["email"] = state.User["email"]?.DeepClone() };

    /// <summary>
    /// Starting data from <c>data.json</c> under "projects" (collections, candidates, skills, toolsets, runners),
    /// else a small default set; the built-in runner "default" is always there.
    /// </summary>
    internal void Seed(StubState state)
    {
        var seed = state.Data["projects"] as JsonObject;
        Collections = seed?["collections"]?.DeepClone().AsArray() ?? new JsonArray(
            new JsonObject { ["id"] = "kb-docs", ["name"] = "Документы", ["parent_id"] = null, ["kind"] = "folder" },
            new JsonObject { ["id"] = "kb-contracts", ["name"] = "Договоры", ["parent_id"] = "kb-docs", ["kind"] = "collection" },
            new JsonObject { ["id"] = "kb-faq", ["name"] = "Вопросы клиентов", ["parent_id"] = null, ["kind"] = "collection" });
        Candidates = seed?["candidates"]?.DeepClone().AsObject() ?? new JsonObject
        {
            ["users"] = new JsonArray(
                new JsonObject { ["id"] = "u-anna", ["name"] = "Анна Петрова", ["email"] = "anna@localhost", ["team_ids"] = new JsonArray("t-legal") },
                new JsonObject { ["id"] = "u-ivan", ["name"] = "Иван Соколов", ["email"] = "ivan@localhost", ["team_ids"] = new JsonArray() }),
            ["companies"] = new JsonArray(new JsonObject { ["id"] = "t-legal", ["name"] = "Юридический отдел" }),
        };
        Skills = seed?["skills"]?.DeepClone().AsArray() ?? new JsonArray(
            new JsonObject { ["id"] = "sk-review", ["name"] = "Ревью кода", ["description"] = "Проверяет изменения перед коммитом" },
            new JsonObject { ["id"] = "sk-tests", ["name"] = "Тесты", ["description"] = "Пишет и запускает тесты" });
        Toolsets = seed?["toolsets"]?.DeepClone().AsArray() ?? new JsonArray(
            new JsonObject { ["name"] = "github", ["title"] = "GitHub", ["description"] = "Задачи и pull request", ["tools_count"] = 12 },
            new JsonObject { ["name"] = "postgres", ["title"] = "PostgreSQL", ["description"] = "Запросы к базе", ["tools_count"] = 3 });
        var builtIn = NewRunner("Встроенная машина", "microvm", "", null);
        builtIn["id"] = "default";
        builtIn["status"] = "online";
        builtIn["last_seen_at"] = ProjectsEndpoints.Now();
        builtIn["services_enabled"] = true;
        Runners["default"] = builtIn;
        foreach (var runner in (seed?["runners"] as JsonArray ?? []).OfType<JsonObject>())
            Runners[(string)runner["id"]!] = runner.DeepClone().AsObject();
    }

    public JsonObject Summary(StubState state, StubProject project)
    {
        var json = project.Json.DeepClone().AsObject();
        json["chat_count"] = ChatLinks.Count(link => link.Value.ProjectId == project.Id && state.Chat.Chats.ContainsKey(link.Key));
        json["file_count"] = project.Files.Count;
        json["access_level"] = project.AccessLevel;
        json["owner"] = project.Owner.DeepClone();
        return json;
    }

    /// <summary>The linked chats of the chat area, newest first, <see cref="ProjectsEndpoints.ChatPage"/> a page,
    /// pages from 1.</summary>
    public JsonArray ChatPageOf(StubState state, Func<ChatLink, bool> filter, int? page) => new([.. ChatLinks
        .Where(link => filter(link.Value) && state.Chat.Chats.ContainsKey(link.Key))
        .Select(link => (Chat: state.Chat.Chats[link.Key], Link: link.Value))
        .OrderByDescending(item => item.Chat.UpdatedAt)
        .Skip((Math.Max(1, page ?? 1) - 1) * ProjectsEndpoints.ChatPage)
        .Take(ProjectsEndpoints.ChatPage)
        .Select(item =>
        {
            var json = item.Chat.Info();
            json["project_id"] = item.Link.ProjectId;
            json["workspace_id"] = item.Link.WorkspaceId;
            json["read_only"] = item.Chat.UserId is { } owner && owner != (string?)state.User["id"];
            return (JsonNode)json;
        })]);

    /// <summary>Adds or changes one grant; the label is the candidate's name. Null when it went through.</summary>
    public string? Grant(StubProject project, JsonNode change)
    {
        var type = change["subject_type"]?.GetValue<string>();
        var subjectId = change["subject_id"]?.GetValue<string>();
        var level = change["level"]?.GetValue<string>();
        if (type is not ("user" or "company") || subjectId is null || level is not ("reader" or "editor"))
            return "Неверная выдача доступа";
        var list = Candidates[type == "user" ? "users" : "companies"] as JsonArray ?? [];
        var label = list.OfType<JsonObject>().FirstOrDefault(item => (string?)item["id"] == subjectId)?["name"]?.GetValue<string>() ?? subjectId;
        project.Grants.RemoveAll(grant => (string?)grant["subject_type"] == type && (string?)grant["subject_id"] == subjectId);
        project.Grants.Add(new JsonObject { ["subject_type"] = type, ["subject_id"] = subjectId, ["label"] = label, ["level"] = level });
        return null;
    }

    /// <summary>A runner by id: one of this area's, or a registered device (this computer as a machine).</summary>
    public JsonObject? Runner(StubState state, string id) =>
        Runners.GetValueOrDefault(id) ?? DeviceRunners(state).FirstOrDefault(runner => (string?)runner["id"] == id);

    /// <summary>The registered devices as runners of kind "device", online while connected.</summary>
    public IEnumerable<JsonObject> DeviceRunners(StubState state) => state.Devices.Registered.Values.Select(device =>
    {
        var runner = NewRunner(device.Name, "device", "", device.UserId);
        runner["id"] = device.RunnerId;
        runner["status"] = state.Devices.Socket(device.Id) is null ? "offline" : "online";
        runner["services_enabled"] = false;
        return runner;
    });

    internal static JsonObject NewRunner(string name, string kind, string baseUrl, string? userId)
    {
        var now = ProjectsEndpoints.Now();
        return new JsonObject
        {
            ["id"] = StubState.NewId(), ["name"] = name, ["kind"] = kind, ["base_url"] = baseUrl,
            ["status"] = "unknown", ["last_error"] = null, ["last_seen_at"] = null,
            ["capacity"] = new JsonObject { ["slots_total"] = 4, ["slots_free"] = 4 },
            ["provision_status"] = "idle", ["provision_log"] = new JsonArray(),
            ["created_at"] = now, ["updated_at"] = now,
            ["shared"] = userId is null, ["user_id"] = userId, ["managed"] = false, ["services_enabled"] = kind == "docker",
        };
    }

    private static readonly string[] ProvisionSteps = ["connect", "sudo", "docker", "upload", "build", "start", "firewall", "verify"];

    /// <summary>Starts an installation: the log opens with the connection to the given target.</summary>
    internal static void Provision(JsonObject runner, string target)
    {
        runner["provision_status"] = "running";
        runner["status"] = "unknown";
        runner["provision_log"] = new JsonArray(new JsonObject { ["step"] = "connect", ["status"] = "running", ["output"] = "Подключение к " + target });
    }

    /// <summary>Each read of a runner being installed moves its installation one step on; after the last step
    /// it is online.</summary>
    internal static void Advance(JsonObject runner)
    {
        if ((string?)runner["provision_status"] != "running") return;
        var log = runner["provision_log"]!.AsArray();
        var last = log[^1]!.AsObject();
        last["status"] = "done";
        var index = Array.IndexOf(ProvisionSteps, (string?)last["step"]);
        if (index + 1 < ProvisionSteps.Length)
        {
            log.Add(new JsonObject { ["step"] = ProvisionSteps[index + 1], ["status"] = "running", ["output"] = "" });
            return;
        }
        runner["provision_status"] = "done";
        runner["status"] = "online";
        runner["last_seen_at"] = ProjectsEndpoints.Now();
        runner["updated_at"] = ProjectsEndpoints.Now();
    }
}

/// <summary>The diff and command answers the stand-in computes from a workspace's files.</summary>
internal static class StubDiff
{
    /// <summary>The git diff of the current files against the starting ones: one "diff --git" block per changed
    /// file, a whole-file hunk from a line-by-line comparison.</summary>
    public static JsonObject Of(IReadOnlyDictionary<string, string> baseline, IReadOnlyDictionary<string, string> current)
    {
        var files = new JsonArray();
        var text = new StringBuilder();
        foreach (var path in baseline.Keys.Union(current.Keys).Order(StringComparer.Ordinal))
        {
            var before = baseline.GetValueOrDefault(path);
            var after = current.GetValueOrDefault(path);
            if (before == after) continue;
            var status = before is null ? "added" : after is null ? "deleted" : "modified";
            files.Add(new JsonObject { ["path"] = path, ["status"] = status });
            var oldLines = Lines(before);
            var newLines = Lines(after);
            text.Append($"diff --git a/{path} b/{path}\n");
            if (status == "added") text.Append("new file mode 100644\n");
            if (status == "deleted") text.Append("deleted file mode 100644\n");
            text.Append(before is null ? "--- /dev/null\n" : $"--- a/{path}\n");
            text.Append(after is null ? "+++ /dev/null\n" : $"+++ b/{path}\n");
            text.Append($"@@ -{(oldLines.Length == 0 ? 0 : 1)},{oldLines.Length} +{(newLines.Length == 0 ? 0 : 1)},{newLines.Length} @@\n");
            foreach (var line in Compare(oldLines, newLines)) text.Append(line).Append('\n');
        }
        return new JsonObject { ["git"] = true, ["files"] = files, ["diff"] = text.ToString() };
    }

    private static string[] Lines(string? text) =>
        string.IsNullOrEmpty(text) ? [] : text.TrimEnd('\n').Split('\n');

    /// <summary>Longest common subsequence of lines, written as " ", "-" and "+" lines.</summary>
    private static List<string> Compare(string[] before, string[] after)
    {
        var common = new int[before.Length + 1, after.Length + 1];
        for (var i = before.Length - 1; i >= 0; i--)
            for (var j = after.Length - 1; j >= 0; j--)
                common[i, j] = before[i] == after[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
        var lines = new List<string>();
        int a = 0, b = 0;
        while (a < before.Length || b < after.Length)
        {
            if (a < before.Length && b < after.Length && before[a] == after[b]) { lines.Add(" " + before[a]); a++; b++; }
            else if (b < after.Length && (a == before.Length || common[a, b + 1] >= common[a + 1, b])) lines.Add("+" + after[b++]);
            else lines.Add("-" + before[a++]);
        }
        return lines;
    }

    /// <summary>"pwd", "echo", "ls" and "cat" read the request and the files; anything else is quoted back, as
    /// no command runs here.</summary>
    public static (int Exit, string Output, string Error) Answer(IReadOnlyDictionary<string, string> files, string command, string directory)
    {
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var relative = directory.StartsWith("/work", StringComparison.Ordinal) ? directory[5..].Trim('/') : directory.Trim('/');
        string Resolve(string path) => (relative.Length == 0 ? path : relative + "/" + path).Trim('/');
        switch (words.FirstOrDefault())
        {
            case "pwd":
                return (0, directory + "\n", "");
            case "echo":
                return (0, string.Join(' ', words.Skip(1)) + "\n", "");
            case "ls":
                var prefix = words.Length > 1 ? Resolve(words[1]) : relative;
                prefix = prefix.Length == 0 ? "" : prefix + "/";
                var names = files.Keys.Where(path => path.StartsWith(prefix, StringComparison.Ordinal))
                    .Select(path => path[prefix.Length..].Split('/')[0]).Distinct().Order(StringComparer.Ordinal);
                return (0, string.Concat(names.Select(name => name + "\n")), "");
            case "cat" when words.Length > 1:
                return files.TryGetValue(Resolve(words[1]), out var content)
                    ? (0, content, "")
                    : (1, "", $"cat: {words[1]}: No such file or directory\n");
            default:
                return (0, $"{directory}$ {command}\n", "");
        }
    }

    /// <summary>The service names under "services:" in a compose file.</summary>
    public static List<string> ComposeServices(string compose)
    {
        var names = new List<string>();
        var inServices = false;
        foreach (var line in compose.Replace("\r", "").Split('\n'))
        {
            if (line.Length == 0 || line.TrimStart().StartsWith('#')) continue;
            if (!char.IsWhiteSpace(line[0])) { inServices = line.TrimEnd() == "services:"; continue; }
            var indent = line.Length - line.TrimStart().Length;
            if (inServices && indent == 2 && line.TrimEnd().EndsWith(':')) names.Add(line.Trim().TrimEnd(':'));
        }
        return names;
    }
}
