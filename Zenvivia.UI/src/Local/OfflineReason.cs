namespace Zenvivia.UI.Local;

/// <summary>Почему связь с сервером прервана.</summary>
public enum OfflineReason { Unreachable, ServerError, Replaced }
