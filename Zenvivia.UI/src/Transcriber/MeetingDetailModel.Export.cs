/*
 * Exports the transcript or summary, or downloads the recording, and hands the bytes to the host's
 * optional save hook. Both operations run under the owner's "export" busy key, so IsExporting
 * covers either one. Text exports are built locally from the meeting, while PDF and DOCX come from
 * the meetings service. Seed writes every piece of state directly for design-time use, then
 * rebuilds the document and notifies the owner.
 */
using Zenvivia.Core;
using Zenvivia.Core.Transcriber;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Zenvivia.UI.Transcriber;

public sealed partial class MeetingDetailModel
{
    public bool CanExportSummary => summary?.HasText == true;
    public bool IsExporting => IsBusy("export");

    /// <summary>Default file name without extension: the transcript's own name when there is one.</summary>
    public string ExportBaseName
    {
        get
        {
            // With no meeting loaded, the generic fallback name is used.
            if (meeting is null) return "Встреча";
            // A transcript file name wins over the title. For example, "call.vtt" gives the stem
            // "call", which TranscriberText.FileName then turns into the base name, with the
            // fallback name for an empty result.
            return string.IsNullOrEmpty(meeting.TranscriptFileName)
                ? TranscriberText.FileName(meeting.Title, "Встреча")
                : TranscriberText.FileName(Path.GetFileNameWithoutExtension(meeting.TranscriptFileName), "Встреча");
        }
    }

    public async Task ExportAsync(MeetingExportFormat format, MeetingExportKind kind)
    {
        if (meeting is not { } exported) return;
        await owner.PerformAsync("export", "Не удалось скачать файл", async () =>
        {
            // For example, a Summary export as Pdf gives the base name plus the summary suffix and
            // ".pdf", while a Transcript export as Txt gives the base name plus ".txt".
            var suffix = kind == MeetingExportKind.Summary ? "-саммари" : "";
            var name = ExportBaseName + suffix + "." + format.ToString().ToLowerInvariant();
            // Txt is encoded locally as UTF-8. Pdf is requested from the service, and any other
            // format value falls through to a Docx request.
            byte[] data = format switch
            {
                MeetingExportFormat.Txt => Encoding.UTF8.GetBytes(kind == MeetingExportKind.Summary
                    ? summary?.Text ?? ""
                    : TranscriptParser.PlainText(exported, TranscriptParser.Document(exported, []))),
                MeetingExportFormat.Pdf => await Meetings.ExportAsync(MeetingId, MeetingExportFormat.Pdf, kind, Lifetime),
                _ => await Meetings.ExportAsync(MeetingId, MeetingExportFormat.Docx, kind, Lifetime)
            };
            await SaveAsync(data, name);
        });
    }

    public async Task DownloadRecordingAsync()
    {
        if (meeting is not { } exported || !HasRecording) return;
        await owner.PerformAsync("export", "Не удалось скачать запись. Попробуйте ещё раз", async () =>
        {
            var audio = await Meetings.RecordingAsync(MeetingId, Lifetime);
            await SaveAsync(audio, TranscriberText.FileName(exported.Title, "Встреча") + "." + RecordingAudio.FileExtension(audio));
        });
    }

    async Task SaveAsync(byte[] data, string name)
    {
        // When the environment offers no SaveFile hook, nothing is written and no error is raised.
        if (owner.Environment.SaveFile is { } save) await save(data, name);
    }

    /// <summary>Design-time seed. Belongs to no runtime path.</summary>
    internal void Seed(Meeting meeting, LoadPhase? phase = null, MeetingSummary? summary = null,
        IEnumerable<MeetingSummaryModel>? summaryModels = null, RecordingState? recording = null,
        IEnumerable<DirectoryUser>? readerDirectory = null)
    {
        this.meeting = meeting;
        this.phase = phase ?? LoadPhase.Loaded;
        this.summary = summary;
        // A seed without a summary leaves the summary phase Idle rather than Loaded.
        summaryPhase = summary is null ? LoadPhase.Idle : LoadPhase.Loaded;
        this.summaryModels = ValueArray.ToValueArray(summaryModels ?? []);
        summaryModelsPhase = LoadPhase.Loaded;
        this.recording = recording ?? new RecordingState.Idle();
        this.readerDirectory = ValueArray.ToValueArray(readerDirectory ?? []);
        readerDirectoryPhase = LoadPhase.Loaded;
        RebuildDocument();
        owner.Touch();
    }
}
