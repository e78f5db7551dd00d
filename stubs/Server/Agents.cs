// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): agents, their triggers, bots, keys, access, versions and runs, plus the directory calls the agents section makes.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenvivia.StubServer;

/// <summary>
/// The agents studio under <c>/api/v1/agents</c> and the lookups it needs (projects, scenarios,
/// service accounts). Wire conventions: lowercase enum strings,
/// epoch-second times, bare arrays, <c>{"detail": …}</c> errors. A run answers from its input (the
/// trigger's task), never with a fixed text; messengers are not reached.
/// </summary>
public static partial class AgentsEndpoints
{
    private const string Base = "/api/v1/agents";

    public static void Map(WebApplication app, StubState state)
    {
        var stand = state.Agents;
        lock (state.Gate) stand.Seed(state);

        app.MapGet(Base + "/capabilities", (HttpContext context) => new JsonObject
        {
            ["proactive"] = true,
            ["channels"] = new JsonObject { ["telegram"] = true, ["max"] = true },
            ["api"] = true,
            ["api_gateway_keys"] = true,
            ["api_gateway_url"] = $"{context.Request.Scheme}://{context.Request.Host}/gateway",
        });

        app.MapGet(Base, (HttpContext context, string? scope) =>
        {
            var me = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
                return Results.Json(new JsonArray([.. stand.Agents.Values
                    .Where(entry => scope switch
                    {
                        "mine" => entry.Owner == me && (string?)entry.Agent["scope"] != "platform",
                        "shared" => entry.Owner != me && (string?)entry.Agent["scope"] == "organization",
                        "system" => (string?)entry.Agent["scope"] == "platform",
                        _ => false,
                    })
                    .Select(entry => (JsonNode)stand.Summary(entry, me, state))]));
        });

        app.MapGet(Base + "/slug-check", (HttpContext context, string? slug, string? name, string? agent_id) =>
        {
            lock (state.Gate)
            {
                if (slug is null)
                    return Results.Json(new JsonObject { ["available"] = true, ["suggestion"] = stand.FreeSlug(Slugged(name ?? ""), agent_id) });
                var refusal = stand.SlugRefusal(slug, agent_id);
                return Results.Json(refusal is null
                    ? new JsonObject { ["available"] = true }
                    : new JsonObject
                    {
                        ["available"] = false,
                        ["code"] = refusal.Value.Code,
                        ["message"] = refusal.Value.Message,
                        ["suggestion"] = refusal.Value.Code == "agent_slug_taken" ? stand.FreeSlug(slug, agent_id) : null,
                    });
            }
        });

        app.MapGet(Base + "/toolsets", () => Listed(state, stand.Toolsets));
        // The directory's skills, then the user's own from the skills library (Customization.cs).
        app.MapGet(Base + "/skills", (HttpContext context) => Listed(state, stand.Skills.Concat(state.Customization.Skills
            .Where(skill => (string?)skill["owner_id"] == AuthEndpoints.UserOf(context))
            .Select(skill => new JsonObject
            {
                ["id"] = skill["id"]!.DeepClone(),
                ["name"] = (string?)skill["display_name"] is { Length: > 0 } title ? title : (string?)skill["name"],
                ["description"] = skill["description"]?.DeepClone(),
                ["source"] = "user",
            }))));
        app.MapGet(Base + "/plugins", () => Listed(state, stand.Plugins));
        app.MapGet(Base + "/integrations", () => Listed(state, stand.Integrations));
        app.MapGet(Base + "/workflows", () => Listed(state, stand.Scenarios.Select(scenario => new JsonObject
        {
            ["id"] = scenario["id"]!.DeepClone(),
            ["name"] = scenario["name"]!.DeepClone(),
            ["description"] = scenario["description"]!.DeepClone(),
            ["published"] = scenario["published"]!.DeepClone(),
            ["own"] = true,
            ["owner_name"] = (string?)state.User["name"],
        })));

        app.MapPost(Base, async (HttpContext context) =>
        {
            var form = await Body(context);
            var me = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                var name = ((string?)form["name"] ?? "").Trim();
                if (name.Length == 0)
                    return Error(422, "agent_name_required", "Укажите название агента.", "name");
                var slug = (string?)form["slug"] ?? stand.FreeSlug(Slugged(name), null);
                if (stand.SlugRefusal(slug, null) is { } refusal)
                    return Error(422, refusal.Code, refusal.Message, "slug");
                var platform = (string?)form["scope"] == "platform";
                if (platform && (string?)state.User["role"] != "super_admin")
                    return Error(403, "agent_forbidden", "Системных агентов создаёт только администратор платформы.", "scope");
                var entry = stand.Add(me, new JsonObject
                {
                    ["name"] = name,
                    ["slug"] = slug,
                    ["description"] = (string?)form["description"] ?? "",
                    ["model_id"] = (string?)form["model_id"] ?? "auto",
                    ["scope"] = platform ? "platform" : "personal",
                });
                return Results.Json(entry.Agent.DeepClone());
            }
        });

