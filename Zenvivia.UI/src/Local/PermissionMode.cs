namespace Zenvivia.UI.Local;

/// <summary>Режим разрешений в чате и настройках; числа совпадают с <see cref="FolderMode"/>.</summary>
public enum PermissionMode { Plan, Ask, AutoEdit, Sandbox, Full }
