/*
 * Shows a meeting recording in whichever form detail.Recording calls for: a load button, a loader,
 * a failure notice with retry, or the playback controls. Render rebuilds content only when the
 * state differs from the last one shown. It also passes each new seek request to the player once.
 * The player is created on the first Ready state and reused for later recordings. Its Changed
 * event drives ShowPlayback, and it is disposed when the bar leaves the visual tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal sealed class RecordingPlayerBar : ContentControl
{
    readonly TranscriberModel model;
    readonly MeetingDetailModel detail;
    readonly IconButton toggle = new();
    readonly TextBlock current = Ui.Mono("00:00", "Text");
    readonly TextBlock total = Ui.Mono("00:00", "TextSecondary");
    readonly SeekBar bar = new();
    readonly Control controls;
    IRecordingPlayer? player;
    /// <summary>
    /// Reset to null when hidden or detached, so the next Render rebuilds the content and reloads a
    /// ready recording.
    /// </summary>
    RecordingState? shownState;
    /// <summary>
    /// Cleared on every load, so a seek request that is still pending plays again against the newly
    /// loaded recording.
    /// </summary>
    SeekRequest? playedRequest;

    protected override Type StyleKeyOverride => typeof(ContentControl);

    public RecordingPlayerBar(TranscriberModel model, MeetingDetailModel detail)
    {
        this.model = model;
        this.detail = detail;
        AutomationProperties.SetName(this, "Запись встречи");
        toggle.Click += (_, _) => player?.Toggle();
        bar.Scrubbed = seconds => player?.Scrub(seconds);
        controls = bar.With(margin: new(12, 0)).Dock(Ui.Row(12, toggle, current), total);
        // Called here with no player, this sets the idle icon, zero times and an empty bar.
        ShowPlayback();
    }

    internal IRecordingPlayer? Player => player;

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        Release();
        shownState = null;
        playedRequest = null;
        base.OnDetachedFromVisualTree(e);
    }

    public void Render()
    {
        RecordingState state = detail.Recording;
        // Hiding stops playback but keeps the player, and clearing shownState forces a reload once
        // the bar is visible again.
        if (!IsVisible) {
            player?.Stop();
            shownState = null;
            return;
        }

        if (!Equals(state, shownState)) {
            shownState = state;
            switch (state) {
                case RecordingState.Ready ready:
                    player ??= Create();
                    player.Load(ready.Path);
                    Content = controls;
                    playedRequest = null;
                    break;
                case RecordingState.Loading:
                    player?.Stop();
                    Content = Ui.Row(12, new BrandLoader { IsLarge = false },
                        Ui.Text("Загрузка записи встречи", "label", "TextSecondary", false));
                    break;
                case RecordingState.Failed failed:
                    player?.Stop();
                    Content = Ui.InlineNotice(failed.Message, MeetingTone.Danger,
                        Ui.Button("Повторить", "secondary", detail.RetryRecordingAsync));
                    break;
                default:
                    player?.Stop();
                    Button load = Ui.Button("Загрузить аудио для прослушивания", "secondary", detail.LoadRecordingAsync);
                    load.HorizontalAlignment = HorizontalAlignment.Left;
                    Content = load;
                    break;
            }
        }

        // Seek requests are applied only in the Ready state, and each distinct request is applied
        // once.
        if (state is RecordingState.Ready && detail.SeekRequest is { } request && request != playedRequest) {
            playedRequest = request;
            player?.PlayFrom(request.Seconds);
        }
    }

    IRecordingPlayer Create()
    {
        IRecordingPlayer player = model.Environment.MakePlayer();
        player.Changed += ShowPlayback;
        return player;
    }

    void Release()
    {
        if (player is null) return;
        // Unsubscribing before disposal keeps ShowPlayback from running against a released player.
        player.Changed -= ShowPlayback;
        player.Stop();
        player.Dispose();
        player = null;
    }

    void ShowPlayback()
    {
        bool isPlaying = player?.IsPlaying == true;
        toggle.Symbol = isPlaying
            ? "M8 5v14 M16 5v14"
            : "M7 4.5l12 7.5-12 7.5z";
        toggle.Help = isPlaying ? "Пауза" : "Воспроизвести";
        // The 0.1 floor keeps the bar's maximum positive before anything loads, and the total
        // label still shows the raw duration.
        double duration = Math.Max(player?.Duration ?? 0, 0.1);
        bar.Maximum = duration;
        bar.Value = Math.Min(player?.CurrentTime ?? 0, duration);
        current.Text = MeetingDateFormat.TranscriptTime(player?.CurrentTime ?? 0);
        total.Text = MeetingDateFormat.TranscriptTime(player?.Duration ?? 0);
    }
}
