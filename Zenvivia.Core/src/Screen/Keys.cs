namespace Zenvivia.Core.Screen;

/// <summary>The named keys. The order is fixed: KeyChord's name table is indexed by it.</summary>
public enum NamedKey
{
    Return, Tab, Space, Escape, Delete, ForwardDelete,
    Up, Down, Left, Right, Home, End, PageUp, PageDown,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

/// <summary>Chord modifiers. Command is sent as Ctrl on Windows.</summary>
[Flags]
public enum KeyModifiers { None = 0, Command = 1, Shift = 2, Option = 4, Control = 8 }

/// <summary>The key of a chord: one named key or one character.</summary>
public readonly record struct ChordKey
{
    public char? CharacterValue { get; private init; }
    public NamedKey? NamedValue { get; private init; }

    public static ChordKey Named(NamedKey key) => new() { NamedValue = key };
    public static ChordKey Character(char character) => new() { CharacterValue = character };
}
