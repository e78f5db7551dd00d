namespace Zenvivia.UI.Local;

/// <summary>Состояние устройства сети.</summary>
public enum DeviceState { Offline, Online, Busy, NeedsAttention }
