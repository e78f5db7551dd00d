/*
 * Keeps the transcript side of the detail model: the parsed document, query filtering, speaker
 * labels and edit targets, segment selection and recording playback, plus the cancel, stop and
 * series actions. recordingToken acts as a generation counter. Each load captures it, and Close or
 * a newer load bumps it, so late results are dropped and their prepared file is deleted. The
 * cancel, stop and series actions share IsManaging so only one runs at a time, and each refreshes
 * the owner's lists after it succeeds.
 */
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zenvivia.UI.Transcriber;

public sealed partial class MeetingDetailModel
{
    /// <summary>
    /// Reparses the meeting against the owner's user directory. It does nothing without a meeting
    /// and skips the owner notification once the model is closed.
    /// </summary>
    internal void RebuildDocument()
    {
        if (meeting is null) return;
        document = TranscriptParser.Document(meeting, owner.Directory);
        if (!isClosed) owner.Touch();
    }

    async Task LoadFoldersAsync()
    {
        // Folders are only requested outside the master view.
        if (!IsMasterView) await owner.LoadRagCollectionsAsync();
    }

    // MARK: Lifetime

    internal void Close()
    {
        // Bumping the token makes any in-flight recording load discard its result. A prepared file
        // is deleted here because no later code would own it.
        isClosed = true;
        recordingToken++;
        if (recording is RecordingState.Ready ready) DeleteQuietly(ready.Path);
        recording = new RecordingState.Idle();
    }

