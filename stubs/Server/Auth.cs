// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): sign-in and tokens.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Zenvivia.StubServer;

/// <summary>
/// OAuth code + PKCE for the one stand-in user, and the bearer check in front of every other <c>/api</c>
/// path, so area files need nothing for it.
/// </summary>
public static class AuthEndpoints
{
    private const string ClientId = "zenvivia-desktop";
    private const string UserKey = "stub.user";

    /// <summary>The user id of the request's bearer token; set for every checked <c>/api</c> path.</summary>
    public static string? UserOf(HttpContext context) => context.Items[UserKey] as string;

    public static void Map(WebApplication app, StubState state)
    {
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/v1/oauth") && path != "/api/version")
            {
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
                lock (state.Gate)
                {
                    if (state.AccessTokens.TryGetValue(token, out var access) && access.ExpiresAt > DateTimeOffset.UtcNow)
                        context.Items[UserKey] = (string?)state.User["id"];
                }
                if (UserOf(context) is null)
                {
                    await Results.Json(new { detail = "Not authenticated" }, statusCode: 401).ExecuteAsync(context);
                    return;
                }
            }
            await next(context);
        });

        app.MapGet("/api/v1/oauth/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string redirectUri = query["redirect_uri"].ToString(), oauthState = query["state"].ToString();
            if (query["client_id"] != ClientId || !IsAllowedRedirect(redirectUri))
                return Results.Json(new { detail = "Unknown client_id or redirect_uri" }, statusCode: 400);

            var reply = new Dictionary<string, string?>();
            if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || query["code_challenge"].ToString() is "")
                reply["error"] = "invalid_request";
            else
            {
                reply["code"] = StubState.NewId();
                lock (state.Gate)
                    state.Codes[reply["code"]!] = new AuthCode(redirectUri, query["code_challenge"].ToString());
            }
            if (oauthState != "")
                reply["state"] = oauthState;
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, reply));
        });

        app.MapPost("/api/v1/oauth/token", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return Error("invalid_request");
            var form = await request.ReadFormAsync();
            if (form["client_id"] != ClientId)
                return Error("invalid_client", 401);

            lock (state.Gate)
            {
                string sessionId;
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        // A code is spent by its first exchange, right or wrong.
                        if (!state.Codes.Remove(form["code"].ToString(), out var code)
                            || code.RedirectUri != form["redirect_uri"]
                            || code.Challenge != Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(form["code_verifier"].ToString()))))
                            return Error("invalid_grant");
                        sessionId = StubState.NewId();
                        break;
                    case "refresh_token":
                        // Rotating: the token used is gone. The device proof, when sent, is not checked.
                        if (!state.RefreshTokens.Remove(form["refresh_token"].ToString(), out sessionId!))
                            return Error("invalid_grant");
                        break;
                    default:
                        return Error("unsupported_grant_type");
                }

                string accessToken = StubState.NewId(), refreshToken = StubState.NewId();
                state.AccessTokens[accessToken] = new AccessToken(sessionId, DateTimeOffset.UtcNow + state.TokenLifetime);
                state.RefreshTokens[refreshToken] = sessionId;
                return Results.Json(new
                {
                    access_token = accessToken,
                    refresh_token = refreshToken,
                    session_id = sessionId,
                    expires_in = (int)state.TokenLifetime.TotalSeconds,
                    token_type = "bearer",
                });
            }
        });

        app.MapPost("/api/v1/oauth/revoke", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return Error("invalid_request");
            var form = await request.ReadFormAsync();
            if (form["client_id"] != ClientId)
                return Error("invalid_client", 401);
            // An unknown token is answered like a revoked one (RFC 7009).
            lock (state.Gate)
            {
                if (state.RefreshTokens.Remove(form["token"].ToString(), out var sessionId))
                {
                    foreach (var (token, access) in state.AccessTokens.ToList())
                        if (access.SessionId == sessionId)
                            state.AccessTokens.Remove(token);
                }
            }
            return Results.Ok();
        });
    }

    /// <summary>The app's loopback listener or its <c>zenvivia://</c> deep link.</summary>
    private static bool IsAllowedRedirect(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == "zenvivia" || parsed.Scheme == "http" && parsed.IsLoopback);

    private static IResult Error(string error, int status = 400) => Results.Json(new { error }, statusCode: status);
}
