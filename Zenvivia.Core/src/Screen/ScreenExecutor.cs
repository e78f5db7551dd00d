using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvivia.Core.Screen;

/// <summary>
/// All the system services the executor uses, kept together in one value.
/// </summary>
public sealed record ScreenSystems(
    IApplicationSystem Applications,
    IWindowSystem Windows,
    IAccessibilitySystem Accessibility,
    IWindowCaptureSystem Capture,
    ITextRecognitionSystem Recognition,
    IInputSystem Input,
    IAppCommandSystem Commands,
    IPermissionSystem Permissions,
    IClipboardSystem Clipboard,
    IScreenshotDeliverySystem Screenshots);

/// <summary>
/// Every default applies per instance, and a with-expression can override single settings.
/// </summary>
public sealed record ScreenExecutorConfiguration
{
    public ScreenLimits Limits { get; init; } = ScreenLimits.Standard;
    /// <summary>
    /// By default this is the id of the process that creates the configuration.
    /// </summary>
    public int OwnProcessId { get; init; } = Environment.ProcessId;

    // Leaf of the image-file guardrail (S03.PT02.SS01.AC02).
    public string HomePath { get; init; } =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// With the defaults this is twice PauseWait: 10 against 5 minutes.
    /// </summary>
    public TimeSpan ApprovalLifetime { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a call keeps its own budget while waiting on that approval:
    /// the first five minutes of a wait do not count against its deadline
    /// (S03.PT03.SS02.AC02).
    /// </summary>
    public TimeSpan PauseWait { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan Settle { get; init; } = TimeSpan.FromMilliseconds(250);

    public TimeSpan ActivationWait { get; init; } = TimeSpan.FromSeconds(4);

    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan LookFreshness { get; init; } = TimeSpan.FromMinutes(2);

    public bool ConfirmUnidentifiedPoint { get; init; } = true;

    /// <summary>
    /// The assistant's own program as screen_apps names programs: windows whose title starts with it are not listed.
    /// </summary>
    public string BundleId { get; init; } = ApplicationFolders.BundleId(Environment.ProcessPath) ?? "zenvivia";
}
