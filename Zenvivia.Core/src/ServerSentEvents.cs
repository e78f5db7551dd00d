using System.Text;

namespace Zenvivia.Core;

/// <summary>
/// Одно событие <c>Server-Sent Events</c>. Для keepalive-строк
/// (<c>: keepalive</c>) событие не создаётся — это комментарий протокола.
/// </summary>
/// <param name="Data">Данные события, несколько строк <c>data:</c> склеены через перевод строки.</param>
/// <param name="Event">Тип события из строки <c>event:</c>; по умолчанию <c>message</c>.</param>
/// <param name="Id">Последний полученный в потоке <c>id:</c>.</param>
public sealed record ServerSentEvent(string Data, string Event = "message", string? Id = null);

/// <summary>
/// Накапливает идущие потоком фрагменты SSE и возвращает завершённые события. Границу события
/// задаёт пустая строка, поэтому фрагменты сети можно передавать по одному или целиком.
/// </summary>
public sealed class ServerSentEventParser
{
    /// <summary>
    /// Raw bytes are buffered, so a multi-byte UTF-8 character split across chunks is decoded only
    /// once its whole line has arrived.
    /// </summary>
    private readonly List<byte> buffer = new();
    private readonly List<string> dataLines = new();
    private string eventName = "";

    /// <summary>
    /// Последний <c>id:</c> события потока, <c>null</c> до первого.
    /// </summary>
    public string? LastEventId { get; private set; }

    /// <summary>Добавляет фрагмент в буфер и возвращает события, завершившиеся фрагментом.</summary>
    public IReadOnlyList<ServerSentEvent> Feed(ReadOnlySpan<byte> chunk)
    {
        buffer.AddRange(chunk);

        var events = new List<ServerSentEvent>();
        // One chunk may finish several events or none. An unfinished tail stays in the buffer for
        // the next call.
        while (NextLine() is { } line)
        {
            if (Consume(line) is { } next)
            {
                events.Add(next);
            }
        }

        return events;
    }

    /// <summary>Вырезает завершённую строку (по LF, CR или CRLF) или возвращает <c>null</c>.</summary>
    private string? NextLine()
    {
        var lf = buffer.FindIndex(value => value is (byte)'\n' or (byte)'\r');
        if (lf < 0)
        {
            return null;
        }

        var isCarriageReturn = buffer[lf] == (byte)'\r';
        var terminatorEnd = lf + 1;

        // CR в самом конце может оказаться первой половиной CRLF; ждём следующий фрагмент.
        if (isCarriageReturn && terminatorEnd == buffer.Count)
        {
            return null;
        }

        var line = Encoding.UTF8.GetString(buffer.GetRange(0, lf).ToArray());
        // CRLF is consumed as one terminator. A CR followed by any other byte ends the line by
        // itself.
        var skip = isCarriageReturn && buffer[terminatorEnd] == (byte)'\n' ? terminatorEnd + 1 : terminatorEnd;
        buffer.RemoveRange(0, skip);

        return line;
    }

    /// <summary>
    /// Применяет строку. Возвращает событие только на пустой строке-границе; полностью
    /// пустые блоки, не несущие полей (keepalive-комментарии), не дают события.
    /// </summary>
    private ServerSentEvent? Consume(string line)
    {
        if (line.Length == 0)
        {
            try
            {
                // A blank line with no data lines produces nothing, but the event name is still
                // reset. LastEventId carries over to later events.
                return dataLines.Count == 0
                    ? null
                    : new ServerSentEvent(string.Join("\n", dataLines), eventName.Length == 0 ? "message" : eventName, LastEventId);
            }
            finally
            {
                eventName = "";
                dataLines.Clear();
            }
        }

        if (line.StartsWith(':'))
        {
            return null; // комментарий, включая keepalive
        }

        var colon = line.IndexOf(':');
        // A line with no colon is a field name with an empty value, so "data" on its own adds an
        // empty data line.
        var field = colon < 0 ? line : line[..colon];
        var value = colon < 0 ? "" : line[(colon + 1)..];
        if (value.StartsWith(' '))
        {
            value = value[1..]; // один пробел после ':' по спецификации отдельно не значим
        }

        switch (field)
        {
            case "event":
                eventName = value;
                break;
            case "data":
                dataLines.Add(value);
                break;
            // An id containing NUL is ignored, and unknown fields are ignored too.
            case "id" when !value.Contains('\0'):
                LastEventId = value; // id по спецификации запоминается даже вне события
                break;
        }

        return null;
    }
}
