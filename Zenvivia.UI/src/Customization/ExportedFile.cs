namespace Zenvivia.UI.Customization;

/// <summary>A file produced by an export: its name and its contents.</summary>
internal sealed record ExportedFile(string Name, byte[] Data);
