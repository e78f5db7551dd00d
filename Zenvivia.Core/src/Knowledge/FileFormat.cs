using System.Globalization;

namespace Zenvivia.Core.Knowledge;

/// <summary>Расширения, типы содержимого и подписи файлов раздела знаний.</summary>
public static class FileFormat
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Что принимает база знаний всегда.</summary>
    public static IReadOnlyList<string> KnowledgeBaseExtensions { get; } = ["pdf", "docx", "doc", "txt", "md", "csv", "html", "json"];

    /// <summary>Что база принимает дополнительно, когда включена расширенная загрузка.</summary>
    public static IReadOnlyList<string> KnowledgeBaseRichExtensions { get; } = ["xlsx", "xls", "pptx", "png", "jpg", "jpeg"];

    /// <summary>Что принимает RAG-коллекция.</summary>
    public static IReadOnlyList<string> CollectionExtensions { get; } = ["pdf", "docx", "txt", "md", "csv", "xlsx", "pptx", "html"];

    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pdf"] = "application/pdf",
        ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ["doc"] = "application/msword",
        ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ["xls"] = "application/vnd.ms-excel",
        ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ["txt"] = "text/plain",
        ["md"] = "text/markdown",
        ["csv"] = "text/csv",
        ["html"] = "text/html",
        ["json"] = "application/json",
        ["png"] = "image/png",
        ["jpg"] = "image/jpeg",
        ["jpeg"] = "image/jpeg",
    };

    /// <summary>Расширение имени без точки, в нижнем регистре; пустая строка, если его нет.</summary>
    public static string PathExtension(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant();

    /// <summary>Тип содержимого по расширению имени; неизвестное — application/octet-stream.</summary>
    public static string ContentType(string name) =>
        ContentTypes.GetValueOrDefault(PathExtension(name)) ?? "application/octet-stream";

    /// <summary>Расширения через запятую: «.pdf, .docx».</summary>
    public static string ExtensionsList(IReadOnlyList<string> extensions) =>
        string.Join(", ", extensions.Select(extension => "." + extension));

    /// <summary>Шаблоны для системного выбора файлов: «*.pdf».</summary>
    public static List<string> Patterns(IReadOnlyList<string> extensions) =>
        [.. extensions.Select(extension => "*." + extension)];

    /// <summary>Расширение документа: из имени, иначе из подсказки (расширение или тип содержимого).</summary>
    public static string FileExtension(string name, string? formatHint)
    {
        var fromName = PathExtension(name);
        if (fromName.Length > 0 || string.IsNullOrWhiteSpace(formatHint)) return fromName;
        var hint = formatHint.Trim().ToLowerInvariant();
        if (!hint.Contains('/')) return hint.TrimStart('.');
        return ContentTypes.FirstOrDefault(pair => pair.Value == hint).Key ?? hint[(hint.LastIndexOf('/') + 1)..];
    }

    /// <summary>Размер «12 КБ», «1,5 МБ»; null, когда размер неизвестен.</summary>
    public static string? SizeLabel(long? size)
    {
        if (size is not { } bytes || bytes < 0) return null;
        if (bytes < 1024) return bytes.ToString(Russian) + " Б";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#", Russian) + " КБ";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.#", Russian) + " МБ";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("0.#", Russian) + " ГБ";
    }

    /// <summary>Дата «5 мар. 2026»; «—», когда её нет.</summary>
    public static string DateLabel(DateTimeOffset? date) =>
        date is { } value ? value.ToLocalTime().ToString("d MMM yyyy", Russian) : "—";

    /// <summary>«1 файл», «3 файла», «5 файлов».</summary>
    public static string FilesCount(int count)
    {
        var tens = count % 100;
        var ones = count % 10;
        var word = tens is >= 11 and <= 14 ? "файлов" : ones == 1 ? "файл" : ones is >= 2 and <= 4 ? "файла" : "файлов";
        return count.ToString(Russian) + " " + word;
    }

    /// <summary>Подпись документа: «PDF · 12 КБ».</summary>
    public static string DocumentLabel(string extension, long? size)
    {
        var parts = new[] { extension.ToUpperInvariant(), SizeLabel(size) }.Where(part => !string.IsNullOrEmpty(part));
        return string.Join(" · ", parts);
    }
}
