/*
 * Builds immutable plugin records from a JSON node and derives their Russian display labels for
 * the plugin, its skills and its connected servers. Plugin.FromJson reads top-level fields plus a
 * nested "composition" object, and returns null when no identifier is present. Servers come from
 * the "mcp" array when it exists. Otherwise they are built from the composition's server names and
 * the "mcp_bindings" map, and all of them are marked unavailable. List-valued properties pass
 * through Values.List when they are initialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

public sealed record PluginSkill(string Name, string Description, string Path)
{
    /// <summary>
    /// An empty path falls back to the name, so two skills with the same name but different paths
    /// keep distinct ids.
    /// </summary>
    public string Id => Path.Length == 0 ? Name : Path;
}

public sealed record PluginServer(string Name, PluginBinding? Binding, string? Label, bool IsAvailable, string? Reason)
{
    public string Id => Name;

    public static IReadOnlyDictionary<string, string> ReasonLabels { get; } = new Dictionary<string, string>
    {
        ["unbound"] = "Не привязан к подключению",
        ["connection_missing"] = "Подключение удалено",
        ["no_access"] = "Нет доступа к корпоративному подключению",
        ["disabled"] = "Подключение выключено",
        ["not_verified"] = "Подключение не проверено",
        ["error"] = "Ошибка подключения",
        ["needs_auth"] = "Требуется авторизация",
        ["unknown_status"] = "Неизвестный статус подключения",
    };

    /// <summary>
    /// A null Reason is read as "unknown_status", and an unrecognized code also gets the unknown
    /// label; for example, Reason "timeout" yields "Неизвестный статус подключения".
    /// </summary>
    public string StatusLabel => IsAvailable
        ? "Доступен"
        : ReasonLabels.GetValueOrDefault(Reason ?? "unknown_status", ReasonLabels["unknown_status"]);

    /// <summary>
    /// A null reason and "connection_missing" both give the deleted-connection text. Any other
    /// known code uses its own label, and unknown codes fall back to the deleted-connection text.
    /// </summary>
    public string MissingBindingLabel => Reason is null or "connection_missing"
        ? "Подключение удалено"
        : ReasonLabels.GetValueOrDefault(Reason, "Подключение удалено");
}

public sealed record Plugin(string Id, string Name)
{
    /// <summary>
    /// Holds an explicitly supplied count. When it was never set, FileCount reports the length of
    /// Files instead.
    /// </summary>
    private readonly int? fileCount;

    public string OwnerId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Description { get; init; } = "";
    public string Version { get; init; } = "";
    public string Author { get; init; } = "";
    /// <summary>
    /// These defaults apply only to direct construction. FromJson sets false when "enabled" is
    /// absent and "attention" when "display_status" is absent.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public string StatusDetail { get; init; } = "";
    public string DisplayStatus { get; init; } = "enabled";
    public IReadOnlyList<PluginSkill> Skills { get; init => field = Values.List(value); } = Values.Empty<PluginSkill>();
    public IReadOnlyList<string> Commands { get; init => field = Values.List(value); } = Values.Empty<string>();
    public IReadOnlyList<string> Files { get; init => field = Values.List(value); } = Values.Empty<string>();
    public int FileCount
    {
        get => fileCount ?? Files.Count;
        init => fileCount = value;
    }
    public double? SizeBytes { get; init; }
    public IReadOnlyList<PluginServer> Servers { get; init => field = Values.List(value); } = Values.Empty<PluginServer>();
    public bool IsWorkflowEligible { get; init; }

    public static Plugin? FromJson(JsonNode? json)
    {
        var id = JsonSupport.Identifier(Json.At(json, "id"));
        // Without an id there is no plugin, so callers must handle null.
        if (id is null) return null;

        var composition = Json.At(json, "composition");
        var files = JsonSupport.Strings(Json.At(composition, "files")) ?? [];

        IReadOnlyList<PluginServer> servers;
        // The "mcp" array takes precedence over the older name list. Items without a non-blank
        // "server" are dropped, and IsAvailable is set only when "available" is literally true.
        if (Json.At(json, "mcp") is JsonArray registrations)
        {
            servers =
            [
                .. registrations.Select(item =>
                {
                    var name = JsonSupport.NonBlank(Json.At(item, "server"));
                    return name is null
                        ? null
                        : new PluginServer(
                            name,
                            PluginBinding.FromJson(Json.At(item, "binding")),
                            JsonSupport.NonBlank(Json.At(item, "label")),
                            Json.Bool(Json.At(item, "available")) == true,
                            JsonSupport.NonBlank(Json.At(item, "reason")));
                })
                .OfType<PluginServer>(),
            ];
        }
        else
        {
            // Every name in composition.mcp_servers becomes an unavailable server. Its reason is
            // "unbound" when mcp_bindings has no binding under that name, and "unknown_status"
            // otherwise.
            var bindings = Json.At(json, "mcp_bindings");
            servers =
            [
                .. (JsonSupport.Strings(Json.At(composition, "mcp_servers")) ?? [])
                    .Select(name =>
                    {
                        var binding = PluginBinding.FromJson(Json.At(bindings, name));
                        return new PluginServer(
                            name,
                            binding,
                            null,
                            false,
                            binding is null ? "unbound" : "unknown_status");
                    }),
            ];
        }

        return new Plugin(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            OwnerId = JsonSupport.Identifier(Json.At(json, "user_id")) ?? "",
            DisplayName = Json.Str(Json.At(json, "display_name")) ?? "",
            Description = Json.Str(Json.At(json, "description")) ?? "",
            Version = Json.Str(Json.At(json, "version")) ?? "",
            Author = (Json.Str(Json.At(json, "author")) ?? Json.Str(Json.At(Json.At(json, "author"), "name")) ?? "").Trim(),
            IsEnabled = Json.Bool(Json.At(json, "enabled")) == true,
            StatusDetail = Json.Str(Json.At(json, "status_detail")) ?? "",
            DisplayStatus = Json.Str(Json.At(json, "display_status")) ?? "attention",
            Skills =
            [
                .. Json.Arr(Json.At(composition, "skills")).Select(item =>
                {
                    var name = JsonSupport.NonBlank(Json.At(item, "name"));
                    return name is null
                        ? null
                        : new PluginSkill(
                            name,
                            Json.Str(Json.At(item, "description")) ?? "",
                            Json.Str(Json.At(item, "path")) ?? "");
                })
                .OfType<PluginSkill>(),
            ],
            Commands = JsonSupport.Strings(Json.At(composition, "commands")) ?? [],
            Files = files,
            FileCount = (int)(Json.Int(Json.At(composition, "file_count")) ?? files.Count),
            SizeBytes = JsonSupport.Number(Json.At(composition, "size_bytes")),
            IsWorkflowEligible = Json.Bool(Json.At(json, "workflow_eligible")) == true,
            Servers = servers,
        };
    }

    public string Title => DisplayName.Length == 0 ? Name : DisplayName;
    public string VersionLabel => Version.Length == 0 ? "" : $"v{Version}";
    /// <summary>
    /// A null or empty userId never counts as the owner, even when OwnerId is also empty.
    /// </summary>
    public bool IsOwner(string userId) => !string.IsNullOrEmpty(userId) && OwnerId == userId;
    public string OwnerLabel(string userId) => IsOwner(userId) ? "Вы" : "Другой пользователь";
    public string StatusLabel => DisplayStatus switch
    {
        "enabled" => "Включён",
        "disabled" => "Выключен",
        _ => "Требует внимания",
    };
    /// <summary>
    /// Any status other than the two known ones counts, matching the fallback branch of
    /// StatusLabel.
    /// </summary>
    public bool NeedsAttention => DisplayStatus is not ("enabled" or "disabled");
}
