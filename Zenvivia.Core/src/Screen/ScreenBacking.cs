using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvivia.Core.Screen;

/// <summary>
/// Joins captures into one image whose longest edge is at most MaxEdge.
/// </summary>
internal static class ScreenshotComposer
{
    // Upper bound on the longest edge of a composed image, bounding memory.
    // A single capture is returned as it is and never shrunk.
    public const int MaxEdge = 8000;

    // Compose captures left to right on a common scale over a white canvas. A gap
    // separates the original pictures instead of stretching or fitting one screen into another.
    public static ScreenImage? SideBySide(IReadOnlyList<ScreenImage> images, int gap = 24)
    {
        // An empty list gives null. A single capture is returned as is, so it can exceed MaxEdge.
        if (images.Count == 0) return null;
        if (images.Count == 1) return images[0];

        var logicalWidth = images.Sum(image => image.Width) + gap * (images.Count - 1);
        var logicalHeight = images.Max(image => image.Height);
        // Null when the combined size is not positive.
        if (logicalWidth <= 0 || logicalHeight <= 0) return null;

        // The scale is never above 1, so images are never enlarged. Three 3840×2160 captures give
        // width 11544 and scale ≈ 0.693, producing an 8000×1497 canvas.
        var scale = Math.Min(1.0, (double)MaxEdge / Math.Max(logicalWidth, logicalHeight));
        var canvasWidth = Math.Max(1, (int)ScreenMath.Rounded(logicalWidth * scale));
        var canvasHeight = Math.Max(1, (int)ScreenMath.Rounded(logicalHeight * scale));
        var canvas = new ImageCanvas(canvasWidth, canvasHeight, 255, 255, 255);
        // The position is kept unrounded and rounded per image, so rounding errors do not pile up
        // across images.
        var x = 0.0;
        foreach (var image in images)
        {
            var width = image.Width * scale;
            var height = image.Height * scale;
            // All images are top-aligned. Shorter ones leave white canvas below them.
            canvas.Draw(
                image,
                left: (int)ScreenMath.Rounded(x),
                top: 0,
                width: Math.Max(1, (int)ScreenMath.Rounded(width)),
                height: Math.Max(1, (int)ScreenMath.Rounded(height)));
            // The gap shrinks by the same scale as the images.
            x += width + gap * scale;
        }

        return canvas.ToImage();
    }

    public static byte[] Png(ScreenImage image) => PngCodec.Encode(image);

    private const string FilePrefix = "zenvivia-screenshot-";

    /// <summary>
    /// Names are unique only to the millisecond. DeliverAsync replaces an existing file with the
    /// same name.
    /// </summary>
    public static string FileName(DateTimeOffset date, TimeZoneInfo? timeZone = null)
    {
        var timestamp = TimeZoneInfo.ConvertTime(date, timeZone ?? TimeZoneInfo.Local);
        return FilePrefix + timestamp.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture) + ".png";
    }

    /// <summary>
    /// The stamp between the prefix and ".png" is 19 characters (8+1+6+1+3). Only its character set
    /// is checked, not the position of each hyphen.
    /// </summary>
    public static bool IsOwnFileName(string name) =>
        name.StartsWith(FilePrefix, StringComparison.Ordinal)
        && name.EndsWith(".png", StringComparison.Ordinal)
        && name.AsSpan(FilePrefix.Length, Math.Max(0, name.Length - FilePrefix.Length - 4)) is { Length: 19 } stamp
        && stamp.ToString().All(c => char.IsAsciiDigit(c) || c == '-');

    public static ScreenImage? ImageFromPng(ReadOnlySpan<byte> data) => PngCodec.Decode(data);
}

/// <summary>
/// Path is the display form and may begin with "~". ChatLink is null when there was no upload or it
/// failed.
/// </summary>
public sealed record DeliveredScreenshot(string Path, string? ChatLink = null);

// The process-pass delivery boundary. Everything in this process - an explicit
// capture or narration, a computer Act screenshot, the @test probe - writes its
// PNG under the user's home and returns where it is. Any filesystem failure is
// a failed act, never a silent miss. Foreign tools keep their content in their
// own file workspace and are deliberately not part of this path.
public sealed class ScreenshotOutbox : IScreenshotDeliverySystem
{
    /// <summary>
    /// Returns the file identifier used to build the chat link.
    /// </summary>
    public delegate Task<string> Upload(string name, byte[] png, CancellationToken cancellation);

    // One outbox per process: capture() and narrate() write the same directory
    // the assistant reads, and a connection upload turns files into file ids.
    public static ScreenshotOutbox Shared { get; } = new();

    readonly string directory;
    readonly string home;
    /// <summary>
    /// Guards only the upload field, which SetUpload may swap while deliveries are running.
    /// </summary>
    readonly System.Threading.Lock gate = new();
    Upload? upload;

