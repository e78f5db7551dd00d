using System.Text;

namespace Zenvivia.Core.Chat;

/// <summary>
/// Incremental scanner for voice directives. The model speaks with ⟦media⟧ and ⟦window⟧ directives
/// alongside its speech, deltas arrive as tokens, and a directive can straddle two of them — so the
/// scanner is fed one delta at a time, holds back anything that might still complete into a
/// directive, and never lets a directive's marker reach the voice endpoint, which would read it aloud.
/// </summary>
internal sealed class VoiceDirectiveScanner
{
    /// <summary>
    /// Tag names are matched exactly and case-sensitively against this set.
    /// </summary>
    private const char Open = '⟦', Close = '⟧';

    private static readonly HashSet<string> Names = ["show", "orchestrate", "run_agent", "window", "media"];

    /// <summary>
    /// Text not yet decided on, carried between calls. Outside a directive it is empty or starts
    /// with the open bar; inside one it holds the directive body so far.
    /// </summary>
    private string buffer = "";

    /// <summary>The directive being collected once its name has resolved, e.g. <c>⟦window</c>.</summary>
    private string? inside;

    /// <summary>Take the next piece of model text. Returns what's safe to speak and any complete directives.</summary>
    public Result Push(string delta)
    {
        buffer += delta;
        return Drain(isFinal: false);
    }

    /// <summary>Release whatever is still held back at end of stream, emitting any directive left unterminated.</summary>
    public Result Flush() => Drain(isFinal: true);

    private Result Drain(bool isFinal)
    {
        var speech = new StringBuilder();
        var directives = new List<VoiceDirective>();

        while (true)
        {
            if (inside is { } name)
            {
                // A directive ends with a slash-prefixed marker: ⟦window⟧ is closed by ⟦/window⟧,
                // and the text in between is the body handed to Parse.
                var marker = $"{Open}/{name}{Close}";
                var end = buffer.IndexOf(marker, StringComparison.Ordinal);
                if (end < 0)
                {
                    // On the final pass the stream is over: close out whatever's left so the marker
                    // never escapes into speech. Mid-stream, hold the buffer back until it resolves.
                    if (!isFinal) break;
                    if (VoiceDirective.Parse(name, buffer) is { } lastDirective) directives.Add(lastDirective);
                    buffer = "";
                    inside = null;
                    break;
                }

                // A body that Parse rejects is still consumed and dropped, never spoken.
                if (VoiceDirective.Parse(name, buffer[..end]) is { } directive) directives.Add(directive);
                buffer = buffer[(end + marker.Length)..];
                inside = null;
                continue;
            }

            var open = buffer.IndexOf(Open);
            if (open < 0)
            {
                speech.Append(buffer);
                buffer = "";
                break;
            }

            // The search starts at the open bar, so a close bar that comes before it goes out as
            // speech with the leading text.
            var close = buffer.IndexOf(Close, open);
            if (close < 0)
            {
                speech.Append(buffer, 0, open);
                // Hold the partial tag back. With "hi ⟦win", "hi " is spoken and "⟦win" waits
                // until the name completes.
                buffer = buffer[open..];
                if (!isFinal) break; // the closing bar may yet arrive

                speech.Append(buffer);
                buffer = "";
                break;
            }

            var candidate = buffer[(open + 1)..close];
            if (!Names.Contains(candidate))
            {
                // A tag we don't recognise (⟦laugh⟧, ⟦whisper⟧, …) is passed through as speech.
                speech.Append(buffer, 0, close + 1);
                buffer = buffer[(close + 1)..];
                continue;
            }

            speech.Append(buffer, 0, open);
            buffer = buffer[(close + 1)..];
            inside = candidate;
        }

        return new Result(speech.ToString(), directives);
    }

    public sealed record Result(string Speech, IReadOnlyList<VoiceDirective> Directives);
}
