/*
 * Reads calendar connections, calendar choices and calendar events from JSON nodes through the
 * Json helpers. Each FromJson returns null when the "id" is missing or empty. Connections also
 * return null when "kind" is not one of the four known strings, so callers can drop such entries.
 * A connection counts as usable only when it is enabled and its status is exactly "connected".
 * Otherwise Problem gives a Russian message for the user.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

public enum CalendarConnectionKind { GoogleWorkspace, GoogleNative, Yandex360, YandexNative }
public static class CalendarConnectionKinds
{
    public static bool IsGoogle(this CalendarConnectionKind kind) => kind is CalendarConnectionKind.GoogleWorkspace or CalendarConnectionKind.GoogleNative;
    public static bool IsYandex(this CalendarConnectionKind kind) => kind is CalendarConnectionKind.Yandex360 or CalendarConnectionKind.YandexNative;
    /// <summary>
    /// Only the four exact lowercase strings match. Any other value, or null, gives null, and
    /// CalendarConnection.FromJson then rejects the whole entry.
    /// </summary>
    internal static CalendarConnectionKind? Parse(string? raw) => raw switch { "google_workspace" => CalendarConnectionKind.GoogleWorkspace, "google_native" => CalendarConnectionKind.GoogleNative, "yandex_360" => CalendarConnectionKind.Yandex360, "yandex_native" => CalendarConnectionKind.YandexNative, _ => null };
}

public sealed record CalendarConnection(string Id, CalendarConnectionKind Kind, string Name)
{
    /// <summary>
    /// The defaults (enabled, "connected") apply only to direct construction. FromJson sets both
    /// from the JSON and uses false and "" when they are absent, so such a connection is not
    /// usable.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public string Status { get; init; } = "connected";
    public bool IsUsable => IsEnabled && Status == "connected";
    /// <summary>
    /// A disabled connection always reports "выключено", whatever its status. An enabled one with
    /// an unknown or empty status, e.g. "", falls through to the generic message.
    /// </summary>
    public string? Problem => !IsEnabled ? "выключено" : Status switch { "connected" => null, "configured" => "требуется проверка подключения", "needs_auth" => "требуется авторизация", "error" => "ошибка подключения", _ => "требуется проверка" };
    public static CalendarConnection? FromJson(JsonNode? json) => Json.NonEmpty(Json.At(json, "id")) is { } id && CalendarConnectionKinds.Parse(Json.Str(Json.At(json, "kind"))) is { } kind
        ? new CalendarConnection(id, kind, Json.Str(Json.At(json, "name")) ?? "") { IsEnabled = Json.Bool(Json.At(json, "enabled")) ?? false, Status = Json.Str(Json.At(json, "status")) ?? "" }
        : null;
}

public sealed record CalendarOption(string Id, string Name)
{
    /// <summary>
    /// A missing or empty name falls back to the id, so the label is never blank.
    /// </summary>
    internal static CalendarOption? FromJson(JsonNode? json) => Json.NonEmpty(Json.At(json, "id")) is { } id ? new CalendarOption(id, Json.NonEmpty(Json.At(json, "name")) ?? id) : null;
}
public sealed record CalendarEvent(string Id, string Title)
{
    public DateTimeOffset? Start { get; init; }
    public DateTimeOffset? End { get; init; }
    public string? TelemostUrl { get; init; }
    public int TelemostLinkCount { get; init; }
    public bool CanEdit { get; init; }
    public string? CalendarAccessRole { get; init; }
    public string? UnavailableReason { get; init; }
    /// <summary>
    /// Only the id is required. The title becomes "" and the link count becomes 0 when absent, and
    /// the other optional fields stay null or false.
    /// </summary>
    public static CalendarEvent? FromJson(JsonNode? json) => Json.NonEmpty(Json.At(json, "id")) is { } id ? new CalendarEvent(id, Json.Str(Json.At(json, "title")) ?? "") { Start = MeetingDates.Stamp(Json.At(json, "start")), End = MeetingDates.Stamp(Json.At(json, "end")), TelemostUrl = Json.NonEmpty(Json.At(json, "telemostUrl")), TelemostLinkCount = (int)(Json.Int(Json.At(json, "telemostLinkCount")) ?? 0), CanEdit = Json.Bool(Json.At(json, "canEdit")) ?? false, CalendarAccessRole = Json.NonEmpty(Json.At(json, "calendarAccessRole")), UnavailableReason = Json.NonEmpty(Json.At(json, "unavailableReason")) } : null;
}
