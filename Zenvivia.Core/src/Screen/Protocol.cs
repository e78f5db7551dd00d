/*
 * Parses, prints and maps keyboard chords, and computes where a window goes within a screen area.
 * KeyChord.Parse normalizes the text, reads every token before the last '+' as a distinct modifier
 * through ModifierNames, and resolves the last token as a named key first, then as a single mapped
 * character. Text renders a chord in a canonical spelling that Parse accepts again, Display
 * renders it for people, and VirtualKey turns its key into a Windows virtual-key code through two
 * lookup tables. WindowPlaces splits an area into halves or centers the current window size within
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

// A keyboard shortcut a script presses: one named or character key plus
// modifiers, with its string and key code for both macOS and Windows
// delivery. Parsing accepts the textual forms scripts use.
public readonly record struct KeyChord(ChordKey Key, KeyModifiers Modifiers = KeyModifiers.None)
{
    /// <summary>
    /// Keys are lowercase because Parse lowercases its input first, so "Cmd" and "CMD" both match
    /// "cmd".
    /// </summary>
    static readonly Dictionary<string, KeyModifiers> ModifierNames = new(StringComparer.Ordinal)
    {
        ["cmd"] = KeyModifiers.Command, ["command"] = KeyModifiers.Command, ["⌘"] = KeyModifiers.Command,
        ["shift"] = KeyModifiers.Shift, ["⇧"] = KeyModifiers.Shift,
        ["opt"] = KeyModifiers.Option, ["option"] = KeyModifiers.Option, ["alt"] = KeyModifiers.Option, ["⌥"] = KeyModifiers.Option,
        ["ctrl"] = KeyModifiers.Control, ["control"] = KeyModifiers.Control, ["⌃"] = KeyModifiers.Control,
    };

    // Canonical spellings in NamedKey declaration order; index == enum value.
    static readonly string[] NamedKeyNames =
    [
        "return", "tab", "space", "escape", "delete", "forwarddelete",
        "up", "down", "left", "right", "home", "end", "pageup", "pagedown",
        "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12",
    ];

    /// <summary>
    /// Must stay below NamedKeyNames: static fields initialize in textual order, and MakeNamedKeys
    /// reads that array, so moving this line above it would fail type initialization.
    /// </summary>
    static readonly Dictionary<string, NamedKey> NamedKeys = MakeNamedKeys();

    static Dictionary<string, NamedKey> MakeNamedKeys()
    {
        // Aliases never collide with canonical names. "backspace" maps to Delete, while "del" maps
        // to ForwardDelete, not to the key spelled "delete".
        var names = new Dictionary<string, NamedKey>(StringComparer.Ordinal)
        {
            ["enter"] = NamedKey.Return,
            ["esc"] = NamedKey.Escape,
            ["backspace"] = NamedKey.Delete,
            ["del"] = NamedKey.ForwardDelete,
            ["arrowup"] = NamedKey.Up,
            ["arrowdown"] = NamedKey.Down,
            ["arrowleft"] = NamedKey.Left,
            ["arrowright"] = NamedKey.Right,
        };

        for (var index = 0; index < NamedKeyNames.Length; index++)
        {
            // The array index becomes the enum value, so "f1" at index 14 yields (NamedKey)14.
            names[NamedKeyNames[index]] = (NamedKey)index;
        }

        return names;
    }

    /// <summary>
    /// Only lowercase letters, digits and the listed punctuation are mapped. A chord built with
    /// Of('T') therefore parses nowhere and gets VirtualKey 0 from GetValueOrDefault.
    /// </summary>
    static readonly Dictionary<char, ushort> CharacterCodes = MakeCharacterCodes();

    static Dictionary<char, ushort> MakeCharacterCodes()
    {
        var codes = new Dictionary<char, ushort>
        {
            ['='] = 187, ['-'] = 189, [']'] = 221, ['['] = 219, ['\''] = 222,
            [';'] = 186, ['\\'] = 220, [','] = 188, ['/'] = 191, ['.'] = 190,
            ['`'] = 192,
        };

        for (var letter = 'a'; letter <= 'z'; letter++)
        {
            // Letter codes are the uppercase ASCII value, so 'a' maps to 65, which is the Windows
            // virtual-key code for A.
            codes[letter] = (ushort)char.ToUpperInvariant(letter);
        }

        for (var digit = '0'; digit <= '9'; digit++)
        {
            // Digits map to their own character code, so '0' maps to 48.
            codes[digit] = digit;
        }

        return codes;
    }

    // Accepts modifier-first spellings joined by '+', such as "cmd+shift+4"
    // and "ctrl+tab". Parsing is deliberately strict: duplicate modifiers and
    // repeated separators are syntax errors, not accepted typos.
    public static KeyChord? Parse(string text)
    {
        // Only outer spaces and tabs are trimmed. "cmd + t" keeps the spaces inside its tokens and
        // returns null.
        var normalized = text.Trim([' ', '\t']).ToLowerInvariant();
        // Length is capped in user-perceived characters, so an overlong input is rejected before
        // it is split.
        if (normalized.Length == 0 || ScreenText.Count(normalized) > 40)
        {
            return null;
        }

        var tokens = normalized.Split('+');
        var keyToken = tokens[^1];
        // A trailing separator, as in "cmd+", leaves an empty key token.
        if (keyToken.Length == 0)
        {
            return null;
        }

        var modifiers = KeyModifiers.None;
        foreach (var token in tokens[..^1])
        {
            // An empty token, from "+t" or "cmd++t", is not a modifier name and so fails here. A
            // repeat, such as "cmd+command+t", fails through HasFlag.
            if (!ModifierNames.TryGetValue(token, out var modifier) || modifiers.HasFlag(modifier))
            {
                return null;
            }

            modifiers |= modifier;
        }

        if (NamedKeys.TryGetValue(keyToken, out var named))
        {
            return new KeyChord(ChordKey.Named(named), modifiers);
        }

        // A single-character key must have a code in CharacterCodes. Otherwise "cmd+é" would yield
        // a chord with no virtual key.
        if (keyToken.Length == 1 && CharacterCodes.ContainsKey(keyToken[0]))
        {
            return new KeyChord(ChordKey.Character(keyToken[0]), modifiers);
        }

        return null;
    }

    /// <summary>
    /// Builds a chord directly, without Parse's validation.
    /// </summary>
    public static KeyChord Of(NamedKey key, KeyModifiers modifiers = KeyModifiers.None) =>
        new(ChordKey.Named(key), modifiers);

    public static KeyChord Of(char character, KeyModifiers modifiers = KeyModifiers.None) =>
        new(ChordKey.Character(character), modifiers);

    // Canonical machine spelling, e.g. "cmd+t" and "shift+cmd+4".
    public string Text
    {
        get
        {
            // A chord without a character is expected to carry a named key. That key's canonical
            // name comes from its enum value used as an index.
            string key = Key.CharacterValue is { } character
                ? character.ToString()
                : NamedKeyNames[(int)Key.NamedValue!.Value];

            // Modifiers always come out in the fixed order ctrl, opt, shift, cmd, whatever order
            // they were parsed in. So "cmd+shift+4" prints as "shift+cmd+4".
            var parts = new List<string>(5);
            if (Modifiers.HasFlag(KeyModifiers.Control)) parts.Add("ctrl");
            if (Modifiers.HasFlag(KeyModifiers.Option)) parts.Add("opt");
            if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("shift");
            if (Modifiers.HasFlag(KeyModifiers.Command)) parts.Add("cmd");
            parts.Add(key);
            return string.Join("+", parts);
        }
    }

    // Human display for a shortcut owned by the host OS. On Windows a command
    // chord is carried as Control+key, so displaying Ctrl is not merely stylistic.
    public string Display
    {
        get
        {
            var parts = new List<string>(4);
            // Command and Control both render as a single "Ctrl". Of('t', Command) displays
            // "Ctrl+T", and a chord holding both modifiers still shows one Ctrl.
            if (HasPrimary) parts.Add("Ctrl");
            if (Modifiers.HasFlag(KeyModifiers.Option)) parts.Add("Alt");
            if (Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");

            if (Key.CharacterValue is { } character)
            {
                parts.Add(char.ToUpperInvariant(character).ToString());
            }
            else
            {
                var named = Key.NamedValue!.Value;
                // The function keys fall to the default arm, so F5 renders as its canonical "f5"
                // uppercased to "F5".
                parts.Add(named switch
                {
                    NamedKey.Return => "Enter",
                    NamedKey.Tab => "Tab",
                    NamedKey.Space => "Пробел",
                    NamedKey.Escape => "Esc",
                    NamedKey.Delete => "Backspace",
                    NamedKey.ForwardDelete => "Delete",
                    NamedKey.Up => "↑",
                    NamedKey.Down => "↓",
                    NamedKey.Left => "←",
                    NamedKey.Right => "→",
                    NamedKey.Home => "Home",
                    NamedKey.End => "End",
                    NamedKey.PageUp => "Page Up",
                    NamedKey.PageDown => "Page Down",
                    _ => NamedKeyNames[(int)named].ToUpperInvariant(),
                });
            }

            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// True when the chord holds Command, Control or both.
    /// </summary>
    public bool HasPrimary => (Modifiers & (KeyModifiers.Command | KeyModifiers.Control)) != 0;

    // Windows virtual-key code for the chord's key on a US layout.
    public ushort VirtualKey =>
        Key.CharacterValue is { } character
            ? CharacterCodes.GetValueOrDefault(character)
            : NamedCodes.GetValueOrDefault(Key.NamedValue!.Value);

    /// <summary>
    /// Compares only the key and ignores modifiers, so a shifted Return still matches Return.
    /// </summary>
    public bool IsKey(NamedKey named) => Key.NamedValue == named;

    public bool IsKey(char character) => Key.CharacterValue == character;

    /// <summary>
    /// Standard Windows virtual-key codes, with one entry for each of the 26 canonical names in
    /// NamedKeyNames.
    /// </summary>
    static readonly Dictionary<NamedKey, ushort> NamedCodes = new()
    {
        [NamedKey.Return] = 0x0D,
        [NamedKey.Tab] = 0x09,
        [NamedKey.Space] = 0x20,
        [NamedKey.Delete] = 0x08,
        [NamedKey.Escape] = 0x1B,
        [NamedKey.ForwardDelete] = 0x2E,
        [NamedKey.Home] = 0x24,
        [NamedKey.End] = 0x23,
        [NamedKey.PageUp] = 0x21,
        [NamedKey.PageDown] = 0x22,
        [NamedKey.Left] = 0x25,
        [NamedKey.Up] = 0x26,
        [NamedKey.Right] = 0x27,
        [NamedKey.Down] = 0x28,
        [NamedKey.F1] = 0x70,
        [NamedKey.F2] = 0x71,
        [NamedKey.F3] = 0x72,
        [NamedKey.F4] = 0x73,
        [NamedKey.F5] = 0x74,
        [NamedKey.F6] = 0x75,
        [NamedKey.F7] = 0x76,
        [NamedKey.F8] = 0x77,
        [NamedKey.F9] = 0x78,
        [NamedKey.F10] = 0x79,
        [NamedKey.F11] = 0x7A,
        [NamedKey.F12] = 0x7B,
    };
}

// Where a script's operating window should live on screen.
public static class WindowPlaces
{
    public static string WireName(this WindowPlace place) => place.RawValue();

    public static WindowPlace? Parse(string? text) => RawValues.Parse<WindowPlace>(text);

    // The frame that fills `place` of `area`, keeping `current` when centering.
    public static ScreenRect Frame(this WindowPlace place, ScreenRect area, ScreenSize current)
    {
        // The halves are floored and the second half takes the remainder, so no pixel is lost. For
        // an area 1001 wide at x 0, Left is 500 wide, and Right starts at 500 and is 501 wide.
        var halfWidth = Math.Floor(area.Width / 2);
        var halfHeight = Math.Floor(area.Height / 2);

        // Any place other than the five halves and Full centers the window. Its current size is
        // clamped to the area and its origin rounded: in a 1000×800 area at 0,0, a 1200×600 window
        // becomes 1000×600 at 0,100.
        return place switch
        {
            WindowPlace.Left => new ScreenRect(area.MinX, area.MinY, halfWidth, area.Height),
            WindowPlace.Right => new ScreenRect(area.MinX + halfWidth, area.MinY, area.Width - halfWidth, area.Height),
            WindowPlace.Top => new ScreenRect(area.MinX, area.MinY, area.Width, halfHeight),
            WindowPlace.Bottom => new ScreenRect(area.MinX, area.MinY + halfHeight, area.Width, area.Height - halfHeight),
            WindowPlace.Full => area,
            _ => new ScreenRect(
                ScreenMath.Rounded(area.MidX - Math.Min(current.Width, area.Width) / 2),
                ScreenMath.Rounded(area.MidY - Math.Min(current.Height, area.Height) / 2),
                Math.Min(current.Width, area.Width),
                Math.Min(current.Height, area.Height)),
        };
    }

    // The word used in the chat summary, e.g. "в левой половине экрана".
    internal static string Title(this WindowPlace place) => place switch
    {
        WindowPlace.Left => "в левой половине экрана",
        WindowPlace.Right => "в правой половине экрана",
        WindowPlace.Top => "в верхней половине экрана",
        WindowPlace.Bottom => "в нижней половине экрана",
        WindowPlace.Full => "на весь экран",
        _ => "по центру экрана",
    };
}
