namespace Zenvivia.Core.Transcriber;

/// <summary>Встречи, записи бота, расшифровки и саммари.</summary>
public interface IMeetingsService
{
    Task<IReadOnlyList<Meeting>> ListAsync(MeetingScope scope, CancellationToken cancellation = default);
    Task<Meeting> MeetingAsync(string id, CancellationToken cancellation = default);
    Task<MeetingCreateResult> CreateAsync(MeetingDraft draft, CancellationToken cancellation = default);
    Task<Meeting> RenameAsync(string id, string title, CancellationToken cancellation = default);
    Task<Meeting> EditScheduleAsync(string id, string title, string telemostUrl, DateTimeOffset scheduledFor, CancellationToken cancellation = default);
    Task DeleteAsync(string id, CancellationToken cancellation = default);
    Task<Meeting> CancelAsync(string id, CancellationToken cancellation = default);
    Task<Meeting> StopAsync(string id, CancellationToken cancellation = default);
    Task<Meeting> RetryPublishAsync(string id, CancellationToken cancellation = default);
    Task<Meeting> MatchParticipantAsync(string meetingId, string participantId, string userId, CancellationToken cancellation = default);
    Task<Meeting> NameSpeakerAsync(string meetingId, string speakerId, SpeakerNameSelection selection, CancellationToken cancellation = default);
    Task<Meeting> SetParticipantRoleAsync(string meetingId, string participantId, string role, CancellationToken cancellation = default);
    Task<Meeting> SetRagTargetAsync(string meetingId, string collectionId, CancellationToken cancellation = default);
    Task<IReadOnlyList<MeetingAccessRequest>> AccessRequestsAsync(CancellationToken cancellation = default);
    Task<IReadOnlyList<MeetingAccessRequest>> IncomingAccessRequestsAsync(CancellationToken cancellation = default);
    Task<Meeting> DecideAccessAsync(string meetingId, string userId, bool approve, CancellationToken cancellation = default);
    Task<IReadOnlyList<RagCollectionOption>> RagCollectionsAsync(CancellationToken cancellation = default);
    Task<IReadOnlyList<MeetingSeries>> SeriesAsync(CancellationToken cancellation = default);
    Task CancelSeriesAsync(string id, CancellationToken cancellation = default);
    Task CancelSeriesOfMeetingAsync(string meetingId, CancellationToken cancellation = default);
    Task<IReadOnlyList<DirectoryUser>> DirectoryAsync(CancellationToken cancellation = default);
    Task<IReadOnlyList<DirectoryUser>> ReaderDirectoryAsync(string meetingId, CancellationToken cancellation = default);
    Task<Meeting> GrantReaderAsync(string meetingId, string userId, CancellationToken cancellation = default);
    Task<Meeting> RevokeReaderAsync(string meetingId, string userId, CancellationToken cancellation = default);
    Task<MeetingSummary> SummaryAsync(string meetingId, CancellationToken cancellation = default);
    Task<IReadOnlyList<MeetingSummaryModel>> SummaryModelsAsync(string meetingId, CancellationToken cancellation = default);
    Task<SummaryStatus> GenerateSummaryAsync(string meetingId, bool regenerate, SummaryModelChoice model, CancellationToken cancellation = default);
    Task<MeetingSummary> EditSummaryAsync(string meetingId, string text, long expectedUpdatedAt, CancellationToken cancellation = default);
    Task<byte[]> ExportAsync(string meetingId, MeetingExportFormat format, MeetingExportKind kind, CancellationToken cancellation = default);
    Task<byte[]> RecordingAsync(string meetingId, CancellationToken cancellation = default);
}
