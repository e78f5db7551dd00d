using Zenvivia.Core.Knowledge;

namespace Zenvivia.UI.Knowledge;

/// <summary>Значок файла по его расширению или типу содержимого.</summary>
public static class KnowledgeIcons
{
    public static string ForFile(string name, string? contentType = null) =>
        ForExtension(FileFormat.FileExtension(name, contentType));

    public static string ForExtension(string extension) => extension.ToLowerInvariant() switch
    {
        "png" or "jpg" or "jpeg" or "gif" or "webp" => "photo",
        "txt" or "md" or "csv" or "json" or "html" or "docx" or "doc" => "doc.text",
        _ => "doc",
    };
}
