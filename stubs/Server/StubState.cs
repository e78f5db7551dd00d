// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): the state areas share.
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

/// <summary>
/// The stand-in's in-memory state. Every read and write of it happens under <see cref="Gate"/>. An area
/// keeps its own state in its own file (a class of its own, or a <c>partial</c> part of this one), and may
/// take its starting data from <see cref="Data"/>.
/// </summary>
public sealed partial class StubState
{
    public StubState(string dataFile)
    {
        Data = File.Exists(dataFile) ? JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject() : [];
        User = Data["user"]?.AsObject() ?? new JsonObject
        {
            ["id"] = "user-1",
            ["email"] = "user@localhost",
            ["name"] = "Пользователь стенда",
            ["role"] = "master_admin",
            ["profile_image_url"] = "",
            ["is_admin"] = true,
            ["organization"] = new JsonObject
            {
                ["id"] = "org-1",
                ["name"] = "stand-in",
                ["display_name"] = "Организация стенда",
                ["credits_remaining"] = 1000,
                ["is_demo"] = false,
                ["is_blocked"] = false,
            },
            ["credits_remaining"] = 1000,
            ["chat_masking_enabled"] = false,
            ["masking_required"] = false,
            ["can_disable_masking"] = true,
        };
    }

    public Lock Gate { get; } = new();

    /// <summary>The data file read at start (<c>data.json</c> beside the server), empty when there is none.</summary>
    public JsonObject Data { get; }

    /// <summary>The one stand-in user, as <c>GET /api/v1/auths/</c> answers it.</summary>
    public JsonObject User { get; }

    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Authorization codes not yet exchanged.</summary>
    public Dictionary<string, AuthCode> Codes { get; } = [];

    /// <summary>Each live refresh token with its session id.</summary>
    public Dictionary<string, string> RefreshTokens { get; } = [];

    public Dictionary<string, AccessToken> AccessTokens { get; } = [];

    public static string NewId() => Guid.NewGuid().ToString("N");
}

public sealed record AuthCode(string RedirectUri, string Challenge);

public sealed record AccessToken(string SessionId, DateTimeOffset ExpiresAt);
