using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Object-scoped reactive leaves. A watcher is stored on the control, so it lives
/// and dies with it — no class-level registry of producers outlives the UI.
/// Updates arriving while a control is detached are deferred, and re-attaching it
/// catches up. Controls are built once and only have their leaves refreshed here.
/// </summary>
internal static class Reactive
{
    /// <summary>
    /// The watcher list is stored on the control itself, so watchers are reachable only through the
    /// control and are collected with it.
    /// </summary>
    private static readonly AttachedProperty<List<Watcher>?> WatchersProperty =
        AvaloniaProperty.RegisterAttached<Control, List<Watcher>?>("Watchers", typeof(Reactive));

    /// <summary>
    /// Applies the update now, and again after each change the producer announces.
    /// </summary>
    public static T Watch<T>(this T control, INotifyPropertyChanged source, Action<T> update) where T : Control =>
        control.Watch([source], update);

    public static T Visible<T>(this T control, INotifyPropertyChanged source, Func<bool> condition) where T : Control =>
        control.Watch(source, item => item.IsVisible = condition());

    /// <summary>
    /// Liveness of a control whose events are about something else (a field that
    /// must be pressed while a setting reads off, an apply button while the draft
    /// matches the saved theme).
    /// </summary>
    public static T Enabled<T>(this T control, INotifyPropertyChanged source, Func<bool> condition) where T : Control =>
        control.Watch(source, item => item.IsEnabled = condition());

    public static TextBlock Text(this TextBlock block, INotifyPropertyChanged source, Func<string> text) =>
        block.Watch(source, item => item.Text = text());

    /// <summary>
    /// An editor with a live value. A value changed elsewhere is pushed in, but
    /// only while it differs — the editor's own edits are not echoed back, which
    /// would steal the caret.
    /// </summary>
    public static T Text<T>(this T box, INotifyPropertyChanged source, Func<string> read, Action<string> write) where T : TextBox
    {
        // The first value is pushed in before the handler is attached, so the initial fill never
        // causes a write back.
        box.Text = read();
        box.TextChanged += (_, _) =>
        {
            var value = box.Text ?? "";
            // A write happens only when the text differs from what the model reads. A value pushed
            // in from the model therefore causes no write.
            if (value != read()) write(value);
        };
        return box.Watch(source, item =>
        {
            var value = read();
            // Assigning the same text would still reset the caret, so the text is set only when it
            // actually differs.
            if ((item.Text ?? "") != value) item.Text = value;
        });
    }

    public static T Watch<T>(this T control, IReadOnlyList<INotifyPropertyChanged> sources,
        Action<T> update) where T : Control
    {
        // The watcher is held strongly only by the control's list below; the relays hold it
        // weakly.
        var watcher = new Watcher(control, () => update(control));
        var watchers = control.GetValue(WatchersProperty);
        if (watchers == null) control.SetValue(WatchersProperty, watchers = []);
        watchers.Add(watcher);
        foreach (var source in sources) Relay.Connect(source, watcher);
        // The first update runs synchronously, so the control leaves this call already showing
        // current state, not one dispatch later.
        update(control);
        return control;
    }

    /// <summary>
    /// A control's attachment to its window, tracked through its attach and
    /// detach events.
    /// </summary>
    private sealed class Watcher
    {
        private readonly Control control;
        private readonly Action update;
        private bool isAttached, isScheduled, isStale;

        public Watcher(Control control, Action update)
        {
            this.control = control;
            this.update = update;
            // A control built before it is shown starts detached, so changes before it is shown
            // only mark it stale.
            isAttached = TopLevel.GetTopLevel(control) != null;
            control.AttachedToVisualTree += (_, _) =>
            {
                isAttached = true;
                if (!isStale) return;
                isStale = false;
                // The catch-up runs at once on attach rather than through the dispatcher, so a
                // stale control never appears for a frame with old values.
                update();
            };
            control.DetachedFromVisualTree += (_, _) => isAttached = false;
        }

        public void SourceChanged()
        {
            if (!isAttached) { isStale = true; return; }
            if (isScheduled) return;
            // A producer that changes twice before dispatch coalesces into one pass.
            isScheduled = true;
            // The update always runs later on the UI thread, never inside the producer's change
            // notification.
            Dispatcher.UIThread.Post(Flush, DispatcherPriority.Normal);
        }

        private void Flush()
        {
            // Cleared first, so a change raised during the update posts a fresh pass instead of
            // being lost.
            isScheduled = false;
            if (!isAttached) { isStale = true; return; }   // detached in the gap
            update();
        }
    }

    /// <summary>
    /// Subscribes weakly: a producer that outlives its control cannot keep it
    /// alive, and once the control is gone the subscription removes itself on the
    /// producer's next change.
    /// </summary>
    private sealed class Relay
    {
        private readonly WeakReference<Watcher> target;
        private readonly INotifyPropertyChanged source;

        private Relay(INotifyPropertyChanged source, Watcher watcher)
        {
            this.source = source;
            target = new WeakReference<Watcher>(watcher);
        }

        public static void Connect(INotifyPropertyChanged source, Watcher watcher) =>
            source.PropertyChanged += new Relay(source, watcher).Handle;

        private void Handle(object? sender, PropertyChangedEventArgs e)
        {
            // Cleanup depends on the producer changing again. A producer that never changes keeps
            // its small relay, but not the control.
            if (target.TryGetTarget(out var watcher)) watcher.SourceChanged();
            else source.PropertyChanged -= Handle;   // control gone: no leak, no upkeep
        }
    }
}