    static void DeleteQuietly(string path)
    {
        // Only IO and access errors are swallowed, and any other exception propagates.
        try { System.IO.File.Delete(path); }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException) { }
    }

    // MARK: Transcript

    /// <summary>The segments the user actually sees: the whole transcript, filtered by the query.</summary>
    public IReadOnlyList<TranscriptSegment> VisibleSegments
    {
        get
        {
            // The query is trimmed and normalized with MeetingRules.Lower, and each segment's
            // SourceText, or its Text when that is null, is normalized the same way and searched
            // with an ordinal comparison.
            var needle = MeetingRules.Lower(transcriptQuery.Trim());
            // An empty query returns the document's own segment list instead of a copy.
            if (needle.Length is 0) return document.Segments;
            var visible = new List<TranscriptSegment>();
            visible.AddRange(document.Segments.Where(segment => MeetingRules.Lower(segment.SourceText ?? segment.Text).Contains(needle, StringComparison.Ordinal)));
            return visible;
        }
    }

    /// <summary>Why the transcript body is empty right now.</summary>
    public string EmptyTranscriptTitle
        => transcriptQuery.Trim(' ', '\t').Length > 0 ? "Реплики не найдены"
        : !HasTranscript ? "Расшифровка пока не готова"
        : "В расшифровке пока нет текста";

    public ParticipantGroups ParticipantGroups => meeting is null
        ? ParticipantGroups.Empty
        : TranscriptParser.GroupParticipants(meeting, document.Speakers);

    public string Label(MeetingSpeaker speaker) => TranscriptParser.Label(speaker, document.Speakers);

    /// <summary>Where a speaker's name can be edited, or null when the user may not manage the meeting or there is nothing to edit.</summary>
    public SpeakerEditTarget? EditTarget(MeetingSpeaker speaker)
    {
        if (meeting is null || !CanManage) return null;
        var target = TranscriptParser.EditTarget(meeting, speaker);
        // An empty target is reported as null, so callers only have to check one case.
        return target.IsEmpty ? null : target;
    }

    public void Select(TranscriptSegment segment)
    {
        SelectedSegmentId = segment.Id;
        // The selection is always recorded. Playback only moves when a recording exists and the
        // segment has a start time.
        if (!HasRecording || segment.StartSeconds is not { } start) return;
        ShowsPlayer = true;
        // The seek starts one second early and is clamped at zero. For example, a start of 12
        // seeks to 11, and a start of 0.4 seeks to 0.
        Seek(Math.Max(0, start - 1));
    }

    public void Seek(double seconds)
    {
        // The serial grows on every call, so seeking to the same second twice still counts as a
        // change for Set and is published.
        Set(ref seekRequest, new SeekRequest(seconds, (seekRequest?.Serial ?? 0) + 1));
        // The first seek on an idle recording starts loading it.
        if (recording is RecordingState.Idle) _ = LoadRecordingAsync();
    }

    // MARK: Recording

    public async Task LoadRecordingAsync()
    {
        // Loads are skipped while one is running, once a file is ready, or after the model is
        // gone. A Failed state is allowed through.
        if (!HasRecording || recording is RecordingState.Loading or RecordingState.Ready || IsGone) return;
        recordingToken++;
        int token = recordingToken;
        Set(ref recording, new RecordingState.Loading());

        try
        {
            var audio = await Meetings.RecordingAsync(MeetingId, Lifetime);
            var file = await owner.Environment.PrepareRecording(audio, Lifetime);
            // A newer load or Close happened while this one awaited, so its file is removed
            // instead of shown.
            if (token != recordingToken) { DeleteQuietly(file); return; }
            Set(ref recording, new RecordingState.Ready(file));
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation returns to Idle only if no newer load has taken over.
            if (token == recordingToken) Set(ref recording, new RecordingState.Idle());
        }
        catch (Exception error)
        {
            if (token != recordingToken) return;
            // An unplayable recording gets a message that points to the download action, and any
            // other error gets a generic retry message.
            var message = error is RecordingAudioException
                ? "Эту запись нельзя прослушать в приложении. Сохраните её на компьютер: «Скачать» → «Аудиозапись»."
                : "Не удалось загрузить аудио. Попробуйте ещё раз.";
            Set(ref recording, new RecordingState.Failed(message));
        }
    }

    public async Task RetryRecordingAsync()
    {
        // A failure is cleared back to Idle before the new attempt starts.
        if (recording is RecordingState.Failed) Set(ref recording, new RecordingState.Idle());
        await LoadRecordingAsync();
    }

    // MARK: Managing attendance

    /// <summary>Cancels the meeting when it has not started; stops the recording bot once it has.</summary>
    public Task CancelMeetingAsync() => ManageAsync("cancel", "Встреча отменена", "Не удалось отменить встречу. Попробуйте ещё раз", () => Meetings.CancelAsync(MeetingId, Lifetime));
    public Task StopBotAsync() => ManageAsync("stop", "Бот отключён, запись уходит в обработку", "Не удалось отключить бота. Попробуйте ещё раз", () => Meetings.StopAsync(MeetingId, Lifetime));

    public async Task CancelSeriesAsync()
    {
        if (IsManaging) return;
        // Runs under its own busy key, which IsManaging includes. The final argument is the
        // success message.
        var done = await owner.PerformAsync("meeting-series", "Не удалось отменить повторы. Попробуйте ещё раз", () => Meetings.CancelSeriesOfMeetingAsync(MeetingId, Lifetime), "Будущие повторы отменены. Текущая запись продолжится.");
        if (!done) return;
        // Marks the series inactive locally before the refreshes, so the change shows at once.
        if (meeting is not null) Set(ref meeting, meeting with { SeriesActive = false });
        await owner.RefreshSeriesAsync();
        await RefreshMeetingAsync();
        await owner.RefreshMeetingsAsync();
    }

    async Task ManageAsync(string key, string success, string failure, Func<Task<Meeting>> work)
    {
        if (IsManaging) return;
        // The updated meeting returned by the service goes to owner.Apply, and the list is
        // refreshed only when the action succeeded.
        if (!await owner.PerformAsync("meeting-" + key, failure, async () => owner.Apply(await work()), success)) return;
        await owner.RefreshMeetingsAsync();
    }

    // MARK: Summary

    public bool ShowsSummary => HasTranscriptText;
    bool HasTranscriptText => !string.IsNullOrWhiteSpace(meeting?.Transcript);
}
