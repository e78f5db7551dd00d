/*
 * Flags paths whose names look like credential files and scans bytes for a PEM private key.
 * LooksSecret lowercases the path, then tests in order: parent directories, exact names, .env
 * variants, key or token extensions, key-name backups, and finally token words inside data-file
 * names.
 */
namespace Zenvivia.Core.Local;

public static class SecretFiles
{
    private static readonly HashSet<string> ExactNames = [".npmrc", ".netrc", ".pypirc", ".git-credentials", ".htpasswd", ".dockercfg", "kubeconfig", "id_rsa", "id_dsa", "id_ecdsa", "id_ed25519"];
    private static readonly HashSet<string> Extensions = ["pem", "key", "p12", "pfx", "jks", "keystore", "kdbx", "ppk"];
    private static readonly HashSet<string> Directories = [".ssh", ".aws", ".gnupg"];
    private static readonly HashSet<string> TokenWords = ["token", "tokens", "secret", "secrets", "credential", "credentials", "password", "passwords", "passwd", "apikey", "apikeys"];
    private static readonly HashSet<string> DataExtensions = ["", "txt", "json", "yaml", "yml", "toml", "ini", "cfg", "conf", "env", "properties", "xml", "plist"];
    private static readonly HashSet<string> TemplateSuffixes = ["example", "sample", "template", "dist"];

    public static bool LooksSecret(string path)
    {
        string[] parts = PathTools.Names(path.ToLowerInvariant());
        if (parts.Length == 0) return false;
        var name = parts[^1];
        // Any parent directory counts, so "home/u/.ssh/config" is secret even though "config"
        // alone is not.
        if (parts[..^1].Any(Directories.Contains)) return true;
        if (ExactNames.Contains(name)) return true;
        string[] dot = name.Split('.');
        var extension = dot.Length > 1 ? dot[^1] : "";
        // ".env" splits to extension "env" and is secret, as is ".env.local", but ".env.example"
        // is not.
        if (name.StartsWith(".env", StringComparison.Ordinal) || name.EndsWith(".env", StringComparison.Ordinal)) return !TemplateSuffixes.Contains(extension);
        if (Extensions.Contains(extension) || TokenWords.Contains(extension)) return true;
        // Copies such as "id_rsa.bak" are secret, while the public half "id_rsa.pub" is not.
        if (ExactNames.Any(exact => name.StartsWith(exact + ".", StringComparison.Ordinal))) return extension != "pub";
        var rest = dot.Length > 1 ? string.Join(".", dot[..^1]) : name;
        // "db-password.txt" gives rest "db-password", whose piece "password" is a token word, so
        // it is secret.
        if (DataExtensions.Contains(extension)) return rest.Split('.', '-', '_', ' ').Any(TokenWords.Contains);
        return false;
    }

    // A private key in PEM form: PRIVATE KEY----- within 64 bytes after a BEGIN marker.
    internal static bool ContainsPrivateKey(ReadOnlySpan<byte> data)
    {
        ReadOnlySpan<byte> begin = "-----BEGIN "u8, key = "PRIVATE KEY-----"u8;
        for (var offset = 0; offset < data.Length;)
        {
            var found = data[offset..].IndexOf(begin);
            if (found < 0) return false;
            var after = offset + found + begin.Length;
            if (data[after..Math.Min(data.Length, after + 64)].IndexOf(key) >= 0) return true;
            // Resuming after this marker means each BEGIN is tested once and the loop always moves
            // forward.
            offset = after;
        }
        return false;
    }
}
