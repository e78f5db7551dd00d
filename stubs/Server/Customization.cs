// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): customization — skills, object access, integrations (MCP servers), plugins, workflow scenarios and their runs, and the Yandex account lookup.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

public sealed partial class StubState
{
    /// <summary>The customization section's state.</summary>
    public CustomizationStub Customization { get; } = new();
}

/// <summary>Everything the customization endpoints keep. Rows are the JSON the client reads.</summary>
public sealed class CustomizationStub
{
    public List<JsonObject> Skills { get; } = [];
    /// <summary>Each skill's files: path → bytes.</summary>
    public Dictionary<string, Dictionary<string, byte[]>> SkillFiles { get; } = [];
    public List<JsonObject> Folders { get; } = [new() { ["id"] = "folder-1", ["name"] = "Продажи", ["team_id"] = "team-1" }];
    public List<JsonObject> Builtin { get; } =
    [
        new() { ["name"] = "docx", ["description"] = "Создание и правка документов Word." },
        new() { ["name"] = "xlsx", ["description"] = "Работа с таблицами Excel." },
    ];
    /// <summary>Colleagues and teams the access dialogs offer.</summary>
    public List<JsonObject> Users { get; } =
    [
        new() { ["id"] = "user-2", ["name"] = "Анна Смирнова", ["email"] = "anna@localhost", ["team_ids"] = new JsonArray("team-1") },
        new() { ["id"] = "user-3", ["name"] = "Борис Петров", ["email"] = "boris@localhost", ["team_ids"] = new JsonArray() },
    ];
    public List<JsonObject> Teams { get; } = [new() { ["id"] = "team-1", ["name"] = "Продажи" }];
    /// <summary>Grants by "resource/id".</summary>
    public Dictionary<string, List<JsonObject>> Grants { get; } = [];
    public List<JsonObject> Integrations { get; } = [];
    /// <summary>Operation ids already used to create an integration → its id.</summary>
    public Dictionary<string, string> Operations { get; } = [];
    /// <summary>Telegram login progress by integration id.</summary>
    public Dictionary<string, TelegramLogin> TelegramLogins { get; } = [];
    /// <summary>2FA passwords of stand-in Telegram accounts, by phone.</summary>
    public Dictionary<string, string> TelegramPasswords { get; } = [];
    /// <summary>The Yandex accounts the stand-in knows: OAuth token → email.</summary>
    public Dictionary<string, string> YandexAccounts { get; } = [];
    public List<JsonObject> Corporate { get; } =
    [
        new() { ["key"] = "corp-crm", ["name"] = "Корпоративная CRM", ["available"] = true },
        new() { ["key"] = "corp-wiki", ["name"] = "База знаний компании", ["available"] = false },
    ];
    public List<JsonObject> Plugins { get; } = [];
    /// <summary>Projects that use a plugin (the projects area owns projects): plugin id → projects.</summary>
    public Dictionary<string, List<JsonObject>> PluginProjects { get; } = [];
    public List<Scenario> Scenarios { get; } = [];
    public List<JsonObject> LibraryNodes { get; } =
    [
        new() { ["id"] = "preset-action", ["kind"] = "action", ["title"] = "Действие", ["config"] = new JsonObject { ["instruction"] = "" }, ["preset"] = true },
        new() { ["id"] = "preset-condition", ["kind"] = "condition", ["title"] = "Условие", ["config"] = new JsonObject { ["branches"] = new JsonArray() }, ["preset"] = true },
    ];
    /// <summary>Agent triggers that run a workflow (agents own them): rows with a <c>scenario_id</c>.</summary>
    public List<JsonObject> WorkflowTriggers { get; } = [];

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public Scenario? Scenario(string id) => Scenarios.FirstOrDefault(item => (string?)item.Row["id"] == id);

    /// <summary>
    /// Runs a scenario's current graph: from the start node along the edges, a condition taking the
    /// first branch whose rules the values meet (else "else"); every node of the graph gets one record.
    /// </summary>
    public JsonObject Run(string scenarioId, string userId, string source, JsonObject values, DateTimeOffset startedAt, bool fails = false, string? userName = null)
    {
        var scenario = Scenario(scenarioId) ?? throw new KeyNotFoundException(scenarioId);
        var graph = scenario.Current["graph"]?.AsObject() ?? new JsonObject { ["nodes"] = new JsonArray(), ["edges"] = new JsonArray() };
        var nodes = graph["nodes"]!.AsArray().OfType<JsonObject>().ToList();
        var edges = graph["edges"]!.AsArray().OfType<JsonObject>().ToList();
        var path = new List<string>();
        var branches = new JsonArray();
        var current = nodes.FirstOrDefault(node => (string?)node["kind"] == "start");
        while (current is not null && !path.Contains((string)current["id"]!))
        {
            var id = (string)current["id"]!;
            path.Add(id);
            var port = "out";
            if ((string?)current["kind"] == "condition")
            {
                var taken = current["config"]?["branches"]?.AsArray().OfType<JsonObject>().FirstOrDefault(branch => Meets(branch, values));
                port = (string?)taken?["id"] ?? "else";
                branches.Add(new JsonObject { ["node_id"] = id, ["port"] = port, ["reason"] = taken is null ? "ни одно условие не выполнено" : "выполнено условие «" + taken["label"] + "»" });
            }
            var next = edges.FirstOrDefault(edge => (string?)edge["source"] == id && ((string?)edge["port"] ?? "out") == port);
            current = next is null ? null : nodes.FirstOrDefault(node => (string?)node["id"] == (string?)next["target"]);
        }
        var failedAt = fails && path.Count > 0 ? path[^1] : null;
        var started = startedAt.ToUnixTimeMilliseconds();
        var records = new JsonArray();
        var cards = new Dictionary<string, JsonObject>();
        var step = 0;
        foreach (var node in nodes)
        {
            var id = (string)node["id"]!;
            var index = path.IndexOf(id);
            var status = index < 0 ? "skipped" : id == failedAt ? "failed" : "ok";
            records.Add(new JsonObject { ["node_id"] = id, ["status"] = status });
            var card = new JsonObject { ["status"] = status, ["tools"] = new JsonArray() };
            if (index >= 0)
            {
                card["started_at"] = started + index * 1000L;
                card["finished_at"] = started + index * 1000L + 800;
                card["result"] = Fill((string?)node["config"]?["instruction"] ?? (string?)node["title"] ?? "", values);
                var branch = branches.OfType<JsonObject>().FirstOrDefault(item => (string?)item["node_id"] == id);
                if (branch is not null) { card["port"] = branch["port"]?.DeepClone(); card["reason"] = branch["reason"]?.DeepClone(); }
                if (status == "failed") card["error"] = new JsonObject { ["text"] = "Узел «" + node["title"] + "» не выполнен", ["code"] = "node_failed" };
                step++;
            }
            cards[id] = card;
        }
        var runId = StubState.NewId();
        var run = new JsonObject
        {
            ["run_id"] = runId,
            ["started_at"] = startedAt.ToUnixTimeSeconds(),
            ["scenario_id"] = scenarioId,
            ["version"] = scenario.Current["version"]?.DeepClone(),
            ["user_id"] = userId,
            ["user_name"] = userName ?? userId,
            ["source"] = source,
            ["status"] = fails ? "failed" : "ok",
            ["duration_ms"] = step * 1000,
        };
        var result = new JsonArray([.. path.Select(id => cards[id]["result"]?.DeepClone()).Where(text => text is not null && (string?)text != "")]);
        var detail = new JsonObject
        {
            ["graph"] = new JsonObject { ["nodes"] = new JsonArray([.. nodes.Select(node => new JsonObject { ["id"] = node["id"]?.DeepClone(), ["title"] = node["title"]?.DeepClone() })]) },
            ["progress_found"] = true,
            ["path"] = new JsonArray([.. path.Select(id => (JsonNode)id)]),
            ["nodes"] = records,
            ["branches"] = branches,
            ["values"] = values.DeepClone(),
            ["result"] = result,
        };
        if (failedAt is not null) detail["error"] = new JsonObject { ["node_id"] = failedAt, ["code"] = "node_failed", ["text"] = cards[failedAt]["error"]!["text"]!.DeepClone() };
        scenario.Runs.Add(new RunRecord(run, detail, cards));
        return run;
    }

