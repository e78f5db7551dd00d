using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenvivia.Core;

/// <summary>
/// Keeps the last session on this computer, in a file only its owner can read.
/// </summary>
public sealed class FileSessionStore : ISessionStore
{
    /// <summary>Additional entropy for protecting the stored session.</summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("zenvivia-session/v1");

    private readonly string path;

    public FileSessionStore(string folder, ServerAddress server)
    {
        // The tag is the first 16 hex characters of the origin's SHA-256. Each server gets its own
        // file, so sessions for different servers never overwrite each other.
        var tag = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(server.Origin.AbsoluteUri)))[..16];
        path = Path.Combine(folder, $"session-{tag}.bin");
    }

    /// <summary>The folder under the user's local application data where sessions are kept.</summary>
    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenvivia", "Secrets");

    public AuthSession? Load()
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var stored = File.ReadAllBytes(path);
            // Only on Windows is the content encrypted for the current user. Elsewhere the JSON is
            // kept as is, and only the file mode set in Save limits who reads it.
            var json = OperatingSystem.IsWindows() ? Unprotect(stored) : stored;
            return JsonSerializer.Deserialize<AuthSession>(json);
        }
        catch (Exception error) when (
            error is JsonException or CryptographicException or NotSupportedException)
        {
            // A copy that cannot be used is as good as none: signing in again must still work.
            return null;
        }
    }

    public void Save(AuthSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(session);
        var stored = OperatingSystem.IsWindows() ? Protect(json) : json;

        var pending = path + ".new";
        File.Delete(pending);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using (var stream = new FileStream(pending, options))
        {
            stream.Write(stored);
        }
        if (!OperatingSystem.IsWindows())
        {
            // The mode is set before the move, so the file appears under its final name already
            // limited to its owner.
            File.SetUnixFileMode(pending, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        // Written under a name of its own and put in place at the end, so that whatever looks
        // at the file at this moment is never a session in the making.
        File.Move(pending, path, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] Unprotect(byte[] stored) =>
        ProtectedData.Unprotect(stored, Purpose, DataProtectionScope.CurrentUser);
}
