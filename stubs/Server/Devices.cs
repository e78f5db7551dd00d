// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): devices (this computer registered as a device), the device WebSocket, and the server's commands to a device.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Zenvivia.StubServer;

public sealed partial class StubState
{
    /// <summary>Registered devices, their live sockets and the key that signs each call's release.</summary>
    public DeviceHub Devices { get; } = new();
}

/// <summary>One registered device.</summary>
public sealed record StubDevice(string Id, string UserId, string Name, string PublicKey, string RunnerId);

/// <summary>
/// The devices side of the stand-in: who is registered, who is connected, and a call sent to a device
/// with its answer awaited. The server key is made at start and signs every call's release (ES256 JWS).
/// </summary>
public sealed class DeviceHub
{
    public const string Kid = "stub-key-1";

    private readonly ECDsa serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Dictionary<string, DeviceSocket> sockets = [];

    public Dictionary<string, StubDevice> Registered { get; } = [];

    /// <summary>Journal entries the devices sent, newest last.</summary>
    public List<JsonObject> Journal { get; } = [];

    /// <summary>The last activity state each device reported (online, busy, locked).</summary>
    public Dictionary<string, string> Activity { get; } = [];

    public string PublicKey => Base64Url(serverKey.ExportSubjectPublicKeyInfo());

    internal DeviceSocket? Socket(string deviceId)
    {
        lock (sockets) return sockets.GetValueOrDefault(deviceId);
    }

    internal DeviceSocket? Replace(string deviceId, DeviceSocket socket)
    {
        lock (sockets)
        {
            var old = sockets.GetValueOrDefault(deviceId);
            sockets[deviceId] = socket;
            return old;
        }
    }

    internal void Drop(string deviceId, DeviceSocket socket)
    {
        lock (sockets)
            if (sockets.GetValueOrDefault(deviceId) == socket) sockets.Remove(deviceId);
    }

