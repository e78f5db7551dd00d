using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// The runner manifest (<c>GET /runners</c>) and the parsed essentials of
/// one provisioning attempt. Missing fields fall back deliberately:
/// unknown kinds survive verbatim, absent capacity reads as unknown,
/// ownerless rows read as shared, sshHost-bearing rows as managed.
/// </summary>
public sealed record Runner(string Id, string Name)
{
    /// <summary>The operator-chosen display name, verbatim.</summary>
    public string Name { get; init; } = Name;

    /// <summary>
    /// Starts empty so a runner built without a ProvisionLog exposes an empty list, never null.
    /// </summary>
    private readonly ValueList<ProvisionStep> provisionLog = ValueList.Create<ProvisionStep>();

    /// <summary>Runner kind, verbatim.</summary>
    public string Kind { get; init; } = "docker";

    /// <summary>The registered base URL; empty when the manifest omitted it.</summary>
    public string BaseUrl { get; init; } = "";

    /// <summary><c>online</c>/<c>offline</c>, else <c>unknown</c>.</summary>
    public string Status { get; init; } = "online";

    /// <summary>Recorded last error.</summary>
    public string? LastError { get; init; }

    /// <summary>Last heartbeat, when the manifest carried a usable one.</summary>
    public DateTimeOffset? LastSeenAt { get; init; }

    /// <summary>Reported total slots — null when absent.</summary>
    public int? SlotsTotal { get; init; }

    /// <summary>Reported free slots — null when absent.</summary>
    public int? SlotsFree { get; init; }

    /// <summary><c>idle</c>/<c>in_progress</c>/<c>succeeded</c>/<c>failed</c>, else <c>idle</c>.</summary>
    public string ProvisionStatus { get; init; } = "idle";

    /// <summary>The latest provisioning attempt's steps, manifest order.</summary>
    public IReadOnlyList<ProvisionStep> ProvisionLog
    {
        get => provisionLog;
        init => provisionLog = ValueList.From(value);
    }

    /// <summary>Last record change, when the manifest carried one.</summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UnixEpoch;

    /// <summary><c>shared</c> — explicit flag, else ownerless (<c>user_id: null</c>).</summary>
    public bool IsShared { get; init; }

    /// <summary><c>managed</c> — explicit flag, else provisioned over SSH (<c>ssh_host</c> present).</summary>
    public bool IsManaged { get; init; }

    /// <summary><c>services_enabled</c> — only an explicit <c>true</c> counts.</summary>
    public bool ServicesEnabled { get; init; }

    /// <summary>
    /// One manifest row, or null when the row carries no usable <c>id</c>.
    /// </summary>
    public static Runner? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));
        // Rows without a non-blank id are dropped; List relies on this null to skip them.
        if (id is null) return null;
        // Slot counts sit under the nested capacity object; a missing count stays null (unknown)
        // rather than zero.
        var capacity = Json.At(json, "capacity");
        // The heartbeat is read as seconds since the Unix epoch, so 90 means 90 seconds after it;
        // an unusable value leaves LastSeenAt null.
        DateTimeOffset? seen = JsonReading.EpochSeconds(Json.At(json, "last_seen_at"));
        // A missing name reads as empty. For shared and managed, an explicit flag wins even when
        // false; only its absence falls back to user_id or ssh_host.
        return new Runner(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            // An absent kind parses as an empty string, not the record's docker default, so parsed
            // rows never pick up a kind the server did not send.
            Kind = Json.Str(Json.At(json, "kind")) ?? "",
            BaseUrl = Json.Str(Json.At(json, "base_url")) ?? "",
            Status = JsonReading.NonBlank(Json.At(json, "status")) ?? "unknown",
            LastError = JsonReading.NonBlank(Json.At(json, "last_error")),
            LastSeenAt = seen,
            SlotsTotal = Json.Int(Json.At(capacity, "slots_total")) is { } st ? (int)st : null,
            SlotsFree = Json.Int(Json.At(capacity, "slots_free")) is { } sf ? (int)sf : null,
            ProvisionStatus =
                JsonReading.NonBlank(Json.At(json, "provision_status")) ?? "idle",
            ProvisionLog = Json.Arr(Json.At(json, "provision_log"))
                .Select(ProvisionStep.FromJson).OfType<ProvisionStep>().ToArray(),
            UpdatedAt = JsonReading.EpochSeconds(Json.At(json, "updated_at"))
                ?? DateTimeOffset.UnixEpoch,
            IsShared = Json.Bool(Json.At(json, "shared")) ?? (
                JsonReading.NonBlank(Json.At(json, "user_id")) is null),
            IsManaged = Json.Bool(Json.At(json, "managed")) ?? (
                JsonReading.NonBlank(Json.At(json, "ssh_host")) is not null),
            ServicesEnabled = Json.Bool(Json.At(json, "services_enabled")) ?? false,
        };
    }

    /// <summary>The manifest array; malformed shapes throw typed.</summary>
    public static IReadOnlyList<Runner> List(JsonNode? json) =>
        json is JsonArray items
            ? [.. items.Select(FromJson).OfType<Runner>()]
            : throw ApiException.Malformed();
}
