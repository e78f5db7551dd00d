/*
 * Holds the detail model's state. Fields are exposed through read-only or Set-backed properties,
 * and Set notifies the owner only when a value changes and the model is open. ActivateAsync runs
 * once from the Idle phase: it fetches the meeting, then loads the summary, models and folders in
 * parallel. RefreshMeetingAsync and Accept merge fresh server data, and a 404 clears the meeting
 * and marks it missing. IsGone is checked after awaits, so a closed model or a disposed owner
 * ignores late results.
 */
using Avalonia.Threading;
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zenvivia.UI.Transcriber;

/// <summary>Detail screen of a meeting: the transcript, the summary, access, attention.</summary>
public sealed partial class MeetingDetailModel
{
    /// <summary>
    /// Serves both as the failure text and as the test that IsMissing uses.
    /// </summary>
    const string MissingMeeting = "Встреча не найдена";
    readonly TranscriberModel owner;

    Meeting? meeting;
    MeetingSummary? summary;
    SummaryDraft? summaryDraft;
    bool isSummaryExpanded;
    string? selectedSummaryModel;
    string? selectedSegmentId;
    MeetingViewMode viewMode;
    bool showsPlayer;
    SeekRequest? seekRequest;
    (bool Set, string? Id) ragDraft;
    string? ragError;
    bool isSavingRag;
    /// <summary>
    /// Generation counter for recording loads, bumped by each load and by Close.
    /// </summary>
    int recordingToken;
    /// <summary>
    /// Once set, Set and RebuildDocument stop notifying the owner, and loads return early through
    /// IsGone.
    /// </summary>
    bool isClosed;
    LoadPhase phase = LoadPhase.Idle;
    MeetingDocument document = MeetingDocument.Empty;
    LoadPhase summaryPhase = LoadPhase.Idle;
    ValueArray<MeetingSummaryModel> summaryModels = [];
    LoadPhase summaryModelsPhase = LoadPhase.Idle;
    string transcriptQuery = "";
    RecordingState recording = new RecordingState.Idle();
    ValueArray<DirectoryUser> readerDirectory = [];
    LoadPhase readerDirectoryPhase = LoadPhase.Idle;

    /// <summary>
    /// A seed shows its document at once, and the phase stays Idle so ActivateAsync still fetches.
    /// </summary>
    internal MeetingDetailModel(string meetingId, TranscriberModel owner, Meeting? seed)
    {
        MeetingId = meetingId;
        this.owner = owner;
        if (seed is not null)
        {
            meeting = seed;
            RebuildDocument();
        }
    }

    IMeetingsService Meetings => owner.Services.Meetings;
    System.Threading.CancellationToken Lifetime => owner.Lifetime;
    bool IsGone => isClosed || owner.IsDisposed;

    void Set<T>(ref T field, T value)
    {
        // Equal values are ignored, so repeated assignments do not trigger redraws.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        if (!isClosed) owner.Touch();
    }

    public string MeetingId { get; }
    public Meeting? Meeting => meeting;
    public LoadPhase Phase => phase;
    public MeetingDocument Document => document;
    public bool ReviewRequested { get; set; }
    public MeetingSummary? Summary => summary;
    public LoadPhase SummaryPhase => summaryPhase;
    public ValueArray<MeetingSummaryModel> SummaryModels => summaryModels;
    public LoadPhase SummaryModelsPhase => summaryModelsPhase;
    public SummaryDraft? SummaryDraft { get => summaryDraft; set => Set(ref summaryDraft, value); }
    public bool IsSummaryExpanded { get => isSummaryExpanded; set => Set(ref isSummaryExpanded, value); }
    public string? SelectedSummaryModel { get => selectedSummaryModel; set => Set(ref selectedSummaryModel, value); }
    public string TranscriptQuery { get => transcriptQuery; set => Set(ref transcriptQuery, value); }
    public string? SelectedSegmentId { get => selectedSegmentId; set => Set(ref selectedSegmentId, value); }
    public MeetingViewMode ViewMode { get => viewMode; set => Set(ref viewMode, value); }
    public bool ShowsPlayer { get => showsPlayer; set => Set(ref showsPlayer, value); }
    public RecordingState Recording => recording;
    public SeekRequest? SeekRequest => seekRequest;
    public ValueArray<DirectoryUser> ReaderDirectory => readerDirectory;
    public LoadPhase ReaderDirectoryPhase => readerDirectoryPhase;
    public bool HasRagDraft => ragDraft.Set;
    public string? RagError => ragError;
    public bool IsSavingRag => isSavingRag;
    public string ActorId => owner.ActorId;
    public bool CanManage => meeting is not null && MeetingRules.Permissions(meeting, ActorId).CanManage;
    public bool CanDelete => meeting is not null && MeetingRules.Permissions(meeting, ActorId).CanDelete;
    public bool IsMasterView => meeting is not null && MeetingRules.IsMasterView(meeting, owner.User?.Role, ActorId);
    /// <summary>
    /// Polling continues for active statuses, for HumanActionRequired and MediaReady, and when the
    /// meeting's CanManage is explicitly false (a null value does not count).
    /// </summary>
    public bool NeedsPolling => meeting is not null
        && (MeetingRules.ActiveStatuses.Contains(meeting.Status)
            || meeting.Status is MeetingStatus.HumanActionRequired or MeetingStatus.MediaReady
            || meeting.CanManage == false);

