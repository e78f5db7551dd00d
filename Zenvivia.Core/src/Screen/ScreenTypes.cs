using System.Text.Json;
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>A window the requested one has painted over, as it stood at the last refresh — its own id, its name, its span.</summary>
public sealed record WindowAbove(WindowRef Ref, string Title, ScreenRect Area, bool HasFocus)
{
    /// <summary>Its name, or that there is none, followed by its own id.</summary>
    internal string Named => (Title.Length == 0 ? "без названия" : ScreenText.Named(Title, 60)) + " (" + Ref.Text + ")";

    /// <summary>How to look at it, with its own id filled in.</summary>
    internal string Advice => "посмотрите его (screen_snapshot или screen_describe с window=" + Ref.Text + ") и действуйте в нём.";

    /// <summary>
    ///     What is said where the requested window is asked about and part of it is not what was asked about: the
    ///     windows open above it, and the advice to the one holding the keys. "" when there are none.
    /// </summary>
    internal static string Warning(IReadOnlyList<WindowAbove> windows)
    {
        if (windows.Count == 0) return "";
        var first = windows[0];
        var names = string.Join(", ", windows.Select(static window => window.Named));
        // Despite its name, several is true only when exactly one window is above, so that case
        // takes the singular wording throughout.
        var several = windows.Count == 1;
        var focused = windows.FirstOrDefault(static window => window.HasFocus);
        var warning = (several
            ? "Поверх этого окна открыто другое окно программы — "
            : "Поверх этого окна открыты другие окна программы: ") + names + ".";
        // With one window "оно" already points at it, so only the plural case has to name the
        // focused window.
        if (focused is not null) warning += several ? " Клавиши сейчас принимает оно." : " Клавиши сейчас принимает " + focused.Named + ".";
        warning += several
            ? " В снимке и описании этого окна его нет: показывается только запрошенное окно."
            : " В снимке и описании этого окна их нет: показывается только запрошенное окно.";
        // The advice points at the window holding the keys, or else at the first in list order,
        // which is the same choice Opened makes.
        return warning + " Щелчок в закрытой области попадёт в окно поверх. Сначала разберитесь с ним: "
            + (focused ?? first).Advice;
    }

    /// <summary>
    ///     What is said where a press has left a window open above the one that was handled: the one holding the
    ///     keys, or else the first. "" when there are none.
    /// </summary>
    internal static string Opened(IReadOnlyList<WindowAbove> windows)
    {
        if (windows.Count == 0) return "";
        // This picks the same window Warning would advise on, so both messages send the assistant
        // to one place.
        var holder = windows.FirstOrDefault(static window => window.HasFocus) ?? windows[0];
        return "После действия поверх окна открылось другое окно программы — " + holder.Named
            + ". Дальше работайте с ним: " + holder.Advice;
    }
}

/// <summary>A window's name plate, as screen_describe sets it down for the one it was asked about.</summary>
public sealed record WindowHeader(
    WindowRef Ref,
    string Title,
    string ApplicationName,
    string BundleId,
    ScreenSize Size)
{
    private readonly ValueList<WindowAbove> above = [];

    /// <summary>
    ///     Any window open above this one — drawn over what follows, but on screen. Empty where nothing is open above it.
    /// </summary>
    public IReadOnlyList<WindowAbove> Above
    {
        get => above;
        init => above = ValueList.From(value);
    }

    /// <summary>The header as a screen_describe result set it: the window id, the title, the app and its bundle id, how big it is.</summary>
    internal JsonObject Fields
    {
        get
        {
            var fields = new JsonObject
            {
                ["window"] = Ref.Text,
                ["title"] = Title,
                ["app"] = ApplicationName,
                ["bundle_id"] = BundleId,
                ["width"] = ScreenMath.Rounded(Size.Width),
                ["height"] = ScreenMath.Rounded(Size.Height)
            };
            // Windows open over this one's span are listed, with the warning, only where there are any.
            if (Above.Count > 0)
            {
                // The cast makes ToArray produce JsonNode?[] for the JsonArray constructor.
                fields["windows_above"] = new JsonArray(Above.Select(static window => (JsonNode?)new JsonObject
                {
                    ["window"] = window.Ref.Text,
                    ["title"] = window.Title,
                    ["covers"] = ScreenJson.Box(window.Area),
                    ["has_focus"] = window.HasFocus
                }).ToArray());
                // This sits inside the Count check, so Warning's "" for an empty list never
                // reaches the result.
                fields["warning"] = WindowAbove.Warning(Above);
            }
            return fields;
        }
    }
}

/// <summary>The outline screen_describe returns — header and a text block where one exists.</summary>
public sealed record DescribeResult(
    WindowHeader Window,
    DescribeScope Scope,
    string Outline,
    int Shown,
    int Total,
    bool Truncated,
    string? Note = null);

/// <summary>One window's picture, rendered.</summary>
public sealed class SnapshotImage(byte[] data, string mime, ScreenSize pixelSize) : IEquatable<SnapshotImage>
{
    public byte[] Data { get; } = data;
    public string Mime { get; } = mime;
    public ScreenSize PixelSize { get; } = pixelSize;

    /// <summary>
    /// The bytes are compared, not the array references, so two renders with the same pixels, mime
    /// and size are equal.
    /// </summary>
    public bool Equals(SnapshotImage? other) =>
        other is not null && Mime == other.Mime && PixelSize == other.PixelSize && Data.AsSpan().SequenceEqual(other.Data);

    public override bool Equals(object? obj) => Equals(obj as SnapshotImage);

    /// <summary>
    /// Equal images always have equal byte lengths, so hashing the length agrees with Equals
    /// without reading the whole buffer.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Mime, PixelSize, Data.Length);
}

/// <summary>One inscription read off the screen, and where it rests — the capture's picture frame.</summary>
public sealed record TextLine(string Text, ScreenRect Box);

/// <summary>perform("screen_apps"): the applications holding windows, screen_permissions where nothing can be read.</summary>
public sealed record AppsResult
{
    private readonly ValueList<AppInfo> apps = [];

    public AppsResult(
        IReadOnlyList<AppInfo> apps,
        PermissionSummary permissions,
        ControlPhase control,
        bool truncated,
        EveryProgram? everyProgram = null)
    {
        // The constructor goes through ValueList.From just as the Apps init accessor does, so both
        // ways of setting the list store it the same way.
        this.apps = ValueList.From(apps);
        Permissions = permissions;
        Control = control;
        Truncated = truncated;
        EveryProgram = everyProgram;
    }

    public IReadOnlyList<AppInfo> Apps
    {
        get => apps;
        init => apps = ValueList.From(value);
    }

    public PermissionSummary Permissions { get; init; }

    public ControlPhase Control { get; init; }

    public bool Truncated { get; init; }

    public EveryProgram? EveryProgram { get; init; }
}
