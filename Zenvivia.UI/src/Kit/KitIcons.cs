using System;
using System.Collections.Generic;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Kit;

/// <summary>Resolves a symbol name (an <see cref="IconKind"/> name, a system-style symbol name or raw path markup) to a glyph.</summary>
public static class KitIcons
{
    private static readonly Dictionary<string, IconKind> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["person.2"] = IconKind.Agents,
        ["person"] = IconKind.Agents,
        ["paintbrush"] = IconKind.Brush,
        ["bubble.left.and.bubble.right"] = IconKind.Chats,
        ["bubble.left"] = IconKind.Chats,
        ["bubble.left.and.text.bubble.right"] = IconKind.Chats,
        ["checkmark"] = IconKind.Check,
        ["checklist"] = IconKind.Checklist,
        ["chevron.down"] = IconKind.ChevronDown,
        ["chevron.right"] = IconKind.ChevronRight,
        ["square.and.pencil"] = IconKind.Compose,
        ["doc.on.doc"] = IconKind.Copy,
        ["xmark"] = IconKind.Cross,
        ["xmark.circle"] = IconKind.Cross,
        ["doc"] = IconKind.Document,
        ["doc.text"] = IconKind.Document,
        ["eye"] = IconKind.Eye,
        ["folder"] = IconKind.Folder,
        ["hand.raised"] = IconKind.Hand,
        ["photo"] = IconKind.Image,
        ["info.circle"] = IconKind.Info,
        ["laptopcomputer"] = IconKind.Laptop,
        ["books.vertical"] = IconKind.Library,
        ["book.closed"] = IconKind.Library,
        ["envelope"] = IconKind.Mail,
        ["mic"] = IconKind.Mic,
        ["pencil"] = IconKind.Pencil,
        ["pin"] = IconKind.Pin,
        ["pin.fill"] = IconKind.Pin,
        ["powerplug"] = IconKind.Plug,
        ["display"] = IconKind.Screen,
        ["magnifyingglass"] = IconKind.Search,
        ["gearshape"] = IconKind.Settings,
        ["checkmark.square"] = IconKind.SquareChecked,
        ["square"] = IconKind.SquareEmpty,
        ["stop"] = IconKind.Stop,
        ["stop.fill"] = IconKind.Stop,
        ["terminal"] = IconKind.Terminal,
        ["arrow.uturn.backward"] = IconKind.Undo,
        ["arrow.uturn.left"] = IconKind.Undo,
        ["waveform"] = IconKind.Waveform,
        ["macwindow"] = IconKind.Window,
    };

    /// <summary>The kind a name stands for, or the path it carries; (None, null) when it is unknown.</summary>
    public static (IconKind Kind, string? Path) Resolve(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return (IconKind.None, null);
        if (name.TrimStart().StartsWith('M'))
            return (IconKind.None, name);
        if (Names.TryGetValue(name, out var known) || Enum.TryParse(name, true, out known))
            return (known, null);
        return (IconKind.None, null);
    }

    /// <summary>Shows <paramref name="name"/> on <paramref name="icon"/>; an unknown name shows a plain circle.</summary>
    internal static void Apply(Icon icon, string? name)
    {
        var (kind, path) = Resolve(name);
        icon.Kind = kind;
        icon.Data = path ?? (kind == IconKind.None && !string.IsNullOrWhiteSpace(name) ? "M12 4a8 8 0 1 0 0 16a8 8 0 1 0 0-16z" : null);
    }
}