    private static bool Meets(JsonObject branch, JsonObject values)
    {
        var rules = branch["rules"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        bool Rule(JsonObject rule)
        {
            var actual = values[(string?)rule["variable"] ?? ""]?.ToString() ?? "";
            var expected = (string?)rule["value"] ?? "";
            return (string?)rule["operator"] switch
            {
                "equals" => actual == expected,
                "not_equals" => actual != expected,
                "contains" => actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
                "not_contains" => !actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
                "empty" => actual.Length == 0,
                "not_empty" => actual.Length > 0,
                "greater" => double.TryParse(actual, out var a) && double.TryParse(expected, out var b) && a > b,
                "less" => double.TryParse(actual, out var c) && double.TryParse(expected, out var d) && c < d,
                _ => false,
            };
        }
        return rules.Count > 0 && ((string?)branch["join"] == "or" ? rules.Any(Rule) : rules.All(Rule));
    }

    private static string Fill(string text, JsonObject values) =>
        values.Aggregate(text, (filled, pair) => filled.Replace("{{" + pair.Key + "}}", pair.Value?.ToString() ?? ""));
}

public sealed class TelegramLogin
{
    public string State { get; set; } = "none";
    public string Phone { get; set; } = "";
    public int Starts { get; set; }
}

public sealed record RunRecord(JsonObject Row, JsonObject Detail, Dictionary<string, JsonObject> Nodes);

/// <summary>A scenario row, its versions (the last is current) and its runs.</summary>
public sealed class Scenario(JsonObject row)
{
    public JsonObject Row { get; } = row;
    public List<JsonObject> Versions { get; } = [];
    public List<RunRecord> Runs { get; } = [];
    public JsonObject Current => Versions[^1];
}

public static class CustomizationEndpoints
{
    private const long SkillLimit = 20L * 1024 * 1024;
    private const long PluginLimit = 200L * 1024 * 1024;
    private const int BatchLimit = 500;

    private static IResult Detail(int status, string message, string? code = null, JsonObject? extra = null)
    {
        if (code is null) return Results.Json(new JsonObject { ["detail"] = message }, statusCode: status);
        var detail = new JsonObject { ["code"] = code, ["message"] = message };
        foreach (var (key, value) in extra ?? []) detail[key] = value?.DeepClone();
        return Results.Json(new JsonObject { ["detail"] = detail }, statusCode: status);
    }

    private static IResult NotFound() => Detail(404, "Не найдено");

    private static async Task<JsonObject> Body(HttpContext context) =>
        await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? [];

    private static async Task<(string Name, byte[] Data)?> Upload(HttpContext context)
    {
        if (!context.Request.HasFormContentType) return null;
        var form = await context.Request.ReadFormAsync();
        if (form.Files.GetFile("file") is not { } file) return null;
        using var copy = new MemoryStream();
        await file.CopyToAsync(copy);
        return (file.FileName, copy.ToArray());
    }

    public static void Map(WebApplication app, StubState state)
    {
        var data = state.Customization;
        foreach (var (token, email) in state.Data["customization"]?["yandex_accounts"]?.AsObject() ?? [])
            data.YandexAccounts[token] = (string)email!;
        MapSkills(app, state, data);
        MapAccess(app, state, data);
        MapIntegrations(app, state, data);
        MapPlugins(app, state, data);
        MapWorkflows(app, state, data);

        // login.yandex.ru's account info, for a resolver pointed here (outside /api: no bearer).
        app.MapGet("/info", (HttpContext context) =>
        {
            // Unlike login.yandex.ru, which also answers a valid token with the account's id,
            // login and other fields, this stub returns only default_email and a one-item emails
            // list looked up in YandexAccounts.
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("OAuth ", StringComparison.Ordinal) ? header[6..] : "";
            lock (state.Gate)
                return data.YandexAccounts.TryGetValue(token, out var email)
                    ? Results.Json(new JsonObject { ["default_email"] = email, ["emails"] = new JsonArray(email) })
                    : Results.Json(new JsonObject { ["error"] = "invalid token" }, statusCode: 401);
        });
    }

    // ---------------------------------------------------------------- skills

    private static (string Name, string Description) FrontMatter(string markdown)
    {
        var match = System.Text.RegularExpressions.Regex.Match(markdown, "^---\\s*\\n(.*?)\\n---", System.Text.RegularExpressions.RegexOptions.Singleline);
        string Field(string key) => match.Success
            ? System.Text.RegularExpressions.Regex.Match(match.Groups[1].Value, "^" + key + ":\\s*(.*)$", System.Text.RegularExpressions.RegexOptions.Multiline).Groups[1].Value.Trim()
            : "";
        return (Field("name"), Field("description"));
    }

    private static bool UsesSkill(JsonObject version, string skillId) =>
        version["graph"]?["nodes"]?.AsArray().Any(node => node?["config"]?["skills"]?.AsArray().Any(item => (string?)item == skillId) == true) == true
        || version["steps"]?.AsArray().Any(step => (string?)step?["skill_id"] == skillId) == true;

    private static void MapSkills(WebApplication app, StubState state, CustomizationStub data)
    {
        const string root = "/api/v1/agents/skills";
        JsonObject? Find(string id) => data.Skills.FirstOrDefault(skill => (string?)skill["id"] == id);
        bool Visible(JsonObject skill, string user) =>
            (string?)skill["owner_id"] == user || (data.Grants.GetValueOrDefault("skill/" + skill["id"]) ?? []).Any(grant => (string?)grant["subject_id"] == user);
        JsonObject View(JsonObject skill, string user)
        {
            var row = skill.DeepClone().AsObject();
            row["access_level"] = (string?)skill["owner_id"] == user ? "owner"
                : (string?)(data.Grants.GetValueOrDefault("skill/" + skill["id"]) ?? []).FirstOrDefault(grant => (string?)grant["subject_id"] == user)?["level"] ?? "reader";
            return row;
        }

        app.MapGet(root + "/library", (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate) return Results.Json(new JsonArray([.. data.Skills.Where(skill => Visible(skill, user)).Select(skill => View(skill, user))]));
        });
        app.MapGet(root + "/builtin", () => { lock (state.Gate) return Results.Json(new JsonArray([.. data.Builtin.Select(item => item.DeepClone())])); });
        app.MapGet(root + "/folders", () => { lock (state.Gate) return Results.Json(new JsonArray([.. data.Folders.Select(item => item.DeepClone())])); });

        app.MapPost(root + "/upload", async (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            if (await Upload(context) is not { } upload) return Detail(400, "Нет файла");
            if (upload.Data.LongLength > SkillLimit) return Detail(413, "Файл больше 20 МБ", "skill_too_large");
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (upload.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    using var zip = new ZipArchive(new MemoryStream(upload.Data), ZipArchiveMode.Read);
                    foreach (var entry in zip.Entries.Where(entry => entry.Name.Length > 0))
                    {
                        using var stream = entry.Open();
                        using var copy = new MemoryStream();
                        stream.CopyTo(copy);
                        files[entry.FullName] = copy.ToArray();
                    }
                }
                catch (InvalidDataException) { return Detail(400, "Архив повреждён", "skill_archive_invalid"); }
                if (files.Keys.Any(path => path.EndsWith(".claude-plugin/plugin.json", StringComparison.Ordinal) || path == "plugin.json"))
                    return Detail(400, "Это архив плагина: загрузите его во вкладке «Плагины»", "skill_is_plugin");
                // A single top folder is the skill's folder.
                var tops = files.Keys.Select(path => path.Split('/')[0]).Distinct().ToList();
                if (tops.Count == 1 && files.Keys.All(path => path.Contains('/')))
                    files = files.ToDictionary(pair => pair.Key[(tops[0].Length + 1)..], pair => pair.Value, StringComparer.Ordinal);
            }
            else files["SKILL.md"] = upload.Data;
            if (!files.TryGetValue("SKILL.md", out var main)) return Detail(400, "В архиве нет SKILL.md", "skill_md_missing");
            var (name, description) = FrontMatter(Encoding.UTF8.GetString(main));
            if (name.Length == 0) return Detail(400, "В SKILL.md нет поля name", "skill_name_missing");
            lock (state.Gate)
            {
                if (data.Skills.Any(skill => (string?)skill["owner_id"] == user && (string?)skill["name"] == name))
                    return Detail(409, "Скилл с таким именем уже есть", "skill_name_taken");
                var now = CustomizationStub.Now();
                var skill = new JsonObject
                {
                    ["id"] = StubState.NewId(), ["name"] = name, ["display_name"] = "", ["description"] = description,
                    ["has_scripts"] = files.Keys.Any(path => path.StartsWith("scripts/", StringComparison.Ordinal)),
                    ["enabled"] = true, ["status"] = "installed", ["status_detail"] = "", ["created_at"] = now, ["updated_at"] = now,
                    ["owner_id"] = user, ["owner_name"] = (string?)state.User["name"], ["folder_id"] = null,
                };
                data.Skills.Add(skill);
                data.SkillFiles[(string)skill["id"]!] = files;
                return Results.Json(View(skill, user));
            }
        });

