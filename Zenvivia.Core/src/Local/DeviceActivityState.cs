namespace Zenvivia.Core.Local;

/// <summary>What the device reports to the server about itself.</summary>
public enum DeviceActivityState { Online, Busy, Locked }
