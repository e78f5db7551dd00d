using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Вкладка «Этот компьютер»: запуск при входе и поведение при закрытии.</summary>
public partial class ThisComputerSettings : UserControl
{
    public ThisComputerSettings()
    {
        InitializeComponent();
        LaunchSwitch.Toggled += (_, isOn) =>
        {
            // Without a SettingsTabsModel whose General is set, flipping the switch changes no
            // setting.
            if (DataContext is SettingsTabsModel tabs && tabs.General is { } general)
                general.LaunchesAtLogin = isOn;
        };
    }
}