    public ScreenshotOutbox(string? directory = null, string? home = null)
    {
        this.home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // The `home` tested here is the parameter. When a home is passed in, the user's real
        // Pictures folder is never used.
        this.directory = directory
            ?? Path.Combine(home is null && pictures.Length > 0 ? pictures : Path.Combine(this.home, "Pictures"), "Нейроключ");
    }

    public void SetUpload(Upload? upload)
    {
        lock (gate) { this.upload = upload; }
    }

    public async Task<DeliveredScreenshot> DeliverAsync(
        byte[] png,
        string name,
        CancellationToken cancellation = default)
    {
        var file = Path.Combine(directory, name);
        try
        {
            Directory.CreateDirectory(directory);
            // Write then rename, so a concurrent reader of the folder never
            // sees a half-written image.
            var draft = file + ".part";
            // Cancellation is not caught below, so it leaves the act uncompleted instead of
            // reporting a save failure.
            await File.WriteAllBytesAsync(draft, png, cancellation).ConfigureAwait(false);
            File.Move(draft, file, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The message names the target file; the original exception is not attached.
            throw SystemFailure.Failed("не удалось сохранить файл " + file);
        }

        // Ordinal prefix test on home plus a separator. With home "/Users/a",
        // "/Users/a/Pictures/x.png" is shown as "~/Pictures/x.png".
        var shown = file.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? "~" + file[home.Length..]
            : file;
        string? link = null;
        Upload? upload;
        // The delegate is copied under the lock and awaited outside it, so a slow upload never
        // blocks SetUpload.
        lock (gate) { upload = this.upload; }
        if (upload is not null)
        {
            try
            {
                var identifier = await upload(name, png, cancellation).ConfigureAwait(false);
                // The identifier goes into the link path as is, so anything other than ASCII
                // letters, digits, '-' or '_' results in no link.
                if (IsPlain(identifier))
                    link = $"[Снимок экрана](/api/v1/files/{identifier}/content/{name})";
            }
            catch (OperationCanceledException) { throw; }
            catch { /* the PNG is already on disk; link generation stays optional */ }
        }
        return new DeliveredScreenshot(shown, link);
    }

    // Reads back a PNG this outbox wrote (the download the assistant's
    // file-content tool pulls by name). Confined to the outbox directory so a
    // name can never walk outside it; null on a miss or any read failure.
    public async Task<byte[]?> StoredAsync(string name, CancellationToken cancellation = default)
    {
        // Any ".." is refused, even inside a plain name such as "a..png".
        if (name.Contains('/') || name.Contains('\\') || name.Contains("..", StringComparison.Ordinal))
            return null;
        try
        {
            return await File.ReadAllBytesAsync(Path.Combine(directory, name), cancellation).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    static bool IsPlain(string text)
    {
        // An empty identifier is never plain.
        if (text.Length == 0) return false;
        foreach (var character in text)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_') return false;
        }
        return true;
    }
}

// Every name reported by text-bearing services is untrusted input. This is the
// common boundary used by probes, recognition, search, accessibility, and
// notifications before text enters a script, model, or user interface.
public static class ScreenText
{
    // Bounded scan: measure at most `limit × 4 + 64` scalar values before
    // cleaning, so output and work share one explicit ceiling.
    public static string Clean(string text, int limit)
    {
        // A limit of zero or less always gives an empty string.
        if (limit <= 0) return "";
        var builder = new System.Text.StringBuilder(Math.Min(text.Length, limit * 2 + 16));
        // Starting as true drops leading whitespace. Each run of separators or controls becomes
        // one space.
        var separatorNeeded = true;
        int budget = unchecked(limit * 4 + 64);

        foreach (var rune in text.EnumerateRunes())
        {
            if (budget <= 0) break;
            budget--;
            switch (System.Text.Rune.GetUnicodeCategory(rune))
            {
                case System.Globalization.UnicodeCategory.SpaceSeparator:
                case System.Globalization.UnicodeCategory.LineSeparator:
                case System.Globalization.UnicodeCategory.ParagraphSeparator:
                case System.Globalization.UnicodeCategory.Control:
                    if (!separatorNeeded) builder.Append(' ');
                    separatorNeeded = true;
                    continue;
                // Format characters such as zero-width marks are dropped without adding a space,
                // so they can neither split nor join words.
                case System.Globalization.UnicodeCategory.Format:
                case System.Globalization.UnicodeCategory.Surrogate:
                case System.Globalization.UnicodeCategory.PrivateUse:
                case System.Globalization.UnicodeCategory.OtherNotAssigned:
                    continue;
            }

            builder.Append(rune);
            separatorNeeded = false;
        }

        // A trailing separator leaves one space, which is removed here.
        if (builder.Length > 0 && builder[^1] == ' ') builder.Length -= 1;
        var result = builder.ToString();
        // Output over the limit is cut to `limit` characters plus "…": with limit 5, "abcdefg"
        // becomes "abcde…".
        return Count(result) <= limit ? result : $"{Prefix(result, limit)}…";
    }

    public static string Quoted(string text, int limit)
    {
        // Cleaning has already turned control characters into spaces, so only quotes and
        // backslashes need escaping.
        var cleaned = Clean(text, limit);
        var builder = new System.Text.StringBuilder(cleaned.Length + 2).Append('"');
        foreach (var character in cleaned)
        {
            if (character is '"' or '\\') builder.Append('\\');
            builder.Append(character);
        }
        return builder.Append('"').ToString();
    }

    public static string Named(string text, int limit = 60)
    {
        var cleaned = Clean(text, limit);
        // Guillemets inside the text become plain quotes, so the outer pair always marks the ends.
        return $"«{cleaned.Replace("«", "\"", StringComparison.Ordinal).Replace("»", "\"", StringComparison.Ordinal)}»";
    }

