namespace Zenvivia.UI.Local;

/// <summary>Режим папки, как его хранит движок; порядок — лестница самостоятельности.</summary>
public enum FolderMode { Plan, Ask, AutoEdit, Sandbox, Full }
