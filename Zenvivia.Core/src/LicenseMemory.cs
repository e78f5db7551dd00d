/*
 * Converts a remembered license note to and from a JSON object, storing the latest time as Unix
 * milliseconds and reading back the same three keys.
 */
using System;
using System.Text.Json.Nodes;

namespace Zenvivia.Core;

/// A remembered note kept alongside a license: its text, the server it came
/// from and the latest time seen.
public sealed record LicenseMemory
{
    public string? Text { get; init; }
    public string? Server { get; init; }
    public DateTimeOffset? LatestTime { get; init; }

    public JsonObject ToJson()
    {
        var data = new JsonObject();
        // Null properties are left out of the object rather than written as JSON null.
        if (Text != null)
            data["text"] = Text;
        if (Server != null)
            data["server"] = Server;
        if (LatestTime is DateTimeOffset latest)
            data["latest_time"] = latest.ToUnixTimeMilliseconds();
        return data;
    }

    public static LicenseMemory FromJson(JsonNode json)
    {
        DateTimeOffset? latestTime = null;
        if (Json.Int(Json.At(json, "latest_time")) is long ms)
        {
            try
            {
                // A millisecond count outside the range DateTimeOffset supports throws here; the
                // catch leaves the time null so the rest of the note still loads.
                latestTime = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }
        return new LicenseMemory
        {
            Text = Json.NonEmpty(Json.At(json, "text")),
            Server = Json.NonEmpty(Json.At(json, "server")),
            LatestTime = latestTime,
        };
    }
}
