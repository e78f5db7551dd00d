using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>
/// What the assistant may do with the screen the user gave it.
/// </summary>
public enum ScreenAccessLevel
{
    View,
    Ask,
    Act,
}

public static class ScreenAccessLevels
{
    /// <summary>
    /// The row under the level button in the settings window.
    /// </summary>
    public static string Title(this ScreenAccessLevel level) => level switch
    {
        ScreenAccessLevel.View => "Только смотреть",
        ScreenAccessLevel.Ask => "Спрашивать о каждом действии",
        _ => "Действовать, спрашивать о необратимом",
    };

    /// <summary>
    /// The value the wire carries.
    /// </summary>
    public static string WireName(this ScreenAccessLevel level) => RawValues.RawValue(level);

    /// <summary>
    /// Returns null for null or unrecognised text.
    /// </summary>
    public static ScreenAccessLevel? Parse(string? text) => RawValues.Parse<ScreenAccessLevel>(text);
}

/// <summary>
/// One application the user gave the assistant to watch and control.
/// </summary>
public sealed record AppGrant(string BundleId, ScreenAccessLevel Level = ScreenAccessLevel.Act)
{
    /// <summary>
    /// Lets a stored grant keep its saved time instead of the creation-time default.
    /// </summary>
    public AppGrant(string bundleId, ScreenAccessLevel level, DateTimeOffset addedAt) : this(bundleId, level) => AddedAt = addedAt;

    /// <summary>
    /// When the user added this application.
    /// </summary>
    public DateTimeOffset AddedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// The application's identifier.
    /// </summary>
    public string Id => BundleId.ToLowerInvariant();

    /// <summary>
    /// Whether the grant lets the command be offered: a view-only grant offers only commands that read.
    /// </summary>
    public bool Allows(AppCommand command) => Level != ScreenAccessLevel.View || command.Effect == AppCommandEffect.Read;

    /// <summary>
    /// Seconds since the epoch, keeping milliseconds as the fraction: 1500 ms is written as 1.5.
    /// </summary>
    internal JsonNode ToJson() => new JsonObject {["bundle_id"] = BundleId, ["level"] = Level.WireName(), ["added_at"] = AddedAt.ToUnixTimeMilliseconds() / 1000.0};

    internal static AppGrant? FromJson(JsonNode json)
    {
        // A missing or unreadable field gives null, not a default. Seconds are clamped to
        // 0..2.53e11 so that AddSeconds stays inside the DateTimeOffset range. A negative time
        // reads back as the epoch.
        return Json.Str(Json.At(json, "bundle_id")) is { } bundleId
            && ScreenAccessLevels.Parse(Json.Str(Json.At(json, "level"))) is { } level
            && JsonReading.Finite(Json.At(json, "added_at")) is { } seconds
            ? new AppGrant(bundleId, level, DateTimeOffset.UnixEpoch.AddSeconds(Math.Clamp(seconds, 0, 2.53e11)))
            : null;
    }
}

/// <summary>
/// What the user allowed the assistant to do on their screen — the applications and the websites.
/// </summary>
public sealed record ScreenPolicy
{
    private readonly ValueList<AppGrant> apps = ValueList.Create<AppGrant>(default);

    private readonly ValueList<string> closedHosts = ValueList.Create<string>(default);

    public bool IsEnabled { get; init; }

    public IReadOnlyList<AppGrant> Apps
    {
        get => apps;
        init => apps = ValueList.From(value);
    }

    public IReadOnlyList<string> ClosedHosts
    {
        get => closedHosts;
        init => closedHosts = ValueList.From(value);
    }

    /// <summary>
    /// A switch above the list for when it does not hold every application.
    /// </summary>
    public bool AllowsAllApps { get; init; }

    public ScreenAccessLevel AllAppsLevel { get; init; } = ScreenAccessLevel.Act;

    /// <summary>
    /// What lets the assistant master its own applications past its own confirmations, on a screen the user is looking at — never past a security prompt, a refusal, an unknown screen, or the user's keyboard.
    /// </summary>
    public bool SkipsConfirmations { get; init; }

    /// <summary>
    /// The rights for this application, or <see langword="null"/> when its window is off-limits.
    /// </summary>
    public AppGrant? Grant(string bundleId)
    {
        // A null or empty id gets no grant, even when every application is allowed.
        if (string.IsNullOrEmpty(bundleId))
        {
            return null;
        }

        var wanted = bundleId.ToLowerInvariant();
        // Ids match case-insensitively, and the first listed match wins over duplicates. A listed
        // grant beats AllAppsLevel. A grant made from AllowsAllApps carries
        // DateTimeOffset.MinValue, because the user never added it.
        return Apps.FirstOrDefault(app => app.BundleId.ToLowerInvariant() == wanted) is { } listed
            ? listed
            : AllowsAllApps
                ? new AppGrant(bundleId, AllAppsLevel, DateTimeOffset.MinValue)
                : null;
    }

    /// <summary>
    /// Looks only at the list and ignores AllowsAllApps.
    /// </summary>
    public bool IsListed(string bundleId)
    {
        if (string.IsNullOrEmpty(bundleId))
        {
            return false;
        }

        var wanted = bundleId.ToLowerInvariant();
        return Apps.Any(app => app.BundleId.ToLowerInvariant() == wanted);
    }

    public JsonNode ToJson() => new JsonObject
    {
        ["enabled"] = IsEnabled,
        ["apps"] = new JsonArray(Apps.Select(app => app.ToJson()).ToArray()),
        ["closed_hosts"] = new JsonArray(ClosedHosts.Select(host => (JsonNode)host).ToArray()),
        ["all_apps"] = AllowsAllApps,
        ["all_apps_level"] = AllAppsLevel.WireName(),
    };

    /// <summary>
    /// "enabled", "apps" and "closed_hosts" are required. One unreadable app or host rejects the
    /// whole policy rather than being dropped.
    /// </summary>
    public static ScreenPolicy? FromJson(JsonNode json)
    {
        if (Json.Bool(Json.At(json, "enabled")) is not { } enabled
            || !Json.IsArray(Json.At(json, "apps"))
            || !Json.IsArray(Json.At(json, "closed_hosts")))
        {
            return null;
        }

        var apps = new List<AppGrant>();
        foreach (var item in Json.Arr(Json.At(json, "apps")))
        {
            if (AppGrant.FromJson(item) is not { } app)
            {
                return null;
            }

            apps.Add(app);
        }

        var hosts = new List<string>();
        foreach (var item in Json.Arr(Json.At(json, "closed_hosts")))
        {
            if (Json.Str(item) is not { } host)
            {
                return null;
            }

            hosts.Add(host);
        }

        // A missing or null "all_apps_level" means Act. A present but unknown level rejects the
        // policy.
        var all = JsonReading.Has(json, "all_apps_level") && Json.At(json, "all_apps_level") is not null
            ? ScreenAccessLevels.Parse(Json.Str(Json.At(json, "all_apps_level"))) is { } parsed ? parsed : (ScreenAccessLevel?)null
            : ScreenAccessLevel.Act;
        if (all is null)
        {
            return null;
        }

        // A missing or null "all_apps" means false. Any other non-boolean value rejects the
        // policy.
        var allowsAll = Json.At(json, "all_apps") is null ? false : Json.Bool(Json.At(json, "all_apps")) is { } parsedAll ? parsedAll : (bool?)null;
        return allowsAll is null
            ? null
            : new ScreenPolicy { IsEnabled = enabled, Apps = apps, ClosedHosts = hosts, AllowsAllApps = allowsAll.Value, AllAppsLevel = all.Value };
    }
}
