/*
 * Holds one day's date and its meetings under an identifier.
 */
namespace Zenvivia.Core.Transcriber;

public sealed record MeetingDay(string Id, DateTimeOffset Date, ValueArray<Meeting> Meetings);
