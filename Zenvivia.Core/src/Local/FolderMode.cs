namespace Zenvivia.Core.Local;

/// <summary>How much a folder lets the model do without asking; the order is the autonomy ladder.</summary>
public enum FolderMode { Plan, Ask, AutoEdit, Sandbox, Full }
