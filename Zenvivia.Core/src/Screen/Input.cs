/*
 * Defines immutable request values for UI input aimed at a window: pressing or setting text on an
 * element, running a named app command, pointer gestures and keyboard input. Each request pairs
 * the target WindowRef with its payload. CommandRequest compares its parameter maps by content,
 * and the Drawing factory derives a pointer request's start and end points from its strokes.
 */
namespace Zenvivia.Core.Screen;

using Zenvivia.Core.Chat;

public sealed record PressRequest(
    WindowRef Window,
    ElementToken Element,
    ElementAction Action = ElementAction.Press
);

public sealed record SetTextRequest(
    WindowRef Window,
    ElementToken Element,
    string Text,
    SetTextMode Mode = SetTextMode.Replace
);

public sealed class CommandRequest : IEquatable<CommandRequest>
{
    public CommandRequest(string app, string name, IReadOnlyDictionary<string, string>? parameters = null)
    {
        App = app;
        Name = name;
        // A null map becomes an empty dictionary. Otherwise the entries go into a new dictionary
        // with ordinal keys, so later changes to the caller's map do not reach this request.
        Parameters = parameters is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(parameters, StringComparer.Ordinal);
    }

    public string App { get; }
    public string Name { get; }
    public IReadOnlyDictionary<string, string> Parameters { get; }

    /// <summary>
    /// Parameter maps are equal when their counts match and every key maps to the same value in the
    /// other, whatever the insertion order.
    /// </summary>
    public bool Equals(CommandRequest? other) =>
        other is not null
        && App == other.App
        && Name == other.Name
        && Parameters.Count == other.Parameters.Count
        && Parameters.All(pair =>
            other.Parameters.TryGetValue(pair.Key, out var value) && value == pair.Value);

    public override bool Equals(object? obj) => Equals(obj as CommandRequest);

    /// <summary>
    /// Only the parameter count is hashed, not the entries, so instances that are equal by content
    /// always hash alike.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(App, Name, Parameters.Count);
}

public static class PointerKinds
{
    public static string WireName(this PointerKind kind) => RawValues.RawValue(kind);
}

public sealed record PointerRequest
{
    private readonly ValueList<ValueList<ScreenPoint>> strokes = ValueList.Create<ValueList<ScreenPoint>>([]);

    public PointerRequest(
        WindowRef window,
        PointerKind kind,
        ScreenPoint point,
        ScreenPoint? destination = null,
        ScreenVector? scroll = null,
        IReadOnlyList<IReadOnlyList<ScreenPoint>>? strokes = null
    )
    {
        Window = window;
        Kind = kind;
        Point = point;
        Destination = destination;
        Scroll = scroll;
        if (strokes is not null)
        {
            this.strokes = ValueList.Nested(strokes);
        }
    }

    public WindowRef Window { get; init; }
    public PointerKind Kind { get; init; }
    public ScreenPoint Point { get; init; }
    public ScreenPoint? Destination { get; init; }
    public ScreenVector? Scroll { get; init; }
    public IReadOnlyList<IReadOnlyList<ScreenPoint>> Strokes
    {
        get => strokes;
        init => strokes = ValueList.Nested(value);
    }

    public static PointerRequest Drawing(WindowRef window, IReadOnlyList<IReadOnlyList<ScreenPoint>> strokes)
    {
        // For strokes [[(1,2),(3,4)],[(5,6)]] the start is (1,2) and the end is (5,6). An empty
        // first or last stroke leaves that point null, and a null start falls back to
        // ScreenPoint.Zero.
        ScreenPoint? start = strokes.Count > 0 && strokes[0].Count > 0 ? strokes[0][0] : null;
        ScreenPoint? end = strokes.Count > 0 && strokes[^1].Count > 0 ? strokes[^1][^1] : null;
        return new PointerRequest(window, PointerKind.Draw, start ?? ScreenPoint.Zero, end, strokes: strokes);
    }
}

/// <summary>Keyboard input intent.</summary>
public abstract record KeyboardInput
{
    /// <summary>
    /// The private constructor means only the nested Text and Keys records can derive from this
    /// type.
    /// </summary>
    private KeyboardInput() { }

    public sealed record Text(string Value) : KeyboardInput;

    public sealed record Keys : KeyboardInput
    {
        private readonly ValueList<KeyChord> chords;

        public Keys(IReadOnlyList<KeyChord> chords)
        {
            this.chords = ValueList.From(chords);
        }

        public IReadOnlyList<KeyChord> Chords => chords;
    }
}

public sealed record KeyboardRequest(WindowRef Window, KeyboardInput Input);