    // Counts user-perceived characters; text without combining-range characters
    // is counted by its length.
    public static int Count(string text)
    {
        var scalarOnly = true;
        // Characters below U+0300 never combine, so length is exact for them. Anything at or above
        // it, including surrogates, takes the text-element count, in which e plus U+0301 counts as
        // 1.
        foreach (var character in text) if (character >= '\u0300') { scalarOnly = false; break; }
        return scalarOnly ? text.Length : new System.Globalization.StringInfo(text).LengthInTextElements;
    }

    public static string Prefix(string text, int count)
    {
        if (count <= 0) return "";
        // A string has at least as many chars as text elements, so a short string is already
        // within the count.
        if (text.Length <= count) return text;
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        var seen = 0;
        while (enumerator.MoveNext())
        {
            // The cut always lands on a text-element boundary.
            if (seen == count) return text[..enumerator.ElementIndex];
            seen++;
        }
        return text;
    }

    internal static string Folded(string text)
    {
        // After NFKC and lowercasing, Cyrillic and Greek lookalikes map to Latin, so a Cyrillic
        // "сору" folds to "copy".
        var normalized = Clean(text, 2000).Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized) builder.Append(Lookalikes.TryGetValue(character, out var folded) ? folded : character);
        return builder.ToString();
    }

    /// <summary>
    /// Only lowercase keys are needed, because Folded lowercases before the lookup.
    /// </summary>
    static readonly Dictionary<char, char> Lookalikes = new()
    {
        ['а'] = 'a', ['е'] = 'e', ['о'] = 'o', ['р'] = 'p', ['с'] = 'c', ['у'] = 'y', ['х'] = 'x', ['к'] = 'k', ['і'] = 'i', ['ј'] = 'j', ['ѕ'] = 's', ['ԁ'] = 'd', ['ο'] = 'o', ['α'] = 'a', ['ε'] = 'e', ['ё'] = 'e',
    };

    // Identifiers come from OS accessibility names, bundle ids and process names.
    // They are split in linear time: the raw spelling, plus, when it holds
    // camelCase boundaries, the same spelling with those boundaries spaced out.
    internal static IReadOnlyList<string> Words(string text)
    {
        var expanded = new System.Text.StringBuilder(Math.Min(text.Length, 2000) + 16);
        var previousWasLower = false;
        var inserted = false;
        // At most 2000 runes are examined, which keeps the work linear for long input.
        var budget = 2000;
        foreach (var rune in text.EnumerateRunes())
        {
            if (budget <= 0) break;
            budget--;
            // Boundaries are found on the raw text, because Split folds to lowercase. "MenuBar"
            // gives ["menubar", "menu", "bar"].
            if (previousWasLower && System.Text.Rune.IsUpper(rune))
            {
                expanded.Append(' '); inserted = true;
            }
            expanded.Append(rune);
            previousWasLower = System.Text.Rune.IsLower(rune);
        }
        var result = Split(text);
        return inserted ? Enumerable.Concat(result, Split(expanded.ToString())).ToArray() : result;
    }

    static List<string> Split(string text)
    {
        var results = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var rune in Folded(text).EnumerateRunes())
        {
            if (System.Text.Rune.IsLetter(rune) || System.Text.Rune.IsNumber(rune))
            {
                current.Append(rune);
            }
            else if (current.Length > 0 && System.Text.Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.SpacingCombiningMark or System.Globalization.UnicodeCategory.EnclosingMark)
            {
                current.Append(rune);
            }
            else if (current.Length != 0)
            {
                results.Add(current.ToString()); current.Clear();
            }
        }
        if (current.Length > 0) results.Add(current.ToString());
        return results;
    }
}
