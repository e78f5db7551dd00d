using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>A message the desktop sends to a device while its socket is open.</summary>
internal abstract record ServerMessage
{
    /// <summary>The desktop's answer to the device's hello.</summary>
    public sealed record Challenge(string Nonce) : ServerMessage;

    /// <summary>The device is attached; heartbeats may be this often.</summary>
    public sealed record Ready(string DeviceId, double? Heartbeat) : ServerMessage;

    public sealed record Ping : ServerMessage;

    public sealed record Pong : ServerMessage;

    /// <summary>An action to execute.</summary>
    public sealed record Call(ActionCall Value) : ServerMessage;

    /// <summary>Stop the call the device is holding, if it is still running.</summary>
    public sealed record Cancel(string Id) : ServerMessage;

    /// <summary>A message that is not understood or not well formed.</summary>
    public sealed record Unknown : ServerMessage;

    /// <summary>Read one server message.</summary>
    public static ServerMessage Parse(string text)
    {
        // Every required field is checked before a message is built, so Parse returns either a
        // complete message or Unknown and never a partial one.
        JsonNode? node = Json.Parse(text);
        string? type = Json.Str(Json.At(node, "type"));
        // A message with no readable type is treated as not understood rather than thrown as an
        // error.
        if (type is null) return new Unknown();

        switch (type)
        {
            case "challenge":
                string? nonce = WireJson.NonBlank(Json.At(node, "nonce"));
                return nonce is null ? new Unknown() : new Challenge(nonce);

            case "ready":
                string? device = WireJson.NonBlank(Json.At(node, "device_id"));
                // Only the device id is required; a missing heartbeat still yields Ready, with
                // Heartbeat null.
                return device is null ? new Unknown() : new Ready(device, WireJson.Number(Json.At(node, "heartbeat_seconds")));

            case "ping":
                return new Ping();
            case "pong":
                return new Pong();

            case "call":
                // ActionCall validates the call itself; null means it was malformed.
                var call = ActionCall.FromMessage(node);
                return call is null ? new Unknown() : new Call(call);

            case "cancel":
                string? id = WireJson.NonBlank(Json.At(node, "id"));
                return id is null ? new Unknown() : new Cancel(id);

            // Any type not listed here lands in Unknown, so callers have one case for everything
            // unrecognised.
            default:
                return new Unknown();
        }
    }
}

/// <summary>A message the device sends the desktop.</summary>
internal static class DeviceMessage
{
    /// <summary>Announce a session.</summary>
    public static JsonObject Hello(string appVersion, IEnumerable<string> capabilities, string signature) =>
        new JsonObject
        {
            ["type"] = "hello",
            ["protocol_version"] = 1,
            ["app_version"] = appVersion,
            ["capabilities"] = new JsonArray([.. capabilities.Select(static (string name) => (JsonNode?)name)]),
            ["signature"] = signature,
        };

    /// <summary>
    /// A property rather than a shared field, so each access builds a fresh object; a JsonNode can
    /// belong to only one parent.
    /// </summary>
    public static JsonObject Ping => new JsonObject { ["type"] = "ping" };

    public static JsonObject Pong => new JsonObject { ["type"] = "pong" };

    /// <summary>The device's current activity state.</summary>
    public static JsonObject State(DeviceActivityState state) =>
        new JsonObject
        {
            ["type"] = "state",
            ["state"] = state switch
            {
                DeviceActivityState.Online => "online",
                DeviceActivityState.Busy => "busy",
                _ => "locked",
            },
        };

    /// <summary>The call arrived.</summary>
    public static JsonObject Accepted(string callId) =>
        new JsonObject { ["type"] = "accepted", ["id"] = callId };

    /// <summary>The call waits on the user; the request says what for.</summary>
    public static JsonObject WaitingUser(string callId, JsonNode? request) =>
        new JsonObject
        {
            ["type"] = "progress",
            ["id"] = callId,
            ["state"] = "waiting_user",
            ["request"] = WireJson.Detached(request),
        };

    /// <summary>
    /// Running, Paused and waiting_user all share the progress type and differ only by state.
    /// </summary>
    public static JsonObject Running(string callId) =>
        new JsonObject { ["type"] = "progress", ["id"] = callId, ["state"] = "running" };

    public static JsonObject Paused(string callId) =>
        new JsonObject { ["type"] = "progress", ["id"] = callId, ["state"] = "paused" };

    /// <summary>The outcome of a call that succeeded.</summary>
    public static JsonObject Result(string callId, JsonNode? data) =>
        new JsonObject
        {
            ["type"] = "result",
            ["id"] = callId,
            ["ok"] = true,
            ["data"] = WireJson.Detached(data),
        };

    /// <summary>
    /// A failure carries ok false and an error object instead of data.
    /// </summary>
    public static JsonObject Result(string callId, ActionError error)
    {
        var err = new JsonObject { ["code"] = ActionErrorCodes.Wire(error.Code), ["message"] = error.Message };
        // The permission key is left out when there is none, rather than sent as null.
        if (error.Permission is { } permission) err["permission"] = permission;
        return new JsonObject
        {
            ["type"] = "result",
            ["id"] = callId,
            ["ok"] = false,
            ["error"] = err,
        };
    }

    public static JsonObject Journal(JsonNode? entry) =>
        new JsonObject { ["type"] = "journal", ["entry"] = WireJson.Detached(entry) };
}

/// <summary>A process's integrity label could not be read.</summary>
internal sealed class IntegrityLabelException : Exception
{
    public IntegrityLabelException(string message) : base(message)
    {
    }
}
