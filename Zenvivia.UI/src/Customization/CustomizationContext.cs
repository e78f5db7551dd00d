using Avalonia.Controls;
using Avalonia.Input.Platform;
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// What the section's models share: the services, the user's access and flags, the one notice
/// slot, the clock, and the window's browser and clipboard.
/// </summary>
internal sealed class CustomizationContext(
    CustomizationServices services,
    FeatureAccess? access = null,
    FeatureFlags? flags = null,
    string? currentUserId = null) : Observable
{
    public CustomizationServices Services { get; } = services;

    public FeatureAccess Access
    {
        get;
        set => Set(ref field, value);
    } = access ?? FeatureAccess.None;

    public FeatureFlags Flags
    {
        get;
        set => Set(ref field, value);
    } = flags ?? FeatureFlags.None;

    public string? CurrentUserId
    {
        get;
        set => Set(ref field, value);
    } = currentUserId;

    /// <summary>The window the section is shown in (set by the section view); the browser and the
    /// clipboard go through it.</summary>
    public TopLevel? Window { get; set; }

    /// <summary>The one notice shown above the tabs; the latest replaces the previous.</summary>
    public Notice? Notice
    {
        get;
        set => Set(ref field, value);
    }

    public void Notify(KitTone tone, string title, string? detail = null) => Notice = new Notice(tone, title, detail);

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.Now;

    public Func<TimeSpan, CancellationToken, Task> Sleep { get; init; } = Task.Delay;

    /// <summary>Opens the address in the browser; false when there is no window to open it from.</summary>
    public bool OpenUrl(Uri url)
    {
        if (Window?.Launcher is not { } launcher) return false;
        _ = launcher.LaunchUriAsync(url);
        return true;
    }

    public void CopyText(string text)
    {
        if (Window?.Clipboard is { } clipboard) _ = clipboard.SetTextAsync(text);
    }

    /// <summary>A feature is allowed unless the access decisions turn it off.</summary>
    public bool IsFeatureAllowed(string key) =>
        !Access.Features.TryGetValue(key, out var decision) || decision.Effective;

    /// <summary>A feature is enabled only when the access decisions switch it on.</summary>
    public bool IsFeatureEnabled(string key) => Access.IsFeatureAvailable(key);

    /// <summary>An action is permitted unless the access decisions refuse it.</summary>
    public bool IsPermitted(string key) =>
        !Access.Permissions.TryGetValue(key, out var decision) || decision.Effective;
}