        app.MapGet(Base + "/{id}", (HttpContext context, string id) =>
        {
            var me = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (!stand.Agents.TryGetValue(id, out var entry))
                    return Error(404, "agent_not_found", "Агент не найден.");
                var detail = new JsonObject
                {
                    ["agent"] = entry.Agent.DeepClone(),
                    ["bots"] = new JsonArray([.. entry.Bots.Values.Select(bot => bot.Bot.DeepClone())]),
                    ["triggers"] = new JsonArray([.. entry.Triggers.Select(trigger => (JsonNode)entry.Shown(trigger))]),
                    ["peers"] = new JsonArray([.. entry.Bots.Values.SelectMany(bot => bot.Peers).Select(peer => peer.DeepClone())]),
                };
                foreach (var (key, value) in stand.Marks(entry, me, state))
                    detail[key] = value?.DeepClone();
                return Results.Json(detail);
            }
        });

        app.MapPatch(Base + "/{id}", async (HttpContext context, string id) =>
        {
            var patch = await Body(context);
            lock (state.Gate)
            {
                if (!stand.Agents.TryGetValue(id, out var entry))
                    return Error(404, "agent_not_found", "Агент не найден.");
                if (patch["name"] is { } name && ((string?)name ?? "").Trim().Length == 0)
                    return Error(422, "agent_name_required", "Укажите название агента.", "name");
                if ((string?)patch["slug"] is { } slug && stand.SlugRefusal(slug, id) is { } refusal)
                    return Error(422, refusal.Code, refusal.Message, "slug");
                foreach (var (key, value) in patch)
                    entry.Agent[key] = value?.DeepClone();
                return Results.Json(entry.Agent.DeepClone());
            }
        });

        app.MapDelete(Base + "/{id}", (string id) =>
        {
            lock (state.Gate)
                return stand.Agents.Remove(id) ? Results.NoContent() : Error(404, "agent_not_found", "Агент не найден.");
        });

        app.MapPost(Base + "/{id}/duplicate", (HttpContext context, string id) =>
        {
            var me = AuthEndpoints.UserOf(context)!;
            lock (state.Gate)
            {
                if (!stand.Agents.TryGetValue(id, out var source))
                    return Error(404, "agent_not_found", "Агент не найден.");
                var copy = source.Agent.DeepClone().AsObject();
                copy["name"] = $"{(string?)source.Agent["name"]} (копия)";
                copy["slug"] = stand.FreeSlug((string?)source.Agent["slug"] ?? "agent", null);
                copy["scope"] = "personal";
                copy["status"] = "draft";
                copy.Remove("current_version_id");
                copy.Remove("id");
                copy.Remove("user_id");
                return Results.Json(stand.Add(me, copy).Agent.DeepClone());
            }
        });

        MapWorkflows(app, state, stand);
        MapTriggers(app, state, stand);
        MapBots(app, state, stand);
        MapKeys(app, state, stand);
        MapAccess(app, state, stand);
        MapDirectory(app, state, stand);
    }

    private static void MapWorkflows(WebApplication app, StubState state, AgentsStand stand)
    {
        app.MapGet(Base + "/{id}/workflows", (string id) => stand.With(state, id, entry => Results.Json(stand.Bindings(entry))));

        app.MapPut(Base + "/{id}/workflows", async (HttpContext context, string id) =>
        {
            var items = (await Body(context))["workflows"]?.AsArray() ?? [];
            return stand.With(state, id, entry =>
            {
                if (items.Count > 20)
                    return Error(422, "agent_workflow_limit", "К агенту можно привязать не больше 20 сценариев.", "workflows");
                for (var index = 0; index < items.Count; index++)
                    if (stand.Scenario((string?)items[index]?["scenario_id"]) is null)
                        return Error(422, "agent_workflow_not_found", "Сценарий не найден.", $"workflows.{index}", index);
                entry.Workflows = [.. items.Select(item => item!.DeepClone().AsObject())];
                return Results.Json(stand.Bindings(entry));
            });
        });

        // An agent's chats: those its runs started and those opened with it in the chat, newest first.
        app.MapGet(Base + "/{id}/chats", (string id) => stand.With(state, id, entry =>
            Results.Json(new JsonArray([.. state.Chat.Chats.Values.Where(chat => chat.AgentId == id)
                .OrderByDescending(chat => chat.UpdatedAt).Select(chat => (JsonNode)chat.Info())]))));

        app.MapGet(Base + "/{id}/runs", (string id) => stand.With(state, id, entry =>
            Results.Json(new JsonArray([.. entry.Runs.Select(run => run.DeepClone())]))));

        app.MapGet(Base + "/{id}/runs/{rid}", (string id, string rid) => stand.With(state, id, entry =>
            entry.Runs.FirstOrDefault(run => (string?)run["id"] == rid) is { } run
                ? Results.Json(run.DeepClone())
                : Error(404, "agent_run_not_found", "Запуск не найден.")));

        app.MapGet(Base + "/{id}/versions", (string id) => stand.With(state, id, entry =>
            Results.Json(new JsonArray([.. entry.Versions.AsEnumerable().Reverse().Select(version =>
            {
                var shown = version.DeepClone();
                shown["current"] = (string?)version["id"] == (string?)entry.Agent["current_version_id"];
                return shown;
            })]))));

        app.MapPost(Base + "/{id}/publish", async (HttpContext context, string id) =>
        {
            var summary = (string?)(await Body(context))["summary"] ?? "";
            return stand.With(state, id, entry =>
            {
                if (summary.Length > 1000)
                    return Error(422, "agent_version_summary_too_long", "Описание версии длиннее 1000 знаков.", "summary");
                var version = new JsonObject
                {
                    ["id"] = StubState.NewId(),
                    ["version"] = entry.Versions.Count + 1,
                    ["summary"] = summary,
                    ["created_by_name"] = (string?)state.User["name"],
                    ["created_at"] = Now(),
                };
                entry.Versions.Add(version);
                entry.Agent["current_version_id"] = (string?)version["id"];
                entry.Agent["status"] = "published";
                var shown = version.DeepClone();
                shown["current"] = true;
                return Results.Json(shown);
            });
        });

        app.MapPost(Base + "/{id}/archive", (string id) => stand.With(state, id, entry =>
        {
            entry.Agent["status"] = "archived";
            return Results.NoContent();
        }));

        app.MapPost(Base + "/{id}/restore", (string id) => stand.With(state, id, entry =>
        {
            entry.Agent["status"] = entry.Agent["current_version_id"] is null ? "draft" : "published";
            return Results.NoContent();
        }));
    }

    private static void MapTriggers(WebApplication app, StubState state, AgentsStand stand)
    {
        app.MapGet(Base + "/{id}/triggers", (string id) => stand.With(state, id, entry =>
            Results.Json(new JsonArray([.. entry.Triggers.Select(trigger => (JsonNode)entry.Shown(trigger))]))));

        app.MapPost(Base + "/{id}/triggers", async (HttpContext context, string id) =>
        {
            var form = await Body(context);
            return stand.With(state, id, entry =>
            {
                string channel = (string?)form["channel"] ?? "", kind = (string?)form["kind"] ?? "";
                if (channel is not ("web" or "telegram" or "max" or "api") || kind is not ("message" or "cron" or "heartbeat"))
                    return Error(422, "agent_trigger_invalid", "Неизвестный канал или вид триггера.", "kind");
                if (channel is "telegram" or "max" && !entry.Bots.ContainsKey(channel))
                    return Error(409, "agent_channel_not_connected", "Сначала подключите бота этого канала.", "channel");
                if (kind == "message" && entry.Triggers.Any(trigger => (string?)trigger["channel"] == channel && (string?)trigger["kind"] == "message"))
                    return Error(409, "agent_trigger_exists", "Такой триггер уже есть.", "kind");
                if (stand.TriggerRefusal(form) is { } refusal)
                    return refusal;
                var trigger = AgentsStand.Trigger(channel, kind, (string?)form["name"] ?? "");
                foreach (var (key, value) in form)
                    trigger[key] = value?.DeepClone();
                trigger["next_run_at"] = kind == "message" ? null : NextRun(trigger);
                entry.Triggers.Add(trigger);
                return Results.Json(entry.Shown(trigger));
            });
        });

        app.MapPatch(Base + "/{id}/triggers/{tid}", async (HttpContext context, string id, string tid) =>
        {
            var patch = await Body(context);
            return stand.With(state, id, entry =>
            {
                if (entry.Triggers.FirstOrDefault(trigger => (string?)trigger["id"] == tid) is not { } trigger)
                    return Error(404, "agent_trigger_not_found", "Триггер не найден.");
                if (stand.TriggerRefusal(patch) is { } refusal)
                    return refusal;
                foreach (var (key, value) in patch)
                    if (key is not ("channel" or "kind" or "id"))
                        trigger[key] = value?.DeepClone();
                if ((string?)trigger["kind"] != "message")
                    trigger["next_run_at"] = NextRun(trigger);
                return Results.Json(entry.Shown(trigger));
            });
        });

        app.MapDelete(Base + "/{id}/triggers/{tid}", (string id, string tid) => stand.With(state, id, entry =>
            entry.Triggers.RemoveAll(trigger => (string?)trigger["id"] == tid) > 0
                ? Results.NoContent()
                : Error(404, "agent_trigger_not_found", "Триггер не найден.")));

        app.MapPost(Base + "/{id}/triggers/{tid}/run", (HttpContext context, string id, string tid) => stand.With(state, id, entry =>
        {
            if (entry.Triggers.FirstOrDefault(trigger => (string?)trigger["id"] == tid) is not { } trigger)
                return Error(404, "agent_trigger_not_found", "Триггер не найден.");
            var task = ((string?)trigger["task"] ?? "").Trim();
            var workflow = (string?)trigger["action"] == "workflow" ? stand.Scenario((string?)trigger["scenario_id"]) : null;
            // A run's chat is a chat of the agent's, opened like any other (Chat.cs).
            if (!state.Chat.Chats.TryGetValue((string?)trigger["target"]?["chat_id"] ?? "", out var chat) || chat.AgentId != id)
            {
                chat = state.Chat.Open(StubState.NewId(), AuthEndpoints.UserOf(context));
                chat.Title = ((string?)trigger["name"]) is { Length: > 0 } title ? title : "Запуск по расписанию";
                chat.AgentId = id;
                chat.Channel = (string?)trigger["channel"];
                chat.Scheduled = true;
            }
            var chatId = chat.Id;
            var run = new JsonObject
            {
                ["id"] = StubState.NewId(),
                ["user_id"] = AuthEndpoints.UserOf(context),
                ["trigger"] = "manual",
                ["status"] = "done",
                ["chat_id"] = chatId,
                ["summary"] = workflow is null
                    ? (task.Length > 0 ? $"Задание выполнено: {task}" : "Задание не задано — агенту нечего делать.")
                    : $"Сценарий «{(string?)workflow["name"]}» запущен с полями: {trigger["field_values"]?.ToJsonString() ?? "{}"}",
                ["started_at"] = Now(),
                ["trigger_name"] = (string?)trigger["name"],
                ["channel"] = (string?)trigger["channel"],
                ["route"] = workflow is null ? "chat" : "workflow",
                ["workflow"] = workflow is null ? null : new JsonObject { ["id"] = workflow["id"]!.DeepClone(), ["name"] = workflow["name"]!.DeepClone(), ["version"] = 1 },
                ["credits"] = 1,
            };
            entry.Runs.Insert(0, run);
            chat.Messages.Add(new JsonObject { ["id"] = StubState.NewId(), ["role"] = "assistant", ["content"] = run["summary"]!.DeepClone(), ["status"] = "complete", ["timestamp"] = Now() });
            chat.UpdatedAt = Now();
            trigger["last_run_at"] = Now();
            trigger["last_status"] = "done";
            return Results.Json(run.DeepClone());
        }));
    }

    private static void MapBots(WebApplication app, StubState state, AgentsStand stand)
    {
        app.MapGet(Base + "/{id}/bots", (string id) => stand.With(state, id, entry =>
            Results.Json(new JsonArray([.. entry.Bots.Values.Select(bot => (JsonNode)new JsonObject
            {
                ["bot"] = bot.Bot.DeepClone(),
                ["peers"] = new JsonArray([.. bot.Peers.Select(peer => peer.DeepClone())]),
            })]))));

        app.MapPost(Base + "/{id}/bots/{channel}", async (HttpContext context, string id, string channel) =>
        {
            var token = ((string?)(await Body(context))["token"] ?? "").Trim();
            return stand.With(state, id, entry =>
            {
                if (channel is not ("telegram" or "max"))
                    return Error(404, "agent_channel_unknown", "Неизвестный канал.");
                if (token.Length == 0 || (channel == "telegram" && !token.Contains(':')))
                    return Error(422, "agent_bot_token_invalid", "Токен бота не подходит.", "token");
                var username = $"{(string?)entry.Agent["slug"]}_bot".Replace('-', '_');
                var bot = new AgentsStand.BotEntry(new JsonObject
                {
                    ["channel"] = channel,
                    ["bot_id"] = Math.Abs(token.GetHashCode() % 1_000_000_000),
                    ["bot_username"] = username,
                    ["status"] = "connected",
                    ["group_reply_mode"] = "owner",
                    ["reads_group_messages"] = false,
                });
                entry.Bots[channel] = bot;
                if (!entry.Triggers.Any(trigger => (string?)trigger["channel"] == channel && (string?)trigger["kind"] == "message"))
                    entry.Triggers.Add(AgentsStand.Trigger(channel, "message", ""));
                return Results.Json(new JsonObject { ["bot"] = bot.Bot.DeepClone(), ["deep_link"] = DeepLink(channel, username) });
            });
        });

        app.MapPatch(Base + "/{id}/bots/{channel}", async (HttpContext context, string id, string channel) =>
        {
            var mode = (string?)(await Body(context))["group_reply_mode"];
            return stand.With(state, id, entry =>
            {
                if (!entry.Bots.TryGetValue(channel, out var bot))
                    return Error(404, "agent_bot_not_found", "Бот не подключён.");
                if (mode is not ("owner" or "all"))
                    return Error(422, "agent_group_reply_mode_invalid", "Неизвестный режим ответов в группах.", "group_reply_mode");
                bot.Bot["group_reply_mode"] = mode;
                return Results.NoContent();
            });
        });

        app.MapDelete(Base + "/{id}/bots/{channel}", (string id, string channel) => stand.With(state, id, entry =>
            entry.Bots.Remove(channel) ? Results.NoContent() : Error(404, "agent_bot_not_found", "Бот не подключён.")));

        app.MapPost(Base + "/{id}/bots/{channel}/pairing-link", (string id, string channel) => stand.With(state, id, entry =>
            entry.Bots.TryGetValue(channel, out var bot)
                ? Results.Json(new JsonObject
                {
                    ["deep_link"] = DeepLink(channel, (string?)bot.Bot["bot_username"] ?? ""),
                    ["expires_in"] = 600,
                })
                : Error(409, "pairing_unavailable", "Бот этого канала не подключён.")));

        app.MapDelete(Base + "/{id}/bots/{channel}/peers/{externalChatId}", (string id, string channel, long externalChatId) => stand.With(state, id, entry =>
            entry.Bots.TryGetValue(channel, out var bot) && bot.Peers.RemoveAll(peer => peer["external_chat_id"]?.ToString() == externalChatId.ToString(System.Globalization.CultureInfo.InvariantCulture)) > 0
                ? Results.NoContent()
                : Error(404, "agent_peer_not_found", "Собеседник не найден.")));
    }

    private static void MapKeys(WebApplication app, StubState state, AgentsStand stand)
    {
        app.MapGet(Base + "/{id}/api-keys", (string id) => stand.With(state, id, entry =>
            Results.Json(new JsonArray([.. entry.Keys.Select(key => key.DeepClone())]))));

        app.MapPost(Base + "/{id}/api-keys", async (HttpContext context, string id) =>
        {
            var form = await Body(context);
            return stand.With(state, id, entry =>
            {
                var account = (string?)form["service_account_id"];
                if (account is not null && stand.ServiceAccounts.All(item => (string?)item["id"] != account))
                    return Error(422, "service_account_not_found", "Сервисный аккаунт не найден.", "service_account_id");
                long? expires = null;
                if ((string?)form["expires_at"] is { } raw)
                {
                    if (!DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
                        return Error(422, "api_key_expires_invalid", "Неверный срок действия ключа.", "expires_at");
                    expires = at.ToUnixTimeSeconds();
                }
                var secret = (account is null ? "agk_" : "gwk_") + StubState.NewId();
                var key = new JsonObject
                {
                    ["id"] = StubState.NewId(),
                    ["name"] = (string?)form["name"] ?? "",
                    ["prefix"] = secret[..10],
                    ["created_at"] = Now(),
                    ["last_used_at"] = null,
                    ["gateway"] = account is not null,
                    ["expires_at"] = expires,
                    ["service_account_id"] = account,
                    ["spend_limit_micro"] = form["spend_limit_micro"]?.DeepClone(),
                    ["current_spend_micro"] = account is null ? null : 0,
                };
                entry.Keys.Add(key);
                return Results.Json(new JsonObject { ["key"] = key.DeepClone(), ["secret"] = secret });
            });
        });

        app.MapDelete(Base + "/{id}/api-keys/{kid}", (string id, string kid) => stand.With(state, id, entry =>
            entry.Keys.RemoveAll(key => (string?)key["id"] == kid) > 0
                ? Results.NoContent()
                : Error(404, "api_key_not_found", "Ключ не найден.")));
    }

    private static void MapAccess(WebApplication app, StubState state, AgentsStand stand)
    {
        app.MapGet(Base + "/{id}/access", (string id) => stand.With(state, id, entry => Results.Json(stand.Access(entry, state))));

        app.MapPut(Base + "/{id}/access", async (HttpContext context, string id) =>
        {
            var form = await Body(context);
            var me = AuthEndpoints.UserOf(context)!;
            return stand.With(state, id, entry =>
            {
                var changes = form["changes"]?.AsArray() ?? [];
                var seen = new HashSet<string>();
                for (var index = 0; index < changes.Count; index++)
                {
                    string type = (string?)changes[index]?["subject_type"] ?? "", subject = changes[index]?["subject_id"]?.ToString() ?? "";
                    var level = (string?)changes[index]?["level"];
                    if (!seen.Add(type + ":" + subject))
                        return Error(422, "DUPLICATE_SUBJECT", "Этот получатель указан дважды.", null, index);
                    if (type == "user" && subject == me)
                        return Error(422, "SELF", "Себе доступ не выдаётся.", null, index);
                    if (type == "user" && subject == entry.Owner)
                        return Error(422, "OWNER", "Владельцу доступ не выдаётся.", null, index);
                    if (stand.Candidate(type, subject) is null)
                        return Error(422, "INVALID_SUBJECT", "Такого пользователя или команды нет.", null, index);
                    if (level is not null and not ("use" or "editor"))
                        return Error(422, "INVALID_LEVEL", "Неизвестный уровень доступа.", null, index);
                    if (level is null && !entry.Grants.Any(grant => (string?)grant["subject_type"] == type && (string?)grant["subject_id"] == subject))
                        return Error(404, "ACCESS_NOT_FOUND", "Такого доступа нет.", null, index);
                }
                var scope = (string?)form["scope"];
                if (scope is not null and not ("organization" or "personal"))
                    return Error(422, "INVALID_SCOPE", "Неизвестная область доступа.", "scope");
                foreach (var change in changes)
                {
                    string type = (string?)change!["subject_type"]!, subject = change["subject_id"]!.ToString();
                    entry.Grants.RemoveAll(grant => (string?)grant["subject_type"] == type && (string?)grant["subject_id"] == subject);
                    if ((string?)change["level"] is { } level)
                        entry.Grants.Add(new JsonObject
                        {
                            ["subject_type"] = type,
                            ["subject_id"] = subject,
                            ["label"] = (string?)stand.Candidate(type, subject)!["name"],
                            ["level"] = level,
                        });
                }
                if (scope is not null)
                    entry.Agent["scope"] = scope;
                return Results.Json(stand.Access(entry, state));
            });
        });

        app.MapGet("/api/v1/access/objects/agent/{id}/candidates", (string id) => stand.With(state, id, _ => Results.Json(new JsonObject
        {
            ["users"] = new JsonArray([.. stand.Users.Select(user => user.DeepClone())]),
            ["companies"] = new JsonArray([.. stand.Companies.Select(company => company.DeepClone())]),
        })));
    }

    private static void MapDirectory(WebApplication app, StubState state, AgentsStand stand)
    {
        // GET /api/v1/projects (the project picker) is served by the projects area (Projects.cs).
        app.MapGet("/api/v1/service-accounts", () => Listed(state, stand.ServiceAccounts));

        app.MapGet("/api/v1/workflow/scenarios/{sid}/versions", (string sid) =>
        {
            lock (state.Gate)
                return stand.Scenario(sid) is { } scenario
                    ? Results.Json(scenario["versions"]!.DeepClone())
                    : Error(404, "scenario_not_found", "Сценарий не найден.");
        });

        app.MapGet("/api/v1/workflow/scenarios/{sid}/run-form", (string sid) =>
        {
            lock (state.Gate)
                return stand.Scenario(sid) is { } scenario
                    ? Results.Json(new JsonObject { ["fields"] = scenario["fields"]!.DeepClone() })
                    : Error(404, "scenario_not_found", "Сценарий не найден.");
        });
    }

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>A trigger with a cron schedule runs next at its next occurrence in its time zone; else after its interval.</summary>
    private static long NextRun(JsonObject trigger) =>
        Cronos.CronExpression.TryParse((string?)trigger["cron"] ?? "", out var cron)
            && cron.GetNextOccurrence(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById((string?)trigger["timezone"] ?? "UTC")) is { } next
            ? next.ToUnixTimeSeconds()
            : Now() + 60L * ((int?)trigger["interval_minutes"] is { } minutes and > 0 ? minutes : 60);

    private static string DeepLink(string channel, string username) =>
        (channel == "telegram" ? "https://t.me/" : "https://max.ru/") + username + "?start=" + StubState.NewId()[..12];

    private static async Task<JsonObject> Body(HttpContext context) =>
        context.Request.ContentLength is > 0 || context.Request.ContentType is not null
            ? (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? []
            : [];

    private static IResult Listed(StubState state, IEnumerable<JsonObject> items)
    {
        lock (state.Gate)
            return Results.Json(new JsonArray([.. items.Select(item => item.DeepClone())]));
    }

    internal static IResult Error(int status, string code, string message, string? target = null, int? index = null) =>
        Results.Json(new JsonObject
        {
            ["detail"] = new JsonObject { ["code"] = code, ["message"] = message, ["target"] = target, ["index"] = index },
        }, statusCode: status);

    private static readonly string[] Latin =
        ["a", "b", "v", "g", "d", "e", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "h", "c", "ch", "sh", "sch", "", "y", "", "e", "yu", "ya"];

    /// <summary>A slug made from a name: transliterated, lowercase, words joined by hyphens.</summary>
    internal static string Slugged(string name)
    {
        var text = string.Concat(name.ToLowerInvariant().Select(letter =>
            letter is >= 'а' and <= 'я' ? Latin[letter - 'а'] : letter == 'ё' ? "e" : char.IsAsciiLetterOrDigit(letter) ? letter.ToString() : "-"));
        text = Regex.Replace(text, "-+", "-").Trim('-');
        if (text.Length > 0 && !char.IsAsciiLetter(text[0])) text = "agent-" + text;
        text = text.Length > 40 ? text[..40].TrimEnd('-') : text;
        return text.Length < 3 ? "agent" : text;
    }
}

public sealed partial class StubState
{
    /// <summary>The agents studio's state.</summary>
    public AgentsStand Agents { get; } = new();
}

/// <summary>The agents of the stand-in and the directory entries the agents section reads.</summary>
public sealed class AgentsStand
{
    public sealed class Entry(string owner, JsonObject agent)
    {
        public string Owner { get; } = owner;
        public JsonObject Agent { get; } = agent;
        public List<JsonObject> Triggers { get; } = [];
        public Dictionary<string, BotEntry> Bots { get; } = [];
        public List<JsonObject> Keys { get; } = [];
        public List<JsonObject> Grants { get; } = [];
        public List<JsonObject> Versions { get; } = [];
        public List<JsonObject> Runs { get; } = [];
        public List<JsonObject> Workflows { get; set; } = [];

        /// <summary>A trigger as answered: a messenger trigger is connected while its channel has a bot.</summary>
        public JsonObject Shown(JsonObject trigger)
        {
            var shown = trigger.DeepClone().AsObject();
            shown["connected"] = (string?)trigger["channel"] is not ("telegram" or "max") || Bots.ContainsKey((string)trigger["channel"]!);
            return shown;
        }
    }

    public sealed class BotEntry(JsonObject bot)
    {
        public JsonObject Bot { get; } = bot;
        public List<JsonObject> Peers { get; } = [];
    }

    public Dictionary<string, Entry> Agents { get; } = [];
    public List<JsonObject> Projects { get; } = [];
    public List<JsonObject> Toolsets { get; } = [];
    public List<JsonObject> Skills { get; } = [];
    public List<JsonObject> Plugins { get; } = [];
    public List<JsonObject> Integrations { get; } = [];
    public List<JsonObject> Scenarios { get; } = [];
    public List<JsonObject> ServiceAccounts { get; } = [];
    public List<JsonObject> Users { get; } = [];
    public List<JsonObject> Companies { get; } = [];

    private static readonly string[] Reserved = ["admin", "api", "agents", "system", "new"];

    /// <summary>The starting directory and agents: from <c>data.json</c>'s <c>agents</c> key when it is there.</summary>
    internal void Seed(StubState state)
    {
        var data = state.Data["agents"]?.AsObject() ?? Defaults();
        void Fill(List<JsonObject> list, string key) =>
            list.AddRange((data[key]?.AsArray() ?? []).Select(item => item!.DeepClone().AsObject()));
        Fill(Projects, "projects");
        Fill(Toolsets, "toolsets");
        Fill(Skills, "skills");
        Fill(Plugins, "plugins");
        Fill(Integrations, "integrations");
        Fill(Scenarios, "scenarios");
        Fill(ServiceAccounts, "service_accounts");
        Fill(Users, "users");
        Fill(Companies, "companies");
        foreach (var agent in data["agents"]?.AsArray() ?? [])
            Add((string?)agent!["user_id"] ?? "", agent.DeepClone().AsObject());
    }

    /// <summary>A new agent with the defaults the client reads, and its one API message trigger.</summary>
    internal Entry Add(string owner, JsonObject fields)
    {
        var agent = new JsonObject
        {
            ["id"] = StubState.NewId(),
            ["user_id"] = owner,
            ["project_id"] = null,
            ["icon"] = "",
            ["starters"] = new JsonArray(),
            ["plugin_ids"] = new JsonArray(),
            ["integrations"] = new JsonArray(),
            ["workflow_mode"] = "auto",
            ["scope"] = "personal",
            ["status"] = "draft",
            ["brief"] = "",
            ["notes"] = "",
            ["toolsets"] = new JsonArray(),
            ["skill_ids"] = new JsonArray(),
            ["use_memory"] = true,
            ["allow_write_tools"] = false,
            ["masking_enabled"] = true,
            ["enabled"] = true,
        };
        foreach (var (key, value) in fields)
            agent[key] = value?.DeepClone();
        var entry = new Entry(owner, agent);
        entry.Triggers.Add(Trigger("api", "message", ""));
        Agents[(string)agent["id"]!] = entry;
        return entry;
    }

    internal static JsonObject Trigger(string channel, string kind, string name) => new()
    {
        ["id"] = StubState.NewId(),
        ["channel"] = channel,
        ["kind"] = kind,
        ["name"] = name,
        ["enabled"] = true,
        ["action"] = "instruction",
        ["field_values"] = new JsonObject(),
        ["task"] = "",
        ["chat_mode"] = "single",
        ["allow_write_tools"] = false,
        ["max_runs_per_day"] = 48,
    };

    /// <summary>Runs the body on the agent under the gate; an unknown agent is a 404.</summary>
    internal IResult With(StubState state, string id, Func<Entry, IResult> body)
    {
        lock (state.Gate)
            return Agents.TryGetValue(id, out var entry) ? body(entry) : AgentsEndpoints.Error(404, "agent_not_found", "Агент не найден.");
    }

    internal JsonObject? Scenario(string? id) => Scenarios.FirstOrDefault(scenario => (string?)scenario["id"] == id);

    internal JsonObject? Candidate(string type, string id) =>
        (type == "user" ? Users : type == "company" ? Companies : []).FirstOrDefault(item => item["id"]?.ToString() == id);

    internal (string Code, string Message)? SlugRefusal(string slug, string? agentId)
    {
        if (!Regex.IsMatch(slug, "^[a-z][a-z0-9-]{2,39}$"))
            return ("agent_slug_invalid", "От 3 до 40 знаков: латинские буквы в нижнем регистре, цифры и дефис; первый знак — буква.");
        if (Reserved.Contains(slug))
            return ("agent_slug_reserved", "Это кодовое имя зарезервировано.");
        if (Agents.Values.Any(entry => (string?)entry.Agent["slug"] == slug && (string?)entry.Agent["id"] != agentId))
            return ("agent_slug_taken", "Это кодовое имя уже занято.");
        return null;
    }

    internal string FreeSlug(string slug, string? agentId)
    {
        var candidate = slug;
        for (var number = 2; SlugRefusal(candidate, agentId) is not null; number++)
            candidate = $"{(slug.Length > 36 ? slug[..36] : slug)}-{number}";
        return candidate;
    }

    /// <summary>A trigger form's refusal: an unknown scenario or recipient, or a bad time zone or limit.</summary>
    internal IResult? TriggerRefusal(JsonObject form)
    {
        if ((string?)form["action"] == "workflow" && Scenario((string?)form["scenario_id"]) is null)
            return AgentsEndpoints.Error(422, "agent_workflow_not_found", "Сценарий не найден.", "scenario_id");
        if ((string?)form["timezone"] is { } zone && !TimeZoneInfo.TryFindSystemTimeZoneById(zone, out _))
            return AgentsEndpoints.Error(422, "agent_timezone_invalid", "Неизвестный часовой пояс.", "timezone");
        if (form["max_runs_per_day"] is { } limit && (int?)limit is not (>= 1 and <= 1000))
            return AgentsEndpoints.Error(422, "agent_run_limit_invalid", "Лимит запусков — от 1 до 1000 в сутки.", "max_runs_per_day");
        return null;
    }

    /// <summary>The level, edit right and owner name of an agent as the signed-in user sees it.</summary>
    internal JsonObject Marks(Entry entry, string me, StubState state)
    {
        var level = entry.Owner == me ? "owner" : entry.Grants.FirstOrDefault(grant => (string?)grant["subject_id"] == me)?["level"]?.ToString() ?? "use";
        return new JsonObject
        {
            ["schedule_text"] = ScheduleText(entry),
            ["level"] = level,
            ["can_edit"] = level is "owner" or "editor",
            ["owner_name"] = entry.Owner == me ? (string?)state.User["name"] : (string?)Users.FirstOrDefault(user => (string?)user["id"] == entry.Owner)?["name"] ?? "Платформа",
        };
    }

    private static string ScheduleText(Entry entry)
    {
        var timed = entry.Triggers.Where(trigger => (string?)trigger["kind"] != "message" && (bool?)trigger["enabled"] != false).ToList();
        return timed.Count == 0 ? "" : timed.Count == 1 ? ((string?)timed[0]["cron"] ?? $"каждые {(int?)timed[0]["interval_minutes"] ?? 60} мин") : $"{timed.Count} расписания";
    }

    internal JsonObject Summary(Entry entry, string me, StubState state)
    {
        var summary = entry.Agent.DeepClone().AsObject();
        summary["bots"] = new JsonArray([.. entry.Bots.Values.Select(bot => bot.Bot.DeepClone())]);
        summary["last_run"] = entry.Runs.FirstOrDefault()?.DeepClone();
        summary["timed_triggers"] = entry.Triggers.Count(trigger => (string?)trigger["kind"] != "message");
        foreach (var (key, value) in Marks(entry, me, state))
            summary[key] = value?.DeepClone();
        return summary;
    }

    internal JsonArray Bindings(Entry entry) => [.. entry.Workflows.Select(binding =>
    {
        var scenario = Scenario((string?)binding["scenario_id"]);
        var pinned = ((JsonArray?)scenario?["versions"])?.FirstOrDefault(version => (string?)version?["id"] == (string?)binding["pinned_version_id"]);
        var published = (bool?)scenario?["published"] ?? false;
        return (JsonNode)new JsonObject
        {
            ["scenario_id"] = binding["scenario_id"]!.DeepClone(),
            ["name"] = (string?)scenario?["name"] ?? "",
            ["description"] = (string?)scenario?["description"] ?? "",
            ["enabled"] = (bool?)binding["enabled"] ?? true,
            ["when_to_use"] = (string?)binding["when_to_use"] ?? "",
            ["pinned_version_id"] = (string?)binding["pinned_version_id"],
            ["pinned_version"] = pinned?["version"]?.DeepClone(),
            ["published"] = published,
            ["available"] = scenario is not null && published,
            ["reason"] = scenario is null ? "not_found" : published ? null : "not_published",
        };
    })];

    internal JsonObject Access(Entry entry, StubState state) => new()
    {
        ["owner"] = new JsonObject { ["name"] = (string?)Marks(entry, entry.Owner, state)["owner_name"] },
        ["grants"] = new JsonArray([.. entry.Grants.Select(grant => grant.DeepClone())]),
        ["levels"] = new JsonArray("use", "editor"),
        ["scope"] = entry.Agent["scope"]?.DeepClone(),
        ["status"] = entry.Agent["status"]?.DeepClone(),
        ["can_manage"] = true,
        ["can_open_to_organization"] = (string?)entry.Agent["scope"] != "platform",
    };

    private static JsonObject Defaults()
    {
        var shared = new JsonObject
        {
            ["user_id"] = "user-2", ["name"] = "Помощник отдела продаж", ["slug"] = "sales-helper",
            ["description"] = "Отвечает на вопросы о тарифах.", ["scope"] = "organization", ["status"] = "published",
            ["current_version_id"] = "v-sales-1", ["model_id"] = "auto",
        };
        var system = new JsonObject
        {
            ["user_id"] = "platform", ["name"] = "Переводчик", ["slug"] = "translator",
            ["description"] = "Переводит тексты между языками.", ["scope"] = "platform", ["status"] = "published",
            ["current_version_id"] = "v-translator-1", ["model_id"] = "auto",
        };
        return new JsonObject
        {
            ["projects"] = new JsonArray(new JsonObject { ["id"] = "project-1", ["name"] = "Отчёты" }),
            ["toolsets"] = new JsonArray(
                new JsonObject { ["name"] = "web_research", ["title"] = "Поиск в интернете", ["description"] = "Ищет страницы и читает их." },
                new JsonObject { ["name"] = "files", ["title"] = "Файлы", ["description"] = "Читает загруженные файлы." }),
            ["skills"] = new JsonArray(
                new JsonObject { ["id"] = "skill-summary", ["name"] = "Краткий пересказ", ["description"] = "Сжимает длинный текст." },
                new JsonObject { ["id"] = "skill:user-1:reports:charts", ["name"] = "Графики", ["description"] = "Навык плагина «Отчёты»." }),
            ["plugins"] = new JsonArray(new JsonObject { ["id"] = "reports", ["name"] = "reports", ["title"] = "Отчёты", ["description"] = "Шаблоны отчётов." }),
            ["integrations"] = new JsonArray(
                new JsonObject { ["name"] = "mcp:mcp-1", ["title"] = "Трекер задач", ["description"] = "Задачи команды.", ["integration_id"] = "mcp-1", ["connection"] = "corporate" },
                new JsonObject { ["name"] = "mcp:user-1:mcp-2", ["title"] = "Почта", ["description"] = "Личная почта.", ["integration_id"] = "mcp-2", ["connection"] = "user" }),
            ["scenarios"] = new JsonArray(
                new JsonObject
                {
                    ["id"] = "wf-report", ["name"] = "Недельный отчёт", ["description"] = "Собирает отчёт за период.", ["published"] = true,
                    ["versions"] = new JsonArray(
                        new JsonObject { ["id"] = "wfv-1", ["version"] = 1, ["status"] = "archived" },
                        new JsonObject { ["id"] = "wfv-2", ["version"] = 2, ["status"] = "active" }),
                    ["fields"] = new JsonArray(
                        new JsonObject { ["name"] = "period", ["type"] = "string", ["label"] = "Период", ["required"] = true, ["default"] = "неделя" },
                        new JsonObject { ["name"] = "format", ["type"] = "list", ["label"] = "Формат", ["options"] = new JsonArray("PDF", "DOCX") },
                        new JsonObject { ["name"] = "source", ["type"] = "file", ["label"] = "Исходные данные" }),
                },
                new JsonObject
                {
                    ["id"] = "wf-draft", ["name"] = "Черновой сценарий", ["description"] = "Ещё не опубликован.", ["published"] = false,
                    ["versions"] = new JsonArray(), ["fields"] = new JsonArray(),
                }),
            ["service_accounts"] = new JsonArray(
                new JsonObject { ["id"] = "sa-1", ["name"] = "Интеграция CRM", ["is_active"] = true },
                new JsonObject { ["id"] = "sa-2", ["name"] = "Старый бот", ["is_active"] = false }),
            ["users"] = new JsonArray(
                new JsonObject { ["id"] = "user-2", ["name"] = "Анна Смирнова", ["email"] = "anna@localhost" },
                new JsonObject { ["id"] = "user-3", ["name"] = "Иван Петров", ["email"] = "ivan@localhost" }),
            ["companies"] = new JsonArray(new JsonObject { ["id"] = "company-1", ["name"] = "Отдел продаж" }),
            ["agents"] = new JsonArray(shared, system),
        };
    }
}
