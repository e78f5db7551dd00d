using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.QuickInput;

/// <summary>
/// The floating Text Input Palette: a frameless transparent window with the shadow drawn INSIDE
/// its bounds, shown and hidden — never constructed and destroyed. Build it at startup and leave
/// it alone; Show after Close orphans it.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately <em>not</em> modal and <em>not</em> an overlay. <c>ShowDialogAsync</c> needs an
/// owner; a pseudo-modal planted over the editor would block exactly the GUI interactions the
/// palette sits there to serve — Preview refreshing, tab switching. Submit lives in the
/// model; the window trigger sits one layer above it, here.
/// </para>
/// <para>
/// Pre-creating is cheap because, unlike the Tasks popup, this window has no snapshot of anything
/// that goes stale: it owns no editor and no file list, only an optional selection string and
/// picked files, and both are always overwritten by <see cref="Toggle"/> or
/// <see cref="Present"/> before the window can be seen. `Model.Selection = null` therefore really
/// means “this invocation had no selection” — because every invocation says what it had.
/// </para>
/// <para>
/// And the invariant the machinery exists for: there is <em>no</em> <c>Owner = editorHost</c>
/// here. An owned window raising its owner would bring the editor along, and raising it is the
/// interruption the palette exists to avoid.
/// </para>
/// </remarks>
public sealed class QuickInputWindow : Window
{
    /// <summary>The shadow margin the view's box is inset by; see the view for why it is padding.</summary>
    private const double Shadow = 40;

    /// <summary>
    /// Kept so Present can move focus into the input once the window is up.
    /// </summary>
    private readonly QuickInputView view;

    public QuickInputWindow(
        QuickInputViewModel model,
        IReadOnlyList<MessageAttachment> allModels,
        string selectedModel,
        string selectedEffort,
        IReadOnlyList<SkillSuggestion>? skills = null,
        IReadOnlyList<AgentSuggestion>? subagents = null,
        IEnumerable<string>? agentModes = null,
        string selectedAgentMode = "")
    {
        // Assigned before the view is bound below, because that binding reads Model.
        Model = model;

        // The BODY's extent, not the window's: the box is inset by the shadow margin, so Width and
        // Height 56 would clip the input to nothing.
        Width = QuickInputView.BodyWidth + Shadow * 2;
        // Expanded MinHeight: centering and wheel-out both anchor on the bottom edge at this
        // height, so a window that was 56 would rise only 4 px on expand and the primary action
        // would move. The collapsed body sits inside the floor, bottom-anchored.
        Height = QuickInputView.ExpandedHeight;

        // A Shadow margin on every side: with Width = BodyWidth + 2 × Shadow, the body gets
        // exactly BodyWidth, and the outer 40 DIP is where the shadow is drawn.
        view = new QuickInputView
        {
            Margin = new(Shadow),
            ModelAttachments = allModels,
            SelectedModel = selectedModel,
            SelectedEffort = selectedEffort,
            Skills = skills ?? [],
            Subagents = subagents ?? [],
            AgentModes = agentModes ?? [],
            SelectedAgentMode = selectedAgentMode,
        };

        Content = view;
        // One model, two presentations. Every disclosed field above exists because this binding
        // resolves — and passing the model in gives the chip rail the only thing it had to guess:
        // that Model.Attachments is the Files the user can remove.
        view.Bind(Model);

        // The app's own system. An Allow button must not be a different colour than every other
        // blue in the product just because that product is a palette.
        RequestedThemeVariant = ThemeVariant.Dark;

        CanResize = false;
        // Small and nameless to a window manager, or the thing asks for a frame and shadow of its
        // own on a platform that honours them.
        ShowInTaskbar = false;
        // No system frame and a transparent surface, so the only visible edges are the body and
        // the shadow painted in the margin around it.
        WindowDecorations = WindowDecorations.None;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        // Takes keyboard focus when shown, so typing can start without a click.
        ShowActivated = true;

        // Escape hides and leaves the draft in the model, so a mis-triggered palette costs one
        // keystroke and nothing is lost.
        view.Dismissed += (_, _) => Hide();
    }

    public QuickInputViewModel Model { get; }

    /// <summary>
    /// Re-themes the floating surface. Transparent chrome still broadcasts XAML resources to the
    /// whole window tree, so this must be set before first Show.
    /// </summary>
    public void Apply(ThemeVariant theme) => RequestedThemeVariant = theme;

    /// <summary>
    /// The trigger. Shown this way, a second press means <em>no, I want less of this screen</em>,
    /// not <em>again please</em> — which is exactly what an <see cref="KeyboardDevice"/> that still
    /// thinks a key is held would otherwise have the window do.
    /// </summary>
    /// <remarks>
    /// <paramref name="files"/> ride in rather than living on the model, and the same rule that
    /// keeps the selection out of the draft applies: they are the SAME files as the sidebar's
    /// pending rail, captured by reference at trigger time, so a removal there drops the palette's
    /// copy at the next press. Nothing types the paths or reads the text until Enter.
    /// </remarks>
    public void Toggle(
        string? selection = null,
        IReadOnlyList<PickedFile>? files = null)
    {
        // Hiding does not reset anything; only Present does, so the state stays in the model until
        // the next opening.
        if (IsVisible)
        {
            Hide();
            return;
        }

        Present(selection, files);
    }

    /// <summary>
    /// Brings the palette up fresh, each invocation genuinely new: blank draft, the given
    /// selection, focus in the input.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Placement is computed per show, not once in the constructor: the window may not be on a
    /// screen when it is built, and a second monitor can appear between invocations.
    /// </para>
    /// </remarks>
    public void Present(
        string? selection = null,
        IReadOnlyList<PickedFile>? files = null)
    {
        // Reset before Show, so the previous draft never appears on screen.
        Model.Reset(selection, files);
        Show();
        // Placed after Show, so the window belongs to a screen and has bounds to measure.
        Place();
        Activate();

        // After the window is up and active: focusing the TextBox any earlier lands the caret in a
        // field the user still cannot see.
        Dispatcher.UIThread.Post(view.FocusInput, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Centred, in the upper third: input is entered at the same height the box presented at, and
    /// the halo growing downward from there covers empty screen rather than stepping on the line
    /// being worked. Centring the <em>body</em> rather than the window is what keeps the visible
    /// box where it was — see <see cref="QuickInputView.ExpandedHeight"/>.
    /// </summary>
    private void Place()
    {
        Avalonia.Platform.Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // With no screen at all, the window keeps whatever position it already had.
        if (screen is null)
        {
            return;
        }

        // WorkingArea leaves out taskbars and docks and is in physical pixels, the same units as
        // Position.
        var frame = screen.WorkingArea;
        var scale = screen.Scaling;

        // PixelPoint is the screen's PHYSICAL pixels while bounds are DIPs; using bounds directly
        // centres a 56 DIP box at 150% scale and parks it two-thirds off screen.
        var width = Bounds.Width * scale;

        // At scale 1, take a 1920×1080 working area at the origin and a window 720 wide. That
        // gives X = (1920 − 720) / 2 = 600 and Y = 1080 / 3 − 40 = 320. The view's top edge, inset
        // by Shadow, then lands at 360, one third of the way down. The shadow term is scaled as
        // well, and the casts truncate.
        Position = new PixelPoint(
            (int)(frame.X + (frame.Width - width) / 2),
            (int)(frame.Y + frame.Height / 3d - Shadow * scale));
    }
}
