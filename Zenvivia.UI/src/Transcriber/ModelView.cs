/*
 * A base view that redraws itself from TranscriberModel while it sits in the visual tree. It
 * renders and subscribes to Changed on attach, and unsubscribes on detach. Bursts of change events
 * collapse into one posted UI-thread render, which is skipped if the view was detached in the
 * meantime and keeps focus otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Zenvivia.UI.Transcriber;

internal abstract class ModelView: UserControl {
    private bool isPending;
    private bool isLive;

    protected abstract void Render();

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        isLive = true;
        Model.Changed += Schedule;
        Render();
        OnShown();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        isLive = false; Model.Changed -= Schedule; OnHidden(); base.OnDetachedFromVisualTree(e);
    }

    protected ModelView(TranscriberModel model) {
        Model = model;
    }

    protected TranscriberModel Model { get; }

    private void Schedule() {
        // A render is already queued, so further change events before it runs are absorbed. The
        // flag is cleared inside the callback.
        if (isPending) return;
        isPending = true;
        Dispatcher.UIThread.Post(() => {
            isPending = false;
            if (isLive) Ui.KeepingFocus(this, Render);
        });
    }

    protected virtual void OnShown() { }
    protected virtual void OnHidden() { }
}
