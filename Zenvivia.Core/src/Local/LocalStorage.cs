using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>The engine's own files: read whole, written whole through a temporary file, readable only by this user.</summary>
internal static class LocalStorage
{
    /// <summary>Null when the file does not exist or <paramref name="decode"/> rejects it; a file that cannot be read or parsed throws.</summary>
    public static T? Read<T>(string path, Func<JsonNode, T?> decode) where T : class
    {
        if (ReadBytes(path) is not { } bytes) return null;
        return Json.Parse(bytes) is { } node
            ? decode(node)
            : throw new LocalStorageException($"файл «{Path.GetFileName(path)}» повреждён");
    }

    public static byte[]? ReadBytes(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LocalStorageException($"не удалось прочитать «{Path.GetFileName(path)}»: {error.Message}", error);
        }
    }

    public static void Write(JsonNode node, string path) => Write(WireJson.Bytes(node), path);

    public static void Write(byte[] content, string path)
    {
        var pending = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Created limited to its owner, so no one else can open it while it is written.
            File.Delete(pending);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(pending, options))
                stream.Write(content);
            File.Move(pending, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(pending); } catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException) { }
            throw new LocalStorageException($"не удалось сохранить «{Path.GetFileName(path)}»: {error.Message}", error);
        }
    }
}

/// <summary>The engine's own files could not be read or written.</summary>
public sealed class LocalStorageException(string message, Exception? inner = null) : Exception(message, inner);
