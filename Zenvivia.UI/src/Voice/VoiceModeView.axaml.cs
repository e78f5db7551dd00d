using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Voice;

/// <summary>
/// The voice surface: a fixed-size sheet with a small header, a breathing orb
/// inside a hairline ring at the center, and a caption (or failure text) beneath
/// it. While typing, a composer field with a send button sits above the bottom
/// row of round buttons (typing, microphone, close). A hidden cancel button
/// binds Escape.
/// </summary>
public partial class VoiceModeView : UserControl
{
    private VoiceModeViewModel? model;

    public VoiceModeView()
    {
        InitializeComponent();
        // Enter submits; handled on the tunnel so the field never sees it as typed text.
        Field.AddHandler(KeyDownEvent, OnFieldKeyDown, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) =>
        {
            // Unhook the previous model first, so a replaced model can no longer move focus into
            // this field.
            if (model is not null) model.FieldFocusRequested -= FocusField;
            // Any other DataContext type leaves model null, which turns off Enter handling and
            // focus requests.
            model = DataContext as VoiceModeViewModel;
            if (model is null) return;
            model.FieldFocusRequested += FocusField;
            // A model that is already typing when attached gets focus now, without waiting for a
            // FieldFocusRequested event.
            if (model.IsTyping) FocusField();
        };
    }

    /// <summary>
    /// Focus, asynchronously: the post waits for Loaded so the field is in the
    /// visual tree when it takes focus.
    /// </summary>
    private void FocusField() =>
        Dispatcher.UIThread.Post(
            () => Field.Focus(NavigationMethod.Unspecified, KeyModifiers.None),
            DispatcherPriority.Loaded);

    private void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || model is null) return;
        // Enter is marked handled even when submit is disabled, so a blocked Enter still does
        // nothing inside the field.
        e.Handled = true;
        if (model.SubmitCommand.CanExecute(null))
            model.SubmitCommand.Execute(null);
    }
}
