using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>
/// The server's answer to one registration call: the identity this device is now known by, the
/// server's key and the address to connect to. It has a JSON form so that it can be kept and
/// the device need not register again on every start.
/// </summary>
public sealed record DeviceRecord
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? RunnerId { get; init; }

    /// <summary>The server key returned at registration.</summary>
    public required ServerKey ServerKey { get; init; }

    public required Uri ConnectUrl { get; init; }

    /// <summary>The registration inputs this record was obtained with, kept alongside it so a
    /// changed input can be detected later.</summary>
    internal Registration RegisteredFor { get; init; } = null!;

    internal JsonObject Json
    {
        get
        {
            var json = new JsonObject
            {
                ["id"] = Id,
                ["name"] = Name,
                ["server_key"] = ServerKey.Json,
                ["connect_url"] = ConnectUrl.AbsoluteUri,
                ["registered_for"] = RegisteredFor.Json,
            };
            // runner_id is written only when present, and FromJson reads its absence back as null.
            if (RunnerId is not null)
            {
                json["runner_id"] = RunnerId;
            }

            return json;
        }
    }

    internal static DeviceRecord? FromJson(JsonNode node)
    {
        // Any missing or malformed member makes the whole record null rather than partly filled.
        // This includes a relative connect_url and an unreadable registered_for.
        if (Core.Json.Str(node.At("id")) is not { } id
            || Core.Json.Str(node.At("name")) is not { } name
            || ServerKey.FromJson(node.At("server_key")) is not { } serverKey
            || Core.Json.Str(node.At("connect_url")) is not { } connectUrl
            || !Uri.TryCreate(connectUrl, UriKind.Absolute, out var url)
            || Registration.FromJson(node.At("registered_for")) is not { } registeredFor)
        {
            return null;
        }

        return new DeviceRecord
        {
            Id = id,
            Name = name,
            RunnerId = Core.Json.Str(node.At("runner_id")),
            ServerKey = serverKey,
            ConnectUrl = url,
            RegisteredFor = registeredFor,
        };
    }

    /// <summary>The inputs of a <see cref="DeviceRegistrar.RegisterAsync"/> call: the server
    /// origin, the device's public key, its description and the protocol version.</summary>
    internal sealed record Registration(string ServerOrigin, string DevicePublicKey, DeviceDescription Description, int ProtocolVersion)
    {
        /// <summary>Whether <paramref name="other"/> matches this registration in everything
        /// but the advertised capabilities.</summary>
        public bool DescribesSameDevice(Registration other) =>
            this with { Description = Description with { Capabilities = other.Description.Capabilities } } == other;

        public JsonObject Json => new()
        {
            ["server_origin"] = ServerOrigin,
            ["device_public_key"] = DevicePublicKey,
            ["description"] = Description.Json,
            ["protocol_version"] = ProtocolVersion,
        };

        public static Registration? FromJson(JsonNode node)
        {
            if (Core.Json.Str(node.At("server_origin")) is not { } origin
                || Core.Json.Str(node.At("device_public_key")) is not { } key
                || DeviceDescription.FromJson(node.At("description")) is not { } description
                || WireJson.Whole(node.At("protocol_version")) is not { } version)
            {
                return null;
            }

            return new Registration(origin, key, description, (int)version);
        }
    }
}
