namespace Zenvivia.Core.Screen;

using System.Globalization;

/// <summary>A window. The number the Mac assigns a window is what makes the ref worth sending: it
/// names one window and carries nothing else to interpret.</summary>
public readonly record struct WindowRef(uint Id)
{
    /// <summary>Parses a ref. Only digits are accepted, which is what keeps a number from standing in
    /// for a ref: 12345 is not w12345.</summary>
    public static WindowRef? Parse(string text) =>
        text.StartsWith('w') && Digits.TryParse(text.AsSpan(1), out uint id) ? new(id) : null;

    /// <summary>The ref as this module writes it: w plus the number the Mac assigned.</summary>
    public string Text => "w" + Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Overrides the record's generated ToString so interpolation prints the wire form, "w42", and
    /// not the property listing.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>An element. Raw is whatever this bridge needs to find the element again later, and
/// nothing outside this process parses it. ToString is the wire form.</summary>
public readonly record struct ElementToken(ulong Raw)
{
    /// <summary>Parses a ref. Only digits are accepted, which is what keeps a number from standing in
    /// for a ref: 12345 is not e12345.</summary>
    public static ElementToken? Parse(string reference) =>
        reference.StartsWith('e') && Digits.TryParse(reference.AsSpan(1), out ulong raw) ? new(raw) : null;

    /// <summary>The ref as this module writes it: e plus the raw number.</summary>
    public string Ref => "e" + Raw.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Interpolating a token likewise yields "e7".
    /// </summary>
    public override string ToString() => Ref;
}

/// <summary>Parsing for refs and offsets: exact, invariant digits and nothing else, where
/// uint.Parse would also accept a sign.</summary>
internal static class Digits
{
    /// <summary>
    /// NumberStyles.None also rejects spaces, separators and a sign, so " 12" and "+12" fail. An
    /// empty span fails, so a bare "w" or "e" is no ref. A value past uint.MaxValue fails rather
    /// than wrapping.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<char> text, out uint value) =>
        uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    public static bool TryParse(ReadOnlySpan<char> text, out ulong value) =>
        ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
