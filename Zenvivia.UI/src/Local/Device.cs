namespace Zenvivia.UI.Local;

/// <summary>
/// Состояние устройства сети применительно к интерфейсу: подпись и цвет индикатора для <see cref="DeviceState"/> демона.
/// </summary>
public static class DeviceStates
{
    /// <summary>Подпись состояния, строчными: «на связи», «занят», «нужно внимание», «не на связи».</summary>
    public static string Title(this DeviceState state) => state switch
    {
        DeviceState.Online => "на связи",
        DeviceState.Busy => "занят",
        DeviceState.NeedsAttention => "нужно внимание",
        _ => "не на связи",
    };

    /// <summary>Кружок-индикатор для состояния устройства.</summary>
    public static StatusTone Tone(this DeviceState state) => state switch
    {
        DeviceState.Online => StatusTone.Online,
        DeviceState.Busy => StatusTone.Busy,
        DeviceState.NeedsAttention => StatusTone.Attention,
        _ => StatusTone.Offline,
    };
}

/// <summary>
/// Устройство в списке сети: плитка списка и заголовок открытого устройства.
/// </summary>
public sealed record DeviceSummary(string Id, string Name, DeviceState State, bool IsThisDevice = false)
{
    /// <summary>Подпись состояния с пометкой устройства: у этого компьютера пишется «этот компьютер · на связи».</summary>
    public string Caption => IsThisDevice ? "этот компьютер · " + State.Title() : State.Title();
}
