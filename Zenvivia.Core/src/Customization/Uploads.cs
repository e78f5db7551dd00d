namespace Zenvivia.Core.Customization;

/// <summary>File uploads: one file in a multipart form under the part name "file".</summary>
public static class Uploads
{
    public static ApiRequest Request(string path, string fileName, string contentType, byte[] data)
    {
        var boundary = "zenvivia-" + Guid.NewGuid().ToString("N");
        var head = System.Text.Encoding.UTF8.GetBytes(
            $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{fileName.Replace("\"", "%22").Replace("\r", "%0D").Replace("\n", "%0A")}\"\r\n" +
            $"Content-Type: {contentType}\r\n\r\n");
        var tail = System.Text.Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n");
        return new(System.Net.Http.HttpMethod.Post, path)
        {
            Body = [.. head, .. data, .. tail],
            ContentType = "multipart/form-data; boundary=" + boundary,
        };
    }
}
