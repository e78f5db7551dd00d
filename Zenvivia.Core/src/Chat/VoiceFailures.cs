/*
 * Helpers for voice calls: one wraps WAV bytes in a multipart POST, the other reads the server
 * message from an HTTP 402 ApiException.
 */
namespace Zenvivia.Core.Chat;

internal static class VoiceUpload
{
    public static ApiRequest Request(string path, string fileName, byte[] wav)
    {
        MultipartForm form = new(fileName, "audio/wav", wav);
        return new ApiRequest(HttpMethod.Post, path) { Body = form.Body, ContentType = form.ContentType };
    }
}

internal static class VoiceFailures
{
    /// <summary>
    /// Yields null for any other exception or status.
    /// </summary>
    public static string? CreditRefusal(this Exception error) =>
        error is ApiException { Server: { Status: 402 } server } ? server.Message : null;
}