        app.MapPatch(root + "/{id}", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Find(id) is not { } skill || !Visible(skill, user)) return NotFound();
                if ((string?)skill["owner_id"] != user) return Detail(403, "Изменять скилл может только владелец", "skill_forbidden");
                if (body["enabled"] is { } enabled) skill["enabled"] = enabled.GetValue<bool>();
                if (body["display_name"] is { } title) skill["display_name"] = ((string?)title ?? "").Trim();
                skill["updated_at"] = CustomizationStub.Now();
                return Results.Json(View(skill, user));
            }
        });

        app.MapGet(root + "/{id}/content", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id) is not { } skill || !Visible(skill, user)) return NotFound();
                var files = data.SkillFiles[id];
                return Results.Json(new JsonObject
                {
                    ["id"] = id, ["name"] = skill["name"]?.DeepClone(), ["display_name"] = skill["display_name"]?.DeepClone(),
                    ["description"] = skill["description"]?.DeepClone(), ["has_scripts"] = skill["has_scripts"]?.DeepClone(),
                    ["raw_markdown"] = Encoding.UTF8.GetString(files["SKILL.md"]),
                    ["files"] = new JsonArray([.. files.Keys.Order(StringComparer.Ordinal).Select(path => (JsonNode)path)]),
                });
            }
        });

        app.MapPut(root + "/{id}/source", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var markdown = (string?)(await Body(context))["raw_markdown"] ?? "";
            lock (state.Gate)
            {
                if (Find(id) is not { } skill || !Visible(skill, user)) return NotFound();
                if ((string?)skill["owner_id"] != user) return Detail(403, "Изменять скилл может только владелец", "skill_forbidden");
                var (name, description) = FrontMatter(markdown);
                if (name != (string?)skill["name"]) return Detail(400, "Поле name в SKILL.md менять нельзя", "skill_name_changed");
                data.SkillFiles[id]["SKILL.md"] = Encoding.UTF8.GetBytes(markdown);
                skill["description"] = description;
                skill["updated_at"] = CustomizationStub.Now();
                return Results.Json(View(skill, user));
            }
        });

        app.MapGet(root + "/{id}/file", (HttpContext context, string id, string path) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
                return Find(id) is { } skill && Visible(skill, user) && data.SkillFiles[id].TryGetValue(path, out var bytes)
                    ? Results.Bytes(bytes, "application/octet-stream")
                    : NotFound();
        });

        app.MapGet(root + "/{id}/archive", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id) is not { } skill || !Visible(skill, user)) return NotFound();
                using var output = new MemoryStream();
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    foreach (var (path, bytes) in data.SkillFiles[id])
                    {
                        using var entry = zip.CreateEntry((string)skill["name"]! + "/" + path).Open();
                        entry.Write(bytes);
                    }
                return Results.Bytes(output.ToArray(), "application/zip");
            }
        });

        app.MapDelete(root + "/{id}", (HttpContext context, string id, bool? deactivate) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id) is not { } skill || !Visible(skill, user)) return NotFound();
                if ((string?)skill["owner_id"] != user) return Detail(403, "Удалить скилл может только владелец", "skill_forbidden");
                var users = data.Scenarios.Where(scenario => UsesSkill(scenario.Current, id)).ToList();
                if (users.Count > 0 && deactivate != true)
                {
                    var mine = users.Where(scenario => (string?)scenario.Row["user_id"] == user).ToList();
                    return Detail(409, "Скилл используют воркфлоу", "skill_has_dependents", new JsonObject
                    {
                        ["workflows"] = new JsonArray([.. mine.Select(scenario => new JsonObject { ["id"] = scenario.Row["id"]?.DeepClone(), ["name"] = scenario.Row["name"]?.DeepClone() })]),
                        ["hidden"] = users.Count - mine.Count,
                    });
                }
                // Deactivating takes the skill out of every workflow that used it.
                foreach (var scenario in users)
                {
                    foreach (var node in scenario.Current["graph"]?["nodes"]?.AsArray().OfType<JsonObject>() ?? [])
                        if (node["config"]?["skills"] is JsonArray skills)
                            foreach (var item in skills.Where(item => (string?)item == id).ToList()) skills.Remove(item);
                    foreach (var step in scenario.Current["steps"]?.AsArray().OfType<JsonObject>() ?? [])
                        if ((string?)step["skill_id"] == id) step["skill_id"] = null;
                }
                data.Skills.Remove(skill);
                data.SkillFiles.Remove(id);
                data.Grants.Remove("skill/" + id);
                return Results.Json(new JsonObject { ["ok"] = true });
            }
        });
    }

    // ---------------------------------------------------------------- object access

    private static void MapAccess(WebApplication app, StubState state, CustomizationStub data)
    {
        const string root = "/api/v1/access/objects/{resource}/{id}";
        (JsonObject Row, string OwnerId, Scenario? Scenario)? Target(string resource, string id)
        {
            if (resource == "skill")
                return data.Skills.FirstOrDefault(skill => (string?)skill["id"] == id) is { } skill ? (skill, (string)skill["owner_id"]!, null) : null;
            if (resource is "workflow_scenario" or "scenario")
                return data.Scenario(id) is { } scenario ? (scenario.Row, (string)scenario.Row["user_id"]!, scenario) : null;
            return null;
        }
        string Key(string resource, string id) => (resource == "skill" ? "skill/" : "scenario/") + id;
        JsonObject View(string resource, string id, string user)
        {
            var target = Target(resource, id)!.Value;
            return new JsonObject
            {
                ["name"] = (string?)target.Row["display_name"] is { Length: > 0 } title ? title : target.Row["name"]?.DeepClone(),
                ["owner"] = new JsonObject { ["id"] = target.OwnerId, ["name"] = target.OwnerId == (string?)state.User["id"] ? state.User["name"]?.DeepClone() : target.OwnerId },
                ["grants"] = new JsonArray([.. (data.Grants.GetValueOrDefault(Key(resource, id)) ?? []).Select(grant => grant.DeepClone())]),
                ["can_manage"] = target.OwnerId == user,
            };
        }
        string Label(string type, string subject) =>
            (string?)(type is "company" ? data.Teams : data.Users).FirstOrDefault(item => (string?)item["id"] == subject)?["name"] ?? subject;
        IResult? Apply(string resource, string id, JsonObject change)
        {
            var type = (string?)change["subject_type"] ?? "";
            var subject = (string?)change["subject_id"] ?? "";
            var level = (string?)change["level"] ?? "";
            if (type is not ("user" or "company" or "organization" or "agent") || subject.Length == 0 || level is not ("owner" or "editor" or "reader"))
                return Detail(400, "Неверное изменение доступа");
            if (type == "agent" && Target(resource, id)!.Value.Scenario is { } scenario && (string?)scenario.Row["status"] != "published")
                return Detail(400, "Агентам доступна только опубликованная версия", "WORKFLOW_NOT_PUBLISHED");
            var grants = data.Grants.TryGetValue(Key(resource, id), out var list) ? list : data.Grants[Key(resource, id)] = [];
            // A changed level keeps the grant in its place.
            var row = new JsonObject { ["subject_type"] = type, ["subject_id"] = subject, ["label"] = Label(type, subject), ["level"] = level };
            var index = grants.FindIndex(grant => (string?)grant["subject_type"] == type && (string?)grant["subject_id"] == subject);
            if (index >= 0) grants[index] = row;
            else grants.Add(row);
            return null;
        }

        app.MapGet(root, (HttpContext context, string resource, string id) =>
        {
            lock (state.Gate) return Target(resource, id) is null ? NotFound() : Results.Json(View(resource, id, AuthEndpoints.UserOf(context)!));
        });
        app.MapGet(root + "/candidates", (string resource, string id) =>
        {
            lock (state.Gate)
                return Target(resource, id) is null ? NotFound() : Results.Json(new JsonObject
                {
                    ["users"] = new JsonArray([.. data.Users.Select(item => item.DeepClone())]),
                    ["companies"] = new JsonArray([.. data.Teams.Select(item => item.DeepClone())]),
                });
        });
        app.MapPut(root, async (HttpContext context, string resource, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Target(resource, id) is not { } target) return NotFound();
                if (target.OwnerId != user) return Detail(403, "Доступом управляет владелец");
                return Apply(resource, id, body) ?? Results.Json(View(resource, id, user));
            }
        });
        app.MapPut(root + "/batch", async (HttpContext context, string resource, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var changes = (await Body(context))["changes"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
            lock (state.Gate)
            {
                if (Target(resource, id) is not { } target) return NotFound();
                if (target.OwnerId != user) return Detail(403, "Доступом управляет владелец");
                if (changes.Count > BatchLimit) return Detail(400, $"Не больше {BatchLimit} изменений за раз");
                foreach (var change in changes)
                    if (Apply(resource, id, change) is { } refused) return refused;
                return Results.Json(View(resource, id, user));
            }
        });
        app.MapDelete(root + "/{type}/{subject}", (HttpContext context, string resource, string id, string type, string subject) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Target(resource, id) is not { } target) return NotFound();
                if (target.OwnerId != user) return Detail(403, "Доступом управляет владелец");
                data.Grants.GetValueOrDefault(Key(resource, id))?.RemoveAll(grant => (string?)grant["subject_type"] == type && (string?)grant["subject_id"] == subject);
                return Results.Json(View(resource, id, user));
            }
        });
    }

    // ---------------------------------------------------------------- integrations

    private static readonly JsonArray Catalog = JsonNode.Parse("""
        [
          {"kind":"custom_http","transport":"http","env_keys":[],"requires_url":true,"tool_categories":[],"help_url":null,"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}},
          {"kind":"yandex_tracker","transport":"stdio","env_keys":[],"requires_url":false,"tool_categories":["read","write"],"help_url":"https://oauth.yandex.ru/authorize?response_type=token","secret_fields":["oauth_token","org_type","org_id"],"secret_field_links":{},"oauth_clients":{},"secret_field_options":{"org_type":["yandex_360","yandex_cloud"]}},
          {"kind":"yandex_native","transport":"http","env_keys":[],"requires_url":false,"tool_categories":[],"help_url":"https://oauth.yandex.ru/authorize?response_type=token","secret_fields":["email","oauth_token","calendar_app_password","telemost_oauth_token"],"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}},
          {"kind":"yandex_search","transport":"stdio","env_keys":["YANDEX_FOLDER_ID"],"requires_url":false,"tool_categories":[],"help_url":null,"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}},
          {"kind":"telegram_bot","transport":"stdio","env_keys":[],"requires_url":false,"tool_categories":[],"help_url":null,"secret_fields":["token"],"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}},
          {"kind":"telegram_native","transport":"http","env_keys":[],"requires_url":false,"tool_categories":[],"help_url":null,"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}},
          {"kind":"google_native","transport":"http","env_keys":[],"requires_url":false,"tool_categories":[],"help_url":null,"secret_fields":["access","allow_send"],"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}},
          {"kind":"bitrix_native","transport":"http","env_keys":[],"requires_url":false,"tool_categories":[],"help_url":null,"secret_fields":["webhook_url"],"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}},
          {"kind":"fns","transport":"stdio","env_keys":[],"requires_url":false,"tool_categories":[],"help_url":"https://api-fns.ru","secret_fields":["token"],"secret_field_links":{},"oauth_clients":{},"secret_field_options":{}}
        ]
        """)!.AsArray();

    private static JsonArray Tools(string kind) => new(
        new JsonObject { ["name"] = kind + "_search", ["originalName"] = "search", ["title"] = "Поиск", ["displayName"] = "Поиск", ["description"] = "Ищет записи", ["annotations"] = new JsonObject { ["readOnlyHint"] = true, ["title"] = "Поиск" } },
        new JsonObject { ["name"] = kind + "_create", ["originalName"] = "create", ["title"] = "Создание", ["displayName"] = "Создание", ["description"] = "Создаёт запись", ["annotations"] = new JsonObject { ["readOnlyHint"] = false, ["title"] = "Создание" } });

    private static JsonObject TelegramStatus(TelegramLogin login, string? hint = null) => login.State switch
    {
        "active" => new() { ["state"] = "active", ["account"] = new JsonObject { ["display_name"] = "Telegram " + login.Phone[^4..], ["username"] = null, ["phone_masked"] = login.Phone[..2] + "••••••" + login.Phone[^2..] } },
        "code" => new() { ["state"] = "code", ["code_type"] = "app" },
        "password" => new() { ["state"] = "password", ["password_hint"] = hint },
        _ => new() { ["state"] = login.State },
    };

    /// <summary>The integration's Google sign-in page, at the stand-in's https address.</summary>
    private static string GoogleSignIn(WebApplication app, string id) => $"{StubServer.SecureAddress(app)}stand-in/google/authorize?integration={id}";

    private static void MapIntegrations(WebApplication app, StubState state, CustomizationStub data)
    {
        const string root = "/api/v1/mcp_servers";
        JsonObject? Find(string id, string user) => data.Integrations.FirstOrDefault(item => (string?)item["id"] == id && (string?)item["user_id"] == user);
        JsonObject View(JsonObject row)
        {
            var view = row.DeepClone().AsObject();
            foreach (var key in new[] { "user_id", "secret", "env_shared", "url", "google_state" }) view.Remove(key);
            return view;
        }
        TelegramLogin Login(string id) => data.TelegramLogins.TryGetValue(id, out var login) ? login : data.TelegramLogins[id] = new();

        app.MapGet(root + "/catalog", () => Results.Json(Catalog.DeepClone()));
        app.MapGet(root + "/", (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate) return Results.Json(new JsonArray([.. data.Integrations.Where(item => (string?)item["user_id"] == user).Select(View)]));
        });
        app.MapGet(root + "/creation-operations/capabilities", () => Results.Json(new JsonObject { ["version"] = 1, ["durable_creation"] = true }));

        app.MapPost(root + "/", async (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            var kind = (string?)body["kind"] ?? "";
            var name = ((string?)body["display_name"] ?? "").Trim();
            var secret = body["secret"] as JsonObject ?? [];
            var catalog = Catalog.OfType<JsonObject>().FirstOrDefault(item => (string?)item["kind"] == kind);
            if (catalog is null) return Detail(422, "Неизвестный тип интеграции");
            if (name.Length == 0) return Detail(422, "Укажите название");
            if ((bool?)catalog["requires_url"] == true && !Uri.TryCreate((string?)body["url"], UriKind.Absolute, out _)) return Detail(422, "Укажите адрес сервера");
            lock (state.Gate)
            {
                var operation = (string?)body["operation_id"];
                // A repeated operation id is the same creation: its integration is answered again.
                if (operation is not null && data.Operations.TryGetValue(operation, out var made) && Find(made, user) is { } earlier)
                    return Results.Json(View(earlier));
                if (data.Integrations.Any(item => (string?)item["user_id"] == user && (string?)item["kind"] == kind && (string?)item["display_name"] == name))
                    return Detail(409, "Такая интеграция уже подключена", "mcp_integration_already_exists");
                if (kind == "yandex_native")
                {
                    if (!data.YandexAccounts.TryGetValue((string?)secret["oauth_token"] ?? "", out var email))
                        return Detail(400, "Яндекс не принял токен", "yandex_token_rejected");
                    if (!string.Equals(email, (string?)secret["email"], StringComparison.OrdinalIgnoreCase))
                        return Detail(400, "Токен выдан другому аккаунту", "email_mismatch");
                }
                var now = CustomizationStub.Now();
                var id = StubState.NewId();
                var row = new JsonObject
                {
                    ["id"] = id, ["kind"] = kind, ["transport"] = catalog["transport"]?.DeepClone(), ["display_name"] = name, ["enabled"] = true,
                    ["status"] = kind is "google_native" or "telegram_native" ? "needs_auth" : "configured", ["status_detail"] = "",
                    ["created_at"] = now, ["updated_at"] = now, ["user_id"] = user,
                    ["secret"] = secret.DeepClone(), ["env_shared"] = body["env_shared"]?.DeepClone(), ["url"] = body["url"]?.DeepClone(),
                    ["enabled_tools"] = body["enabled_tools"]?.DeepClone(),
                };
                data.Integrations.Add(row);
                if (operation is not null) data.Operations[operation] = id;
                var answer = View(row);
                if (kind == "google_native")
                {
                    row["google_state"] = "pending";
                    answer["authorize_url"] = GoogleSignIn(app, id);
                }
                return Results.Json(answer);
            }
        });

        app.MapPatch(root + "/{id}", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Find(id, user) is not { } row) return NotFound();
                if (body["enabled"] is { } enabled) row["enabled"] = enabled.GetValue<bool>();
                if (body["display_name"] is { } name)
                {
                    if (((string?)name ?? "").Trim().Length == 0) return Detail(422, "Укажите название");
                    row["display_name"] = ((string)name!).Trim();
                }
                row["updated_at"] = CustomizationStub.Now();
                return Results.Json(View(row));
            }
        });

        app.MapDelete(root + "/{id}", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id, user) is not { } row) return NotFound();
                data.Integrations.Remove(row);
                data.TelegramLogins.Remove(id);
                return Results.Json(new JsonObject { ["ok"] = true });
            }
        });

        app.MapPatch(root + "/{id}/secret", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var secret = (await Body(context))["secret"] as JsonObject ?? [];
            lock (state.Gate)
            {
                if (Find(id, user) is not { } row) return NotFound();
                var allowed = Catalog.OfType<JsonObject>().First(item => (string?)item["kind"] == (string?)row["kind"])["secret_fields"]?.AsArray().Select(item => (string?)item).ToHashSet() ?? [];
                if (secret.Select(pair => pair.Key).FirstOrDefault(key => !allowed.Contains(key)) is { } unknown) return Detail(422, "Поле " + unknown + " нельзя изменить");
                if ((string?)row["kind"] == "yandex_native" && secret["oauth_token"] is { } token
                    && data.YandexAccounts.TryGetValue((string?)token ?? "", out var email) && email != (string?)row["secret"]?["email"])
                    return Detail(400, "Токен выдан другому аккаунту", "account_mismatch");
                foreach (var (key, value) in secret) row["secret"]![key] = value?.DeepClone();
                row["updated_at"] = CustomizationStub.Now();
                return Results.Json(secret.ContainsKey("calendar_app_password") ? new JsonObject { ["calendar_state"] = "pending" } : new JsonObject());
            }
        });

        app.MapPost(root + "/{id}/verify", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id, user) is not { } row) return NotFound();
                var kind = (string)row["kind"]!;
                var signedOut = kind == "google_native" && (string?)row["google_state"] != "active"
                    || kind == "telegram_native" && Login(id).State != "active";
                row["status"] = signedOut ? "needs_auth" : "connected";
                row["status_detail"] = signedOut ? "Нужно войти в аккаунт" : "";
                return Results.Json(new JsonObject { ["status"] = row["status"]?.DeepClone(), ["detail"] = row["status_detail"]?.DeepClone(), ["tools"] = signedOut ? new JsonArray() : Tools(kind) });
            }
        });

        app.MapGet(root + "/{id}/tools", (HttpContext context, string id) =>
        {
            lock (state.Gate) return Find(id, AuthEndpoints.UserOf(context)!) is { } row ? Results.Json(Tools((string)row["kind"]!)) : NotFound();
        });

        app.MapGet(root + "/{id}/card", (HttpContext context, string id) =>
        {
            lock (state.Gate)
            {
                if (Find(id, AuthEndpoints.UserOf(context)!) is not { } row) return NotFound();
                var editable = Catalog.OfType<JsonObject>().First(item => (string?)item["kind"] == (string?)row["kind"])["secret_fields"]?.DeepClone() ?? new JsonArray();
                var usedBy = data.Skills.Where(skill => Encoding.UTF8.GetString(data.SkillFiles[(string)skill["id"]!].GetValueOrDefault("SKILL.md") ?? []).Contains((string)row["kind"]!, StringComparison.Ordinal));
                return Results.Json(new JsonObject
                {
                    ["actions"] = new JsonObject { ["can_rename"] = true, ["can_toggle"] = true, ["can_delete"] = true, ["can_verify"] = true, ["can_edit_secret"] = editable.AsArray().Count > 0, ["editable_secret_fields"] = editable },
                    ["sections"] = new JsonObject
                    {
                        ["agents"] = new JsonObject { ["available"] = true, ["reason"] = null, ["items"] = new JsonArray() },
                        ["skills"] = new JsonObject { ["available"] = true, ["reason"] = null, ["items"] = new JsonArray([.. usedBy.Select(skill => new JsonObject { ["id"] = skill["id"]?.DeepClone(), ["name"] = skill["name"]?.DeepClone() })]) },
                        ["settings"] = new JsonObject { ["available"] = true, ["reason"] = null, ["items"] = new JsonArray(new JsonObject { ["key"] = "type_tool_categories", ["value"] = row["enabled_tools"]?.DeepClone() ?? new JsonArray() }) },
                    },
                    ["metadata"] = new JsonObject { ["added_at"] = row["created_at"]?.DeepClone(), ["connector"] = new JsonObject { ["package"] = "mcp-" + row["kind"], ["pinned_version"] = "1.0.0" } },
                });
            }
        });

        app.MapGet(root + "/{id}/native/status", (HttpContext context, string id) =>
        {
            lock (state.Gate)
            {
                if (Find(id, AuthEndpoints.UserOf(context)!) is not { } row) return NotFound();
                if ((string?)row["kind"] == "google_native")
                {
                    var active = (string?)row["google_state"] == "active";
                    var access = (string?)row["secret"]?["access"] ?? "read";
                    var services = new JsonObject();
                    foreach (var service in new[] { "gmail", "drive", "docs", "sheets", "slides", "calendar" }) services[service] = active ? access : "off";
                    return Results.Json(new JsonObject
                    {
                        ["state"] = active ? "active" : "pending", ["account"] = active ? "user@localhost" : null, ["services"] = services,
                        ["send_enabled"] = (bool?)row["secret"]?["allow_send"] ?? false,
                        ["authorize_url"] = active ? null : GoogleSignIn(app, id),
                    });
                }
                return Results.Json(TelegramStatus(Login(id)));
            }
        });

        app.MapPost(root + "/{id}/telegram/login/{step}", async (HttpContext context, string id, string step) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Find(id, user) is not { } row || (string?)row["kind"] != "telegram_native")
                    return Results.Json(new JsonObject { ["detail"] = new JsonObject { ["code"] = "connection_not_found" } }, statusCode: 404);
                var login = Login(id);
                if (login.State == "active" && step == "start") return Results.Json(new JsonObject { ["error"] = "already_active", ["message"] = "Аккаунт уже подключён" }, statusCode: 409);
                switch (step)
                {
                    case "start":
                        var phone = (string?)body["phone"] ?? "";
                        if (!System.Text.RegularExpressions.Regex.IsMatch(phone, "^\\+\\d{7,15}$")) return Results.Json(new JsonObject { ["error"] = "phone_invalid", ["message"] = "Неверный номер" }, statusCode: 400);
                        if (++login.Starts > 3) return Results.Json(new JsonObject { ["error"] = "flood_wait", ["message"] = "Слишком много попыток", ["retry_after"] = 30 }, statusCode: 429);
                        login.Phone = phone;
                        login.State = "code";
                        return Results.Json(TelegramStatus(login));
                    case "code":
                        if (login.State != "code") return Results.Json(new JsonObject { ["error"] = "login_not_started", ["message"] = "Вход не начат" }, statusCode: 400);
                        // The stand-in's code is the last five digits of the phone.
                        if ((string?)body["code"] != login.Phone[^5..]) return Results.Json(new JsonObject { ["error"] = "code_invalid", ["message"] = "Неверный код" }, statusCode: 400);
                        var password = data.TelegramPasswords.GetValueOrDefault(login.Phone);
                        login.State = password is null ? "active" : "password";
                        break;
                    case "password":
                        if (login.State != "password") return Results.Json(new JsonObject { ["error"] = "login_not_started", ["message"] = "Вход не начат" }, statusCode: 400);
                        if ((string?)body["password"] != data.TelegramPasswords.GetValueOrDefault(login.Phone)) return Results.Json(new JsonObject { ["error"] = "password_invalid", ["message"] = "Неверный пароль" }, statusCode: 400);
                        login.State = "active";
                        break;
                    default:
                        return NotFound();
                }
                if (login.State == "active") { row["status"] = "connected"; row["status_detail"] = ""; }
                var hint = data.TelegramPasswords.GetValueOrDefault(login.Phone) is { Length: > 0 } secret ? secret[..1] + "…" : null;
                return Results.Json(TelegramStatus(login, hint));
            }
        });

        // Google's sign-in page (outside /api: the browser has no bearer): reaching it signs the integration in.
        app.MapGet("/stand-in/google/authorize", (string integration) =>
        {
            lock (state.Gate)
            {
                if (data.Integrations.FirstOrDefault(item => (string?)item["id"] == integration && (string?)item["kind"] == "google_native") is not { } row) return NotFound();
                // Unlike Google's real sign-in, which shows a consent screen and redirects back
                // with an authorization code to exchange, this stub activates the integration on a
                // single GET with its id, with no redirect and no code.
                row["google_state"] = "active";
                return Results.Text($"Google: вход для «{row["display_name"]}» выполнен, окно можно закрыть.", "text/plain; charset=utf-8");
            }
        });

        app.MapGet("/api/v1/mcp-corporate", () => { lock (state.Gate) return Results.Json(new JsonArray([.. data.Corporate.Select(item => item.DeepClone())])); });
    }

    // ---------------------------------------------------------------- plugins

    private static JsonObject? PluginFromZip(string fileName, byte[] bytes)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries.Where(entry => entry.Name.Length > 0))
            {
                using var stream = entry.Open();
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                files[entry.FullName] = copy.ToArray();
            }
        }
        catch (InvalidDataException) { return null; }
        var manifest = files.TryGetValue(".claude-plugin/plugin.json", out var raw) || files.TryGetValue("plugin.json", out raw)
            ? JsonNode.Parse(raw) as JsonObject ?? [] : [];
        var name = (string?)manifest["name"] ?? Path.GetFileNameWithoutExtension(fileName);
        var skills = files.Keys.Where(path => path.StartsWith("skills/", StringComparison.Ordinal) && path.EndsWith("/SKILL.md", StringComparison.Ordinal))
            .Select(path => { var (skill, description) = FrontMatter(Encoding.UTF8.GetString(files[path])); return new JsonObject { ["name"] = skill.Length > 0 ? skill : path.Split('/')[1], ["description"] = description, ["path"] = path }; });
        var servers = files.TryGetValue(".mcp.json", out var mcp) ? (JsonNode.Parse(mcp)?["mcpServers"] as JsonObject)?.Select(pair => pair.Key).ToList() ?? [] : [];
        return new JsonObject
        {
            ["name"] = name,
            ["display_name"] = (string?)manifest["display_name"] ?? name,
            ["description"] = (string?)manifest["description"] ?? "",
            ["version"] = (string?)manifest["version"] ?? "0.0.0",
            ["author"] = manifest["author"]?.DeepClone(),
            ["composition"] = new JsonObject
            {
                ["files"] = new JsonArray([.. files.Keys.Order(StringComparer.Ordinal).Select(path => (JsonNode)path)]),
                ["file_count"] = files.Count,
                ["size_bytes"] = files.Values.Sum(item => (long)item.Length),
                ["skills"] = new JsonArray([.. skills]),
                ["commands"] = new JsonArray([.. files.Keys.Where(path => path.StartsWith("commands/", StringComparison.Ordinal)).Select(path => (JsonNode)Path.GetFileNameWithoutExtension(path))]),
                ["mcp_servers"] = new JsonArray([.. servers.Select(server => (JsonNode)server)]),
            },
            ["mcp"] = new JsonArray([.. servers.Select(server => new JsonObject { ["server"] = server, ["binding"] = null, ["label"] = null, ["available"] = false, ["reason"] = "unbound" })]),
        };
    }

    private static bool UsesPlugin(JsonObject version, string pluginId) =>
        version["steps"]?.AsArray().Any(step => step?["plugins"]?.AsArray().Any(item => (string?)item == pluginId) == true) == true;

    private static void MapPlugins(WebApplication app, StubState state, CustomizationStub data)
    {
        const string root = "/api/v1/plugins";
        JsonObject? Find(string id, string user) => data.Plugins.FirstOrDefault(item => (string?)item["id"] == id && (string?)item["user_id"] == user);
        JsonObject Dependents(string id, string user) => new()
        {
            ["projects"] = new JsonArray([.. (data.PluginProjects.GetValueOrDefault(id) ?? []).Select(item => item.DeepClone())]),
            ["workflows"] = new JsonArray([.. data.Scenarios.Where(scenario => UsesPlugin(scenario.Current, id)).Select(scenario => new JsonObject { ["id"] = scenario.Row["id"]?.DeepClone(), ["name"] = scenario.Row["name"]?.DeepClone() })]),
        };

        app.MapGet(root + "/", (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate) return Results.Json(new JsonArray([.. data.Plugins.Where(item => (string?)item["user_id"] == user).Select(item => item.DeepClone())]));
        });

        app.MapPost(root + "/", async (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            if (await Upload(context) is not { } upload) return Detail(400, "Нет файла");
            if (upload.Data.LongLength > PluginLimit) return Detail(413, "Архив больше 200 МБ");
            if (PluginFromZip(upload.Name, upload.Data) is not { } plugin) return Detail(400, "Файл не является zip-архивом");
            lock (state.Gate)
            {
                if (data.Plugins.Any(item => (string?)item["user_id"] == user && (string?)item["name"] == (string?)plugin["name"]))
                    return Detail(409, "Плагин с таким именем уже установлен");
                plugin["id"] = StubState.NewId();
                plugin["user_id"] = user;
                plugin["enabled"] = true;
                plugin["status_detail"] = "";
                plugin["display_status"] = plugin["mcp"]!.AsArray().Count > 0 ? "attention" : "enabled";
                plugin["workflow_eligible"] = true;
                data.Plugins.Add(plugin);
                return Results.Json(plugin.DeepClone());
            }
        });

        app.MapPatch(root + "/{id}", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Find(id, user) is not { } plugin) return NotFound();
                if (body["enabled"] is { } enabled) plugin["enabled"] = enabled.GetValue<bool>();
                var attention = plugin["mcp"]!.AsArray().Any(item => (bool?)item?["available"] != true);
                plugin["display_status"] = (bool?)plugin["enabled"] != true ? "disabled" : attention ? "attention" : "enabled";
                return Results.Json(plugin.DeepClone());
            }
        });

        app.MapPut(root + "/{id}/mcp-bindings", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var bindings = (await Body(context))["bindings"] as JsonObject ?? [];
            lock (state.Gate)
            {
                if (Find(id, user) is not { } plugin) return NotFound();
                var servers = plugin["mcp"]!.AsArray().OfType<JsonObject>().ToList();
                if (bindings.Select(pair => pair.Key).FirstOrDefault(server => servers.All(item => (string?)item["server"] != server)) is { } unknown)
                    return Detail(422, "В плагине нет сервера " + unknown);
                foreach (var entry in servers)
                {
                    var binding = bindings[(string)entry["server"]!] as JsonObject;
                    entry["binding"] = binding?.DeepClone();
                    (entry["label"], entry["available"], entry["reason"]) = (string?)binding?["kind"] switch
                    {
                        "corporate" => data.Corporate.FirstOrDefault(item => (string?)item["key"] == (string?)binding!["key"]) is { } corporate
                            ? ((JsonNode?)corporate["name"]?.DeepClone(), (JsonNode?)((bool?)corporate["available"] == true), (JsonNode?)((bool?)corporate["available"] == true ? null : "disabled"))
                            : (null, false, "connection_missing"),
                        "personal" => data.Integrations.FirstOrDefault(item => (string?)item["id"] == (string?)binding!["integration_id"] && (string?)item["user_id"] == user) is { } integration
                            ? ((JsonNode?)integration["display_name"]?.DeepClone(), (JsonNode?)((string?)integration["status"] == "connected"), (JsonNode?)((string?)integration["status"] == "connected" ? null : "not_verified"))
                            : (null, false, "connection_missing"),
                        _ => (null, false, "unbound"),
                    };
                }
                var attention = servers.Any(item => (bool?)item["available"] != true);
                plugin["display_status"] = (bool?)plugin["enabled"] != true ? "disabled" : attention ? "attention" : "enabled";
                return Results.Json(plugin.DeepClone());
            }
        });

        app.MapGet(root + "/{id}/dependents", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate) return Find(id, user) is null ? NotFound() : Results.Json(Dependents(id, user));
        });

        app.MapDelete(root + "/{id}", (HttpContext context, string id, bool? force) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id, user) is not { } plugin) return NotFound();
                var dependents = Dependents(id, user);
                if (force != true && (dependents["projects"]!.AsArray().Count > 0 || dependents["workflows"]!.AsArray().Count > 0))
                    return Results.Json(new JsonObject { ["code"] = "plugin_has_dependents", ["detail"] = dependents }, statusCode: 409);
                foreach (var scenario in data.Scenarios)
                    foreach (var step in scenario.Current["steps"]?.AsArray().OfType<JsonObject>() ?? [])
                        if (step["plugins"] is JsonArray plugins)
                            foreach (var item in plugins.Where(item => (string?)item == id).ToList()) plugins.Remove(item);
                data.PluginProjects.Remove(id);
                data.Plugins.Remove(plugin);
                return Results.Json(new JsonObject { ["ok"] = true });
            }
        });
    }

    // ---------------------------------------------------------------- workflows

    /// <summary>What keeps a graph from being published: no single start, dangling wires, nodes the
    /// start never reaches, actions without an instruction, conditions without branches.</summary>
    public static JsonArray Problems(JsonObject? graph)
    {
        var problems = new JsonArray();
        if (graph is null) return problems;
        var nodes = graph["nodes"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        var edges = graph["edges"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        var ids = nodes.Select(node => (string?)node["id"]).ToHashSet();
        var starts = nodes.Where(node => (string?)node["kind"] == "start").ToList();
        if (starts.Count == 0) problems.Add(new JsonObject { ["code"] = "start_missing", ["message"] = "В схеме нет узла «Старт»" });
        if (starts.Count > 1) problems.Add(new JsonObject { ["code"] = "start_duplicate", ["message"] = "В схеме больше одного узла «Старт»" });
        foreach (var edge in edges.Where(edge => !ids.Contains((string?)edge["source"]) || !ids.Contains((string?)edge["target"])))
            problems.Add(new JsonObject { ["code"] = "edge_dangling", ["message"] = "Связь ведёт к несуществующему узлу" });
        var reached = new HashSet<string?>();
        var queue = new Queue<string?>(starts.Select(node => (string?)node["id"]));
        while (queue.TryDequeue(out var id))
            if (reached.Add(id))
                foreach (var edge in edges.Where(edge => (string?)edge["source"] == id)) queue.Enqueue((string?)edge["target"]);
        foreach (var node in nodes)
        {
            var id = (string?)node["id"];
            var title = (string?)node["title"] ?? id;
            if (starts.Count > 0 && !reached.Contains(id))
                problems.Add(new JsonObject { ["code"] = "node_unreachable", ["message"] = $"Узел «{title}» не связан со стартом", ["node_id"] = id });
            if ((string?)node["kind"] == "action" && string.IsNullOrWhiteSpace((string?)node["config"]?["instruction"]))
                problems.Add(new JsonObject { ["code"] = "instruction_missing", ["message"] = $"В узле «{title}» нет инструкции", ["node_id"] = id, ["field"] = "instruction" });
            if ((string?)node["kind"] == "condition" && node["config"]?["branches"] is not JsonArray { Count: > 0 })
                problems.Add(new JsonObject { ["code"] = "branches_missing", ["message"] = $"В узле «{title}» нет ни одной ветки", ["node_id"] = id });
        }
        return problems;
    }

    private static void MapWorkflows(WebApplication app, StubState state, CustomizationStub data)
    {
        const string root = "/api/v1/workflow/scenarios";
        bool Visible(Scenario scenario, string user) =>
            (string?)scenario.Row["user_id"] == user || (data.Grants.GetValueOrDefault("scenario/" + scenario.Row["id"]) ?? []).Any(grant => (string?)grant["subject_id"] == user);
        Scenario? Find(string id, string user) => data.Scenario(id) is { } scenario && Visible(scenario, user) ? scenario : null;
        JsonObject Row(Scenario scenario, string user)
        {
            var row = scenario.Row.DeepClone().AsObject();
            var owner = (string?)scenario.Row["user_id"] == user;
            row["access_level"] = owner ? "owner" : (string?)(data.Grants.GetValueOrDefault("scenario/" + scenario.Row["id"]) ?? []).FirstOrDefault(grant => (string?)grant["subject_id"] == user)?["level"] ?? "reader";
            row["can_publish"] = owner;
            return row;
        }
        JsonObject Version(Scenario scenario, JsonObject version)
        {
            var copy = version.DeepClone().AsObject();
            copy["run_count"] = scenario.Runs.Count(run => (string?)run.Row["version"]?.ToString() == version["version"]?.ToString());
            return copy;
        }
        JsonObject State(JsonObject version) => new()
        {
            ["id"] = version["id"]?.DeepClone(), ["problems"] = Problems(version["graph"] as JsonObject), ["tool_warnings"] = new JsonObject(), ["tool_check_pending"] = false,
        };
        JsonObject DetailOf(Scenario scenario, string user) => new()
        {
            ["scenario"] = Row(scenario, user),
            ["version"] = Version(scenario, scenario.Current),
            ["versions"] = new JsonArray([.. scenario.Versions.AsEnumerable().Reverse().Select(version => Version(scenario, version))]),
            ["state"] = State(scenario.Current),
        };
        JsonObject NewVersion(Scenario scenario, JsonObject? graph, JsonNode? steps, JsonNode? variables)
        {
            var number = scenario.Versions.Count == 0 ? 1 : (int)scenario.Current["version"]! + 1;
            var content = new JsonObject { ["graph"] = graph?.DeepClone(), ["steps"] = steps?.DeepClone() ?? new JsonArray(), ["variables"] = variables?.DeepClone() ?? new JsonArray() };
            var version = new JsonObject
            {
                ["id"] = StubState.NewId(), ["scenario_id"] = scenario.Row["id"]?.DeepClone(), ["version"] = number, ["status"] = "draft",
                ["steps"] = content["steps"]!.DeepClone(), ["variables"] = content["variables"]!.DeepClone(),
                ["fingerprint"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content.ToJsonString())))[..16].ToLowerInvariant(),
                ["created_at"] = CustomizationStub.Now(), ["graph"] = graph?.DeepClone(),
            };
            scenario.Versions.Add(version);
            return version;
        }

        // The user's starting scenarios from data.json (customization.scenarios), published, with the runs listed
        // there: each run's values go through the graph, started hours_ago hours back.
        var me = (string)state.User["id"]!;
        lock (state.Gate)
            foreach (var seed in state.Data["customization"]?["scenarios"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                var scenario = new Scenario(new JsonObject
                {
                    ["id"] = StubState.NewId(), ["name"] = seed["name"]?.DeepClone(), ["user_id"] = me, ["description"] = seed["description"]?.DeepClone() ?? "",
                    ["visibility"] = "personal", ["created_at"] = CustomizationStub.Now(), ["archived_at"] = null, ["status"] = "published",
                });
                data.Scenarios.Add(scenario);
                NewVersion(scenario, seed["graph"] as JsonObject, null, null)["status"] = "published";
                foreach (var run in seed["runs"]?.AsArray().OfType<JsonObject>() ?? [])
                    data.Run((string)scenario.Row["id"]!, me, (string?)run["source"] ?? "section", run["values"]?.DeepClone().AsObject() ?? [],
                        DateTimeOffset.UtcNow.AddHours(-((double?)run["hours_ago"] ?? 0)), (bool?)run["fails"] ?? false, (string?)state.User["name"]);
            }

        app.MapGet(root + "/", (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate) return Results.Json(new JsonArray([.. data.Scenarios.Where(scenario => Visible(scenario, user)).Select(scenario => Row(scenario, user))]));
        });

        app.MapPost(root + "/", async (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            var name = ((string?)body["name"] ?? "").Trim();
            if (name.Length == 0) return Detail(400, "Укажите название", "scenario_name_required");
            if (name.Length > 120) return Detail(400, "Название длиннее 120 символов", "scenario_name_too_long");
            lock (state.Gate)
            {
                if (data.Scenarios.Any(scenario => (string?)scenario.Row["user_id"] == user && (string?)scenario.Row["name"] == name))
                    return Detail(409, "Сценарий с таким названием уже есть", "scenario_name_taken");
                var scenario = new Scenario(new JsonObject
                {
                    ["id"] = StubState.NewId(), ["name"] = name, ["user_id"] = user, ["description"] = ((string?)body["description"] ?? "").Trim(),
                    ["visibility"] = "personal", ["created_at"] = CustomizationStub.Now(), ["archived_at"] = null, ["status"] = "draft",
                });
                data.Scenarios.Add(scenario);
                NewVersion(scenario, new JsonObject
                {
                    ["nodes"] = new JsonArray(new JsonObject { ["id"] = "start", ["kind"] = "start", ["title"] = "Старт", ["position"] = new JsonObject { ["x"] = 0, ["y"] = 0 }, ["config"] = new JsonObject { ["fields"] = new JsonArray() } }),
                    ["edges"] = new JsonArray(), ["stickies"] = new JsonArray(),
                }, null, null);
                return Results.Json(new JsonObject { ["scenario"] = Row(scenario, user) });
            }
        });

        app.MapGet(root + "/{id}", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate) return Find(id, user) is { } scenario ? Results.Json(DetailOf(scenario, user)) : NotFound();
        });

        app.MapPut(root + "/{id}/graph", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Find(id, user) is not { } scenario) return NotFound();
                if ((string?)scenario.Row["user_id"] != user && (string?)Row(scenario, user)["access_level"] != "editor") return Detail(403, "Нет прав на изменение");
                if (body["graph"] is not JsonObject graph) return Detail(422, "Нет схемы");
                if ((string?)body["base_state_id"] != (string?)scenario.Current["id"] && (bool?)body["overwrite"] != true)
                    return Detail(409, "Схему изменили, пока вы её редактировали", "WORKFLOW_STATE_STALE");
                return Results.Json(State(NewVersion(scenario, graph, scenario.Current["steps"], scenario.Current["variables"])));
            }
        });

        app.MapPut(root + "/{id}/steps", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Find(id, user) is not { } scenario) return NotFound();
                if ((string?)scenario.Row["user_id"] != user) return Detail(403, "Нет прав на изменение");
                foreach (var step in body["steps"]?.AsArray().OfType<JsonObject>() ?? [])
                    foreach (var plugin in step["plugins"]?.AsArray().Select(item => (string?)item) ?? [])
                        if (data.Plugins.FirstOrDefault(item => (string?)item["id"] == plugin) is not { } found || (bool?)found["workflow_eligible"] != true)
                            return Detail(400, "Плагин нельзя использовать в сценарии", "plugin_not_allowed", new JsonObject { ["target"] = step["id"]?.DeepClone() });
                return Results.Json(Version(scenario, NewVersion(scenario, scenario.Current["graph"] as JsonObject, body["steps"], body["variables"])));
            }
        });

        app.MapPost(root + "/{id}/publish", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id, user) is not { } scenario) return NotFound();
                if ((string?)scenario.Row["user_id"] != user) return Detail(403, "Публиковать может только владелец", "PUBLISH_DENIED");
                var problems = Problems(scenario.Current["graph"] as JsonObject);
                if (problems.Count > 0) return Detail(409, "Схема не прошла проверку", "WORKFLOW_CHECK_FAILED", new JsonObject { ["problems"] = problems });
                foreach (var version in scenario.Versions) if ((string?)version["status"] == "published") version["status"] = "archived";
                scenario.Current["status"] = "published";
                scenario.Row["status"] = "published";
                return Results.Json(Row(scenario, user));
            }
        });

        app.MapDelete(root + "/{id}/publish", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id, user) is not { } scenario) return NotFound();
                if ((string?)scenario.Row["user_id"] != user) return Detail(403, "Снимать с публикации может только владелец", "PUBLISH_DENIED");
                foreach (var version in scenario.Versions) if ((string?)version["status"] == "published") version["status"] = "draft";
                scenario.Row["status"] = "draft";
                return Results.Json(Row(scenario, user));
            }
        });

        app.MapPost(root + "/{id}/history/{stateId}/restore", (HttpContext context, string id, string stateId) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id, user) is not { } scenario || scenario.Versions.FirstOrDefault(version => (string?)version["id"] == stateId) is not { } old) return NotFound();
                NewVersion(scenario, old["graph"] as JsonObject, old["steps"], old["variables"]);
                return Results.Json(DetailOf(scenario, user));
            }
        });

        app.MapGet(root + "/{id}/runs", (HttpContext context, string id, long? from, int? limit, string? status, string? source, string? user_id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (Find(id, user) is not { } scenario) return NotFound();
                var runs = scenario.Runs.Select(run => run.Row)
                    .Where(run => (long)run["started_at"]! >= (from ?? 0))
                    .Where(run => status is null || (string?)run["status"] == status)
                    .Where(run => source is null || (string?)run["source"] == source)
                    .Where(run => user_id is null || (string?)run["user_id"] == user_id)
                    .OrderByDescending(run => (long)run["started_at"]!)
                    .Take(limit ?? 200);
                return Results.Json(new JsonArray([.. runs.Select(run => run.DeepClone())]));
            }
        });

        app.MapGet(root + "/{id}/runs/{runId}", (HttpContext context, string id, string runId) =>
        {
            lock (state.Gate)
                return Find(id, AuthEndpoints.UserOf(context)!)?.Runs.FirstOrDefault(run => (string?)run.Row["run_id"] == runId) is { } run
                    ? Results.Json(run.Detail.DeepClone()) : NotFound();
        });

        app.MapGet(root + "/{id}/runs/{runId}/nodes/{nodeId}", (HttpContext context, string id, string runId, string nodeId) =>
        {
            lock (state.Gate)
                return Find(id, AuthEndpoints.UserOf(context)!)?.Runs.FirstOrDefault(run => (string?)run.Row["run_id"] == runId) is { } run
                    && run.Nodes.TryGetValue(nodeId, out var node)
                    ? Results.Json(node.DeepClone()) : NotFound();
        });

        const string library = "/api/v1/workflow/nodes";
        app.MapGet(library, (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
                return Results.Json(new JsonArray([.. data.LibraryNodes.Where(node => (bool?)node["preset"] == true || (string?)node["user_id"] == user)
                    .Select(node => { var copy = node.DeepClone().AsObject(); copy.Remove("user_id"); return copy; })]));
        });
        app.MapPost(library, async (HttpContext context) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            var kind = (string?)body["kind"] ?? "";
            var title = ((string?)body["title"] ?? "").Trim();
            if (kind is not ("action" or "condition")) return Detail(422, "Неверный тип узла");
            if (title.Length == 0) return Detail(422, "Укажите название");
            lock (state.Gate)
            {
                var node = new JsonObject { ["id"] = StubState.NewId(), ["kind"] = kind, ["title"] = title, ["config"] = body["config"]?.DeepClone() ?? new JsonObject(), ["preset"] = false, ["user_id"] = user };
                data.LibraryNodes.Add(node);
                var copy = node.DeepClone().AsObject();
                copy.Remove("user_id");
                return Results.Json(copy);
            }
        });
        app.MapPatch(library + "/{id}", async (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            var body = await Body(context);
            lock (state.Gate)
            {
                if (data.LibraryNodes.FirstOrDefault(node => (string?)node["id"] == id) is not { } node) return NotFound();
                if ((bool?)node["preset"] == true || (string?)node["user_id"] != user) return Detail(403, "Стандартные узлы менять нельзя");
                if (body["title"] is { } title) node["title"] = ((string?)title ?? "").Trim();
                if (body["config"] is { } config) node["config"] = config.DeepClone();
                var copy = node.DeepClone().AsObject();
                copy.Remove("user_id");
                return Results.Json(copy);
            }
        });
        app.MapDelete(library + "/{id}", (HttpContext context, string id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (data.LibraryNodes.FirstOrDefault(node => (string?)node["id"] == id) is not { } node) return NotFound();
                if ((bool?)node["preset"] == true || (string?)node["user_id"] != user) return Detail(403, "Стандартные узлы удалять нельзя");
                data.LibraryNodes.Remove(node);
                return Results.Json(new JsonObject { ["ok"] = true });
            }
        });

        app.MapGet("/api/v1/agents/workflow-triggers", (HttpContext context, string? scenario_id) =>
        {
            var user = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (scenario_id is not null && Find(scenario_id, user) is null) return Detail(403, "Нет доступа к сценарию");
                return Results.Json(new JsonArray([.. data.WorkflowTriggers.Where(trigger => scenario_id is null || (string?)trigger["scenario_id"] == scenario_id).Select(trigger => trigger.DeepClone())]));
            }
        });
    }
}
