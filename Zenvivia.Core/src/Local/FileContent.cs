namespace Zenvivia.Core.Local;

using System.Text;

/// <summary>Есть ли в файле текст, а не байты: ни нулевого байта, ни сбоя при строгом разборе UTF-8. Проверяется начало файла (<see cref="ProbeLength"/>); у длинного файла последние три байта начала могут оказаться разрезанным символом.</summary>
internal static class FileContent
{
    /// <summary>Сколько байт начала файла разбирают до решения.</summary>
    public const int ProbeLength = 8192;

    /// <summary>Строгий UTF-8: на неверных байтах бросает исключение.</summary>
    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Only the first ProbeLength bytes are examined. A file that fits in them is judged whole.
    /// </summary>
    public static bool IsText(ReadOnlySpan<byte> data)
        => IsText(data[..Math.Min(data.Length, ProbeLength)], isWholeFile: data.Length <= ProbeLength);

    /// <summary>Решение по началу файла. Если это не весь файл, конец может оборвать символ — тогда пробуют отбросить от одного до трёх последних байт (<c>seq</c>).</summary>
    public static bool IsText(ReadOnlySpan<byte> probe, bool isWholeFile)
    {
        // A zero byte means binary even when the bytes are valid UTF-8.
        if (probe.Contains((byte)0))
            return false;
        if (IsUtf8(probe))
            return true;
        if (isWholeFile)
            return false;
        // A UTF-8 character takes up to four bytes, so at most three can hang past the probe end.
        for (var seq = 1; seq <= 3 && seq <= probe.Length; seq++)
            if (IsUtf8(probe[..^seq]))
                return true;
        return false;
    }

    private static bool IsUtf8(ReadOnlySpan<byte> data)
    {
        try
        {
            // With throwOnInvalidBytes, an invalid or incomplete sequence throws
            // DecoderFallbackException.
            Strict.GetCharCount(data);
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }
}
