namespace Zenvivia.Core;

/// <summary>The content type an upload declares, told from the file name's extension.</summary>
public static class ContentTypes
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        ["txt"] = "text/plain",
        ["md"] = "text/markdown",
        ["csv"] = "text/csv",
        ["json"] = "application/json",
        ["pdf"] = "application/pdf",
        ["doc"] = "application/msword",
        ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ["xls"] = "application/vnd.ms-excel",
        ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ["png"] = "image/png",
        ["jpg"] = "image/jpeg",
        ["jpeg"] = "image/jpeg",
        ["gif"] = "image/gif",
        ["webp"] = "image/webp",
        ["bmp"] = "image/bmp",
        ["svg"] = "image/svg+xml",
        ["html"] = "text/html",
        ["xml"] = "application/xml",
        ["zip"] = "application/zip",
    };

    /// <summary>The type for a file name; "application/octet-stream" for an unknown extension.</summary>
    public static string For(string fileName)
    {
        var extension = Path.GetExtension(fileName).TrimStart('.');
        return ByExtension.GetValueOrDefault(extension, "application/octet-stream");
    }

    public static bool IsImage(string fileName) => For(fileName).StartsWith("image/", StringComparison.Ordinal);
}
