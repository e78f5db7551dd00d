using System.Net.Http;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Knowledge;

/// <summary>Общие части запросов раздела знаний: кодирование частей адреса и загрузка файла.</summary>
internal static class KnowledgeRequests
{
    /// <summary>Увеличенное время ожидания, чтобы загрузка крупного документа не обрывалась на полпути.</summary>
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Кодирует идентификатор для подстановки в путь адреса.</summary>
    public static string Segment(string id) => ChatPaths.Segment(id);

    /// <summary>Собирает запрос загрузки файла составной формой с увеличенным временем ожидания.</summary>
    public static ApiRequest Upload(string path, LocalFile file)
    {
        // Body and content type come from the same form object, so the two always describe one
        // payload.
        var form = new MultipartForm(file.Name, file.ContentType, file.Data);
        // Only uploads get the ten-minute wait; other requests keep the client's default.
        return new ApiRequest(HttpMethod.Post, path) { Body = form.Body, ContentType = form.ContentType, Timeout = UploadTimeout };
    }
}