    public bool HasTranscript => meeting?.HasTranscript == true;
    public bool HasRecording => meeting?.RecordingAvailable == true;
    public bool IsBusy(string key) => owner.IsBusy(key);

    /// <summary>
    /// Covers the three management busy keys, so cancel, stop and series guard each other.
    /// </summary>
    public bool IsManaging => IsBusy("meeting-cancel") || IsBusy("meeting-stop") || IsBusy("meeting-series");

    // MARK: Loading

    public async Task ActivateAsync()
    {
        // Runs only from Idle. A seeded meeting shows as Loaded while the fetch is in flight.
        if (!phase.IsIdle || IsGone) return;
        Set(ref phase, meeting is null ? LoadPhase.Loading : LoadPhase.Loaded);
        await RefreshMeetingAsync(reportingFailure: true);
        // The dependent loads start only if the meeting is present after the fetch.
        if (meeting is null || IsGone) return;
        await Task.WhenAll(
            RefreshSummaryAsync(),
            LoadSummaryModelsAsync(),
            LoadFoldersAsync());
    }

    public async Task ReloadAsync()
    {
        // Resetting to Idle lets ActivateAsync run the full load again.
        Set(ref phase, LoadPhase.Idle);
        await ActivateAsync();
    }

    public async Task RefreshMeetingAsync(bool reportingFailure = false)
    {
        try
        {
            var fresh = await Meetings.MeetingAsync(MeetingId, Lifetime);
            if (IsGone) return;
            // Captured before Accept, so the first appearance of the transcript can be detected.
            var transcriptWasMissing = !HasTranscript;
            Accept(fresh);
            // The owner receives the same fresh meeting for its lists.
            owner.Apply(fresh);
            Set(ref phase, LoadPhase.Loaded);
            // Once the transcript first appears, load the summary that could not be loaded before.
            if (transcriptWasMissing && HasTranscript && summaryPhase.IsIdle)
            {
                await RefreshSummaryAsync();
                await LoadSummaryModelsAsync();
            }
        }
        catch (System.OperationCanceledException) { if (phase.IsLoading) Set(ref phase, LoadPhase.Idle); }
        catch (System.Exception error)
        {
            // A 404 clears the meeting and summary and marks the phase with the missing-meeting
            // text.
            if (IsGone) return;
            if (error is ApiException { Server.Status: 404 })
            {
                Set(ref meeting, null);
                Set(ref summary, null);
                Set(ref phase, LoadPhase.Failed(MissingMeeting));
                return;
            }
            // Other errors are shown only when asked for and nothing is on screen, and otherwise
            // the stale meeting stays visible.
            if (reportingFailure && meeting is null) Set(ref phase, LoadPhase.Failed("Не удалось загрузить встречу"));
        }
    }

    public bool IsMissing => phase.Failure == MissingMeeting;

    /// <summary>Accepts a freshly loaded meeting, rebuilding the transcript only when the server sent something new.</summary>
    internal void Accept(Meeting fresh)
    {
        // Data for another meeting, or an equal meeting, is ignored, so the document is not
        // rebuilt for nothing.
        if (fresh.Id != MeetingId || fresh == meeting) return;
        meeting = fresh;
        // Without a recording, the view falls back to the transcript and the player closes. These
        // fields are written directly, and RebuildDocument then notifies the owner.
        if (!fresh.RecordingAvailable)
        {
            viewMode = MeetingViewMode.Transcript;
            showsPlayer = false;
        }
        RebuildDocument();
    }
}
