namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Вкладки окна настроек, в порядке их показа.</summary>
public enum SettingsTab
{
	General,
	Folders,
	Screen,
	Rules,
	Journal,
}
