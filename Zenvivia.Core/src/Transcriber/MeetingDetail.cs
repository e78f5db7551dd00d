namespace Zenvivia.Core.Transcriber;

/// <summary>Business facade contracts for the Theater/Transcriber/CalendarPage.razor detail modal.</summary>
public readonly record struct MeetingPermissions(bool CanManage, bool CanDelete);

/// <summary>Stable participant choice for EventModal.razor.</summary>
public sealed record ParticipantOption(string Id, string Label);
