using System.Text.Json.Nodes;

namespace Zenvivia.Core.Projects;

/// <summary>
/// Register-over-SSH input: empty password/key fields serialize as empty
/// strings.
/// </summary>
/// <param name="Name">Display name.</param>
/// <param name="Host">SSH host or IP.</param>
/// <param name="Port">SSH port.</param>
/// <param name="Username">SSH user.</param>
/// <param name="Password">SSH password; empty when key auth is used.</param>
/// <param name="PrivateKey">SSH private key PEM; empty when password auth is used.</param>
public sealed record RunnerSshForm(
    string Name,
    string Host,
    int Port,
    string Username,
    string Password,
    string PrivateKey)
{
    /// <summary>The request body.</summary>
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["host"] = Host,
        ["port"] = Port,
        ["username"] = Username,
        ["password"] = Password,
        ["private_key"] = PrivateKey,
    };
}

/// <summary>
/// Register-at-address input — the direct-enrollment shape: <c>kind</c>
/// pinned, empty TLS material sent as an empty string.
/// </summary>
/// <param name="Name">Display name.</param>
/// <param name="BaseUrl">The runner's base URL.</param>
/// <param name="Token">Bearer token or key reference; empty when none gates access.</param>
/// <param name="TlsCertificate">PEM for a custom CA / mutual TLS; empty to skip pinning.</param>
public sealed record RunnerAddressForm(
    string Name,
    string BaseUrl,
    string Token,
    string TlsCertificate)
{
    /// <summary>The request body (<c>kind</c> pinned to docker).</summary>
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["base_url"] = BaseUrl,
        ["token"] = Token,
        ["kind"] = "docker",
        ["tls_cert"] = TlsCertificate,
    };
}