    /// <summary>The release a device checks before it runs a call.</summary>
    public string Decision(string deviceId, string callId, string action, string workspaceId, string arguments)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = new JsonObject { ["alg"] = "ES256", ["kid"] = Kid, ["typ"] = "JWT" };
        var claims = new JsonObject
        {
            ["iss"] = "zenvivia", ["aud"] = deviceId, ["call"] = callId, ["act"] = action, ["ws"] = workspaceId,
            ["args"] = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(arguments))),
            ["iat"] = now, ["exp"] = now + 300,
        };
        var input = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." +
                    Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        var signature = serverKey.SignData(Encoding.UTF8.GetBytes(input), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return input + "." + Base64Url(signature);
    }

    public static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static byte[]? FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        base64 += new string('=', (4 - base64.Length % 4) % 4);
        try { return Convert.FromBase64String(base64); } catch (FormatException) { return null; }
    }

    /// <summary>The hello signature: ES256 by the key the device registered.</summary>
    public static bool IsSignedBy(string publicKey, string message, string signature)
    {
        if (FromBase64Url(publicKey) is not { } der || FromBase64Url(signature) is not { } raw) return false;
        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(der, out _);
            return key.VerifyData(Encoding.UTF8.GetBytes(message), raw, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}

/// <summary>One device's open socket; messages about a call go to that call's waiter.</summary>
internal sealed class DeviceSocket(WebSocket socket)
{
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly Dictionary<string, Channel<JsonObject>> calls = [];

    public async Task SendAsync(JsonObject message)
    {
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
    }

    public async Task<JsonObject?> ReceiveAsync()
    {
        using var message = new MemoryStream();
        var buffer = new byte[65536];
        WebSocketReceiveResult frame;
        do
        {
            frame = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (frame.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, frame.Count);
        } while (!frame.EndOfMessage);
        try { return JsonNode.Parse(message.ToArray()) as JsonObject; } catch (JsonException) { return []; }
    }

    public Task CloseAsync(int code, string reason) =>
        socket.State == WebSocketState.Open
            ? socket.CloseAsync((WebSocketCloseStatus)code, reason, CancellationToken.None)
            : Task.CompletedTask;

    public ChannelReader<JsonObject> Expect(string callId)
    {
        var channel = Channel.CreateUnbounded<JsonObject>();
        lock (calls) calls[callId] = channel;
        return channel.Reader;
    }

    public void Forget(string callId)
    {
        lock (calls) calls.Remove(callId);
    }

    public void Route(JsonObject message)
    {
        Channel<JsonObject>? channel;
        lock (calls) channel = calls.GetValueOrDefault(message["id"]?.GetValue<string>() ?? "");
        channel?.Writer.TryWrite(message);
    }

    public void EndAll()
    {
        lock (calls)
            foreach (var channel in calls.Values) channel.Writer.TryComplete();
    }
}

public static class DeviceEndpoints
{
    /// <summary>Actions a chat line may name; <c>screen_*</c> goes through too.</summary>
    private static readonly HashSet<string> Actions = ["exec", "tree", "read_file", "write_file", "diff", "usage", "stop", "capacity"];

    public static void Map(WebApplication app, StubState state)
    {

        app.MapPost("/api/v1/devices", async (HttpContext context) =>
        {
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
            var publicKey = body?["public_key"]?.GetValue<string>();
            if (body is null || string.IsNullOrEmpty(publicKey) || body["kind"]?.GetValue<string>() != "computer")
                return Results.Json(new { detail = "kind computer and public_key are required" }, statusCode: 422);
            if (body["protocol_version"]?.GetValue<int>() != 1)
                return Results.Json(new { detail = "Update required" }, statusCode: 426);
            var user = AuthEndpoints.UserOf(context)!;
            StubDevice device;
            lock (state.Gate)
            {
                // The same key of the same user is the same computer: its record is renewed, not doubled.
                var known = state.Devices.Registered.Values.FirstOrDefault(each => each.UserId == user && each.PublicKey == publicKey);
                device = new StubDevice(known?.Id ?? StubState.NewId(), user,
                    body["name"]?.GetValue<string>() ?? "Компьютер", publicKey, known?.RunnerId ?? "runner-" + StubState.NewId());
                state.Devices.Registered[device.Id] = device;
            }
            var request = context.Request;
            return Results.Json(new JsonObject
            {
                ["id"] = device.Id,
                ["name"] = device.Name,
                ["runner_id"] = device.RunnerId,
                ["server_key"] = new JsonObject { ["kid"] = DeviceHub.Kid, ["public_key"] = state.Devices.PublicKey },
                ["connect_url"] = $"ws://{request.Host}/api/v1/devices/{device.Id}/socket",
            }, statusCode: 201);
        });

        app.Map("/api/v1/devices/{id}/socket", async (HttpContext context, string id) =>
        {
            StubDevice? device;
            lock (state.Gate) device = state.Devices.Registered.GetValueOrDefault(id);
            if (device is null || device.UserId != AuthEndpoints.UserOf(context))
            {
                context.Response.StatusCode = 404;
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            await ServeAsync(state, device, new DeviceSocket(webSocket));
        });

        // Workspaces for work folders (POST/DELETE /api/v1/neurocode/workspaces) are served by the projects area
        // (Projects.cs), which takes this device's runner id.
    }

    /// <summary>Challenge, signed hello, ready; then pings, reports and call answers until the socket closes.</summary>
    private static async Task ServeAsync(StubState state, StubDevice device, DeviceSocket socket)
    {
        var nonce = StubState.NewId();
        await socket.SendAsync(new JsonObject { ["type"] = "challenge", ["nonce"] = nonce });
        var hello = await socket.ReceiveAsync();
        var signature = hello?["signature"]?.GetValue<string>() ?? "";
        if (hello?["type"]?.GetValue<string>() != "hello" ||
            !DeviceHub.IsSignedBy(device.PublicKey, "zenvivia-device-hello/v1\n" + device.Id + "\n" + nonce, signature))
        {
            await socket.CloseAsync(4401, "hello not signed by the device key");
            return;
        }
        if (state.Devices.Replace(device.Id, socket) is { } replaced)
            await replaced.CloseAsync(4409, "replaced by a newer connection");
        await socket.SendAsync(new JsonObject { ["type"] = "ready", ["device_id"] = device.Id, ["heartbeat_seconds"] = 25 });
        try
        {
            while (await socket.ReceiveAsync() is { } message)
            {
                switch (message["type"]?.GetValue<string>())
                {
                    case "ping":
                        await socket.SendAsync(new JsonObject { ["type"] = "pong" });
                        break;
                    case "state":
                        lock (state.Gate) state.Devices.Activity[device.Id] = message["state"]?.GetValue<string>() ?? "";
                        break;
                    case "journal" when message["entry"] is JsonObject entry:
                        lock (state.Gate) state.Devices.Journal.Add((JsonObject)entry.DeepClone());
                        break;
                    case "accepted" or "progress" or "result":
                        socket.Route(message);
                        break;
                }
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            state.Devices.Drop(device.Id, socket);
            socket.EndAll();
        }
    }

    /// <summary>
    /// Sends one call to a connected device and waits for its result message (<c>{type:"result", id, ok, data|error}</c>);
    /// null when the device is not connected or the socket ends first. <paramref name="progress"/> sees each
    /// accepted/progress message on the way.
    /// </summary>
    public static async Task<JsonObject?> CallAsync(StubState state, string deviceId, string action, JsonObject arguments,
        string workspaceId = "", string? chatId = null, string? turnId = null, Action<JsonObject>? progress = null,
        CancellationToken cancellation = default)
    {
        if (state.Devices.Socket(deviceId) is not { } socket) return null;
        var id = StubState.NewId();
        var args = arguments.ToJsonString();
        var answers = socket.Expect(id);
        try
        {
            await socket.SendAsync(new JsonObject
            {
                ["type"] = "call", ["id"] = id, ["action"] = action, ["workspace_id"] = workspaceId, ["args"] = args,
                ["actor"] = new JsonObject { ["type"] = "user", ["id"] = state.User["id"]?.GetValue<string>() },
                ["chat_id"] = chatId, ["turn_id"] = turnId,
                ["deadline"] = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds(),
                ["decision"] = state.Devices.Decision(deviceId, id, action, workspaceId, args),
            });
            await foreach (var message in answers.ReadAllAsync(cancellation))
            {
                if (message["type"]?.GetValue<string>() == "result") return message;
                progress?.Invoke(message);
            }
            return null;
        }
        catch (OperationCanceledException)
        {
            await socket.SendAsync(new JsonObject { ["type"] = "cancel", ["id"] = id });
            throw;
        }
        finally
        {
            socket.Forget(id);
        }
    }

    /// <summary>
    /// The hook for a chat turn that carries a <c>device_id</c>: when the user's message begins with a device
    /// action and its arguments (<c>exec ls -la</c>, <c>read_file /work/notes.txt</c>, <c>write_file a.txt</c> with the
    /// content on the following lines, <c>tree</c>, <c>screen_… {json}</c>), that call runs on the device and its result
    /// comes back as the reply text. Null when the message names no action or the device is not connected.
    /// </summary>
    public static async Task<string?> TryRunAsync(StubState state, string deviceId, string userText,
        string? workspaceId = null, string? chatId = null, string? turnId = null, CancellationToken cancellation = default)
    {
        var text = userText.Trim();
        var firstLine = text.Split('\n', 2);
        var words = firstLine[0].Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        var action = words[0];
        if (!Actions.Contains(action) && !action.StartsWith("screen_", StringComparison.Ordinal)) return null;
        var rest = words.Length > 1 ? words[1].Trim() : "";
        JsonObject arguments;
        switch (action)
        {
            case "exec":
                arguments = new JsonObject { ["cmd"] = text[action.Length..].Trim() };
                break;
            case "read_file" or "tree":
                arguments = rest.Length > 0 ? new JsonObject { ["path"] = rest } : [];
                break;
            case "write_file":
                arguments = new JsonObject { ["path"] = rest, ["content"] = firstLine.Length > 1 ? firstLine[1] : "" };
                break;
            case "stop":
                arguments = rest.Length > 0 ? new JsonObject { ["call_id"] = rest } : [];
                break;
            default:
                try { arguments = rest.Length > 0 ? JsonNode.Parse(rest) as JsonObject ?? [] : []; }
                catch (JsonException) { arguments = []; }
                break;
        }
        var result = await CallAsync(state, deviceId, action, arguments, workspaceId ?? "", chatId, turnId, cancellation: cancellation);
        return result is null ? null : Reply(action, result);
    }

    /// <summary>The result as a person reads it: output for commands, text for files, the data otherwise.</summary>
    private static string Reply(string action, JsonObject result)
    {
        if (result["ok"]?.GetValue<bool>() != true)
            return $"Ошибка {result["error"]?["code"]}: {result["error"]?["message"]}";
        var data = result["data"];
        return action switch
        {
            "exec" => $"{data?["stdout"]}{data?["stderr"]}\n(код выхода {data?["exit_code"]})",
            "read_file" => data?["text"]?.GetValue<string>() ?? $"(двоичный файл, {data?["size"]} байт)",
            _ => data?.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "",
        };
    }
}
