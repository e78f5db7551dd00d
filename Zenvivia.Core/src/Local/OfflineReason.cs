namespace Zenvivia.Core.Local;

/// <summary>Why the device link is offline.</summary>
public enum OfflineReason { Unreachable, ServerError, Replaced }
