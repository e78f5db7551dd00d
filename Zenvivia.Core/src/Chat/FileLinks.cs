using System.Globalization;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Public file content and thumbnail paths. The ids are percent-encoded per UTF-8 byte;
/// ASCII letters, digits and the characters in <see cref="PathAllowed"/> pass unchanged.
/// </summary>
public static class FileLinks
{
    // Characters left unescaped besides ASCII letters and digits.
    private const string PathAllowed = "!$&'()*+,-.:=@_~";

    public static string ContentPath(string fileId)
        => "/api/v1/files/" + Encoded(fileId) + "/content";

    public static string ThumbnailPath(string thumbnailFileId)
        => "/api/v1/files/" + Encoded(thumbnailFileId) + "/thumbnail";

    // Encode each byte of the UTF-8 representation, not each UTF-16 code unit, so the
    // escape is well-formed "%XX" percent-encoding for any input.
    // The result is ASCII-only.
    private static string Encoded(string id)
    {
        // Each escaped byte takes three characters, so this is only a starting size.
        var sb = new System.Text.StringBuilder(id.Length);
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(id))
        {
            var c = (char)b;
            // Non-ASCII bytes are always escaped ("é" becomes "%C3%A9"). "/" is escaped too, as
            // "%2F", so an id stays one path segment.
            if (b < 128 && (char.IsAsciiLetterOrDigit(c) || PathAllowed.Contains(c)))
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
