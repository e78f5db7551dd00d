using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Zenvivia.Core;

namespace Zenvivia.Core.Customization;

/// <summary>
/// Прогон сценария в журнале: кто, когда, из какого пространства, успешно ли. Подробности шагов и записи не переносятся.
/// </summary>
public sealed record WorkflowRun(string Id, DateTimeOffset StartedAt)
{
    public string ScenarioId { get; init; } = "";
    public int Version { get; init; } = 1;
    public string UserId { get; init; } = "";
    public string UserName { get; init; } = "";
    public string Source { get; init; } = "chat";
    public string Status { get; init; } = "ok";
    public double? DurationMilliseconds { get; init; }

    public static WorkflowRun? FromJson(System.Text.Json.Nodes.JsonNode json)
    {
        var id = JsonSupport.Identifier(Json.At(json, "run_id"));
        if (id is null) return null;
        var userId = JsonSupport.Identifier(Json.At(json, "user_id")) ?? "";
        return new WorkflowRun(id, JsonSupport.Timestamp(Json.At(json, "started_at")) ?? JsonSupport.Timestamp(Json.At(json, "created_at")) ?? DateTimeOffset.UnixEpoch)
        {
            ScenarioId = JsonSupport.Identifier(Json.At(json, "scenario_id")) ?? "",
            Version = (int?)Json.Int(Json.At(json, "version")) ?? 0,
            UserId = userId,
            UserName = JsonSupport.NonBlank(Json.At(json, "user_name")) ?? userId,
            Source = Json.Str(Json.At(json, "source")) ?? "",
            Status = Json.Str(Json.At(json, "status")) ?? "",
            DurationMilliseconds = Json.Double(Json.At(json, "duration_ms")),
        };
    }

    public static IReadOnlyList<(string Code, string Label)> StatusLabels { get; } = new[]
    {
        ("awaiting_confirmation", "Ждёт подтверждения"), ("running", "Выполняется"), ("ok", "Успешно"),
        ("failed", "Ошибка"), ("cancelled", "Отменён"),
    };

    public static IReadOnlyList<(string Code, string Label)> SourceLabels { get; } = new[]
    {
        ("section", "Раздел"), ("chat", "Чат"), ("agent", "Агент"),
    };

    public string StatusLabel => StatusLabels.FirstOrDefault(item => item.Code == Status).Label ?? Status;
    public string SourceLabel => SourceLabels.FirstOrDefault(item => item.Code == Source).Label ?? Source;
    public string DurationLabel => DurationMilliseconds is { } duration ? Format.Duration(duration) : "—";

    public WorkflowRunSeries Series => Status switch
    {
        "ok" => WorkflowRunSeries.Success, "failed" => WorkflowRunSeries.Error,
        "cancelled" => WorkflowRunSeries.Cancelled, _ => WorkflowRunSeries.Running,
    };
}

/// <summary>Параметры выборки журнала прогонов.</summary>
public sealed record WorkflowRunFilters(DateTimeOffset From)
{
    public const int DefaultLimit = 200;

    public string? Status { get; init; }
    public string? Source { get; init; }
    public string? UserId { get; init; }
    public int Limit { get; init; } = DefaultLimit;

    public IReadOnlyList<KeyValuePair<string, string>> Query
    {
        get
        {
            var query = new List<KeyValuePair<string, string>>
            {
                new("from", From.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)),
                new("limit", Limit.ToString(CultureInfo.InvariantCulture)),
            };
            if (Status is not null) query.Add(new("status", Status));
            if (Source is not null) query.Add(new("source", Source));
            if (UserId is not null) query.Add(new("user_id", UserId));
            return query;
        }
    }
}
