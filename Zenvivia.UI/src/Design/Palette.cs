using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Styling;

namespace Zenvivia.UI.Design;

/// <summary>
/// The colour tokens behind every <c>Nk.*</c> brush. Keys carry no prefix; the theme dictionary
/// publishes each as <c>Nk.Key</c> for Light, Dark and <see cref="ZenviviaThemes.Glass"/>. A token
/// without a Glass tone uses its Dark one under Glass.
/// </summary>
public static class Palette
{
    public static IReadOnlyList<PaletteToken> Tokens { get; } =
    [
        new("Backdrop", new(0xF7F8FA, 0x25272F), new(0x2975F5, 0x2975F5)),
        new("Surface", new(0xFFFFFF, 0x1C1E25), new(0x1C1E25, 0x1C1E25, 0.96, 0.96)),
        new("SurfaceRaised", new(0xFFFFFF, 0x2A2C34), new(0xFFFFFF, 0xFFFFFF, 0.1, 0.1)),
        new("SurfaceSunken", new(0xF1F3F6, 0x17181E), new(0x000000, 0x000000, 0.2, 0.2)),
        new("Canvas", new(0xFAFAFA, 0x1A1C22)),
        new("Page", new(0xFFFFFF, 0x1C1E25), new(0x1C1E25, 0x1C1E25, 0.8, 0.8)),
        new("Panel", new(0xFFFFFF, 0x22242B)),
        new("Composer", new(0xFFFFFF, 0x25272F), new(0xFFFFFF, 0xFFFFFF, 0.08, 0.08)),
        new("ComposerStroke", new(0xE2E5EA, 0x34363F), new(0xFFFFFF, 0xFFFFFF, 0.14, 0.14)),
        new("Hairline", new(0xE9EDF2, 0x2F313A), new(0xFFFFFF, 0xFFFFFF, 0.14, 0.14)),
        new("HairlineStrong", new(0xD5DAE1, 0x3D404A), new(0xFFFFFF, 0xFFFFFF, 0.24, 0.24)),
        new("Hover", new(0x1C1E25, 0xFFFFFF, 0.05, 0.06)),
        new("Selected", new(0x1C1E25, 0xFFFFFF, 0.08, 0.1)),
        new("Text", new(0x1C1E25, 0xFAFAFA)),
        new("TextStrong", new(0x0B0C10, 0xFFFFFF)),
        new("TextSecondary", new(0x7A7B7C, 0x99A1AF), new(0xFFFFFF, 0xFFFFFF, 0.75, 0.75)),
        new("TextTertiary", new(0xA3A6AB, 0x6B7280), new(0xFFFFFF, 0xFFFFFF, 0.5, 0.5)),
        new("TextChat", new(0x1C1E25, 0xE8E9EC)),
        new("Sidebar", new(0xF7F8FA, 0x25272F), new(0x1C1E25, 0x1C1E25, 0.8, 0.8)),
        new("SidebarText", new(0x1C1E25, 0xFAFAFA)),
        new("SidebarTextSecondary", new(0x7A7B7C, 0x99A1AF), new(0xFFFFFF, 0xFFFFFF, 0.75, 0.75)),
        new("SidebarTextTertiary", new(0xA3A6AB, 0x6B7280), new(0xFFFFFF, 0xFFFFFF, 0.5, 0.5)),
        new("SidebarSelected", new(0xE9EDF2, 0x2F313A), new(0xFFFFFF, 0xFFFFFF, 0.12, 0.12)),
        new("Accent", new(0x2F6FEB, 0x4C8DFF)),
        new("AccentSoft", new(0x2F6FEB, 0x4C8DFF, 0.12, 0.18)),
        new("AccentText", new(0x1F5BD6, 0x7AAEFF)),
        new("ActionInk", new(0x1C1E25, 0xFFFFFF)),
        new("Success", new(0x16A34A, 0x22C55E)),
        new("Warning", new(0xD97706, 0xF59E0B)),
        new("Danger", new(0xDC2626, 0xEF4444)),
        new("DangerText", new(0xB91C1C, 0xF87171)),
        new("Info", new(0x2563EB, 0x60A5FA)),
        new("DiffAdded", new(0x16A34A, 0x22C55E, 0.12, 0.16)),
        new("DiffRemoved", new(0xDC2626, 0xEF4444, 0.12, 0.16)),
        new("InspectorDivider", new(0xE9EDF2, 0x2F313A), new(0xFFFFFF, 0xFFFFFF, 0.14, 0.14)),
        new("UserBubble", new(0xF1F3F6, 0x2A2C34), new(0xFFFFFF, 0xFFFFFF, 0.12, 0.12)),
        new("UserBubbleStroke", new(0xE2E5EA, 0x34363F), new(0xFFFFFF, 0xFFFFFF, 0.16, 0.16)),
        new("FloatingBacking", new(0xFFFFFF, 0x1C1E25, 0.92, 0.92)),
    ];

    private static readonly Dictionary<string, PaletteToken> ByKey = Tokens.ToDictionary(token => token.Key);

    /// <summary>The colour of <paramref name="key"/> (no <c>Nk.</c> prefix) under <paramref name="theme"/>.</summary>
    public static Color Color(string key, ThemeVariant theme)
    {
        var token = ByKey[key];
        if (theme == ZenviviaThemes.Glass && token.Glass is { } glass)
            return glass.Resolve(true);
        return token.Web.Resolve(IsDark(theme));
    }

    /// <summary>Dark and every variant that inherits from it, Glass included.</summary>
    internal static bool IsDark(ThemeVariant theme)
    {
        for (ThemeVariant? variant = theme; variant is not null; variant = variant.InheritVariant as ThemeVariant)
            if (variant == ThemeVariant.Dark)
                return true;
        return false;
    }
}
