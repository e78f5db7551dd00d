namespace Zenvivia.Core.Transcriber;

/// <summary>The file an export is written as; TXT is built on the client, PDF and DOCX by the server.</summary>
public enum MeetingExportFormat { Txt, Pdf, Docx }

/// <summary>What an export holds.</summary>
public enum MeetingExportKind { Transcript, Summary }
