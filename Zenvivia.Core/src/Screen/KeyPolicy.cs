namespace Zenvivia.Core.Screen;

/// <summary>What holds the keyboard focus, as the key policy sees it.</summary>
public abstract record FocusKind
{
    private FocusKind() { }

    /// <summary>A field that takes typed text; IsSearchOrAddress only for a search or address field outside web content.</summary>
    public sealed record TextInput(bool IsSearchOrAddress) : FocusKind;
    /// <summary>A control that a key presses (a button in focus).</summary>
    public sealed record Control : FocusKind;
    public sealed record Other : FocusKind;
}

/// <summary>The key policy's answer for one chord.</summary>
public abstract record KeyVerdict
{
    private KeyVerdict() { }

    public sealed record Allow : KeyVerdict;
    public sealed record Confirm(IrreversibleKind? Kind, string Reason) : KeyVerdict;
    public sealed record Forbidden(string Reason) : KeyVerdict;
}

/// <summary>Which key chords the assistant may press, and which need the person's confirmation.</summary>
public static class KeyPolicy
{
    public static KeyVerdict Verdict(KeyChord chord, FocusKind focus)
    {
        var modifiers = chord.Modifiers;
        // Ctrl+Alt+Delete belongs to the system; Alt+F4 closes the program.
        if (chord.HasPrimary && modifiers.HasFlag(KeyModifiers.Option)
            && (chord.IsKey(NamedKey.ForwardDelete) || chord.IsKey(NamedKey.Delete)))
            return new KeyVerdict.Forbidden("Сочетание " + chord.Display + " — системное.");
        if (modifiers == KeyModifiers.Option && chord.IsKey(NamedKey.F4))
            return new KeyVerdict.Confirm(null, "Сочетание " + chord.Display + " закроет окно программы.");
        // Ctrl+Enter sends a message in most programs.
        if (chord.HasPrimary && chord.IsKey(NamedKey.Return))
            return new KeyVerdict.Confirm(IrreversibleKind.Send, "Сочетание " + chord.Display + " может отправить сообщение.");
        if (modifiers == KeyModifiers.None && (chord.IsKey(NamedKey.Return) || chord.IsKey(NamedKey.Space)))
        {
            return focus switch
            {
                FocusKind.Control => new KeyVerdict.Confirm(null, "Клавиша нажмёт элемент в фокусе."),
                // Space is text in a field, and Enter in a search or address field only searches or opens.
                FocusKind.TextInput when chord.IsKey(NamedKey.Space) => new KeyVerdict.Allow(),
                FocusKind.TextInput(true) => new KeyVerdict.Allow(),
                FocusKind.TextInput => new KeyVerdict.Confirm(null, "Enter в поле может отправить или сохранить введённое."),
                _ when chord.IsKey(NamedKey.Space) => new KeyVerdict.Allow(),
                _ => new KeyVerdict.Confirm(null, "Enter может подтвердить действие в окне."),
            };
        }
        // Outside a text field, Delete removes what is selected rather than a character.
        if ((chord.IsKey(NamedKey.Delete) || chord.IsKey(NamedKey.ForwardDelete)) && focus is not FocusKind.TextInput)
            return new KeyVerdict.Confirm(IrreversibleKind.Delete, "Клавиша " + chord.Display + " удалит выбранное.");
        return new KeyVerdict.Allow();
    }
}
