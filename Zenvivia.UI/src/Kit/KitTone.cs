namespace Zenvivia.UI.Kit;

/// <summary>The tones a badge, dot or notice takes; each maps to one <c>Nk.*</c> brush.</summary>
public enum KitTone
{
    Neutral,
    Accent,
    Info,
    Success,
    Positive,
    Warning,
    Danger,
}

public static class KitTones
{
    /// <summary>The brush key that paints a tone.</summary>
    public static string Brush(this KitTone tone) => tone switch
    {
        KitTone.Accent => "Nk.Accent",
        KitTone.Info => "Nk.Info",
        KitTone.Success or KitTone.Positive => "Nk.Success",
        KitTone.Warning => "Nk.Warning",
        KitTone.Danger => "Nk.Danger",
        _ => "Nk.TextSecondary",
    };
}
