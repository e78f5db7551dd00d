using Zenvivia.Core.Chat;

namespace Zenvivia.UI.Local;

/// <summary>
/// Метка переключения экрана — пара `(устройство, исход)`.
/// </summary>
public readonly record struct ScreenTurnMark(string DeviceId, ScreenOffMark Off);
