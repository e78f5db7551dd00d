namespace Zenvivia.UI.Search;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

/// <summary>
/// Code-behind — thin by design, with three concerns that belong to the view
/// rather than the model: focus the query box when the overlay opens (so the
/// user can type immediately), route the arrow and Enter keys to the model's
/// public methods, and keep the highlighted row scrolled into view.
/// </summary>
public partial class GlobalSearchView : UserControl
{
    /// <summary>
    /// The model we listen to. Captured at attach time so a later DataContext
    /// change cannot leave a dangling subscription.
    /// </summary>
    private GlobalSearchModel? model;

    public GlobalSearchView()
    {
        InitializeComponent();

        // KeyDown, not KeyUp: the Enter / arrow gestures must not depend on
        // the corresponding key-up actually reaching this control.
        Query.AddHandler(InputElement.KeyDownEvent, OnQueryKeyDown, RoutingStrategies.Tunnel);

        // Any DataContext that is not a GlobalSearchModel attaches null, which only drops the old
        // subscription.
        DataContextChanged += (_, _) => Attach(DataContext as GlobalSearchModel);
    }

    /// <summary>
    /// (Re)bind to a new model — and refocus the query box.
    /// </summary>
    private void Attach(GlobalSearchModel? next)
    {
        if (this.model is not null)
        {
            // Unsubscribe first so a replaced model no longer drives scrolling in this view.
            this.model.PropertyChanged -= OnModelChanged;
        }

        this.model = next;

        if (this.model is null)
        {
            return;
        }

        this.model.PropertyChanged += OnModelChanged;

        // Post with Loaded priority so the control is in the visual tree
        // before focus moves.
        Dispatcher.UIThread.Post(
            () => this.Query.Focus(),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only highlight changes matter; a null HighlightedId leaves the scroll position alone.
        if (e.PropertyName != nameof(GlobalSearchModel.HighlightedId) ||
            this.model?.HighlightedId is not { } id)
        {
            return;
        }

        // Keep the highlighted row in view as the arrows walk the list.
        for (int i = 0; i < this.model.Results.Count; i++)
        {
            if (this.model.Results[i].Entry.Id == id)
            {
                // The container can be null, and then nothing is scrolled for that row.
                this.Rows.ContainerFromIndex(i)?.BringIntoView();
            }
        }
    }

    private void OnQueryKeyDown(object? sender, KeyEventArgs e)
    {
        if (this.model is null)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up:
                this.model.MoveHighlight(-1);
                break;
            case Key.Down:
                this.model.MoveHighlight(1);
                break;
            case Key.Enter:
                this.model.Submit();
                break;
            default:
                // Other keys, including Escape, stay unhandled, so typing reaches the text box and
                // Escape reaches the cancel button.
                return;
        }

        // Marking the arrows and Enter handled in the tunnel phase keeps the text box from also
        // acting on them, such as moving the caret.
        e.Handled = true;
    }

    /// <summary>
    /// A press on the dimmed area dismisses the overlay.
    /// </summary>
    private void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
    {
        // Does nothing when no model is attached.
        this.model?.CloseCommand.Execute(null);
    }

    /// <summary>
    /// A press on the card belongs to the card — stop it here so the backdrop
    /// dismissal does not also fire (both handlers are on the same bubbling
    /// route).
    /// </summary>
    private void OnCardPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }
}
