using Zenvivia.Core.Chat;
using Zenvivia.UI.Design;
using Zenvivia.UI.Local;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.Settings.Tabs;

/// <summary>
/// Что нужно, чтобы нарисовать всю вкладку настроек. Значение, а не объект: на каждое изменение
/// владелец собирает новое состояние сам, а сравнение двух состояний идёт по всем полям, списки
/// тоже сравниваются по содержимому.
/// </summary>
public sealed record SettingsState
{
	/// <summary>
	/// These fields are always wrapped values and are never the raw lists passed in. The content
	/// comparison described above relies on that.
	/// </summary>
	private readonly ValueList<FolderRow> folders;
	private readonly ValueList<RuleRow> rules;
	private readonly ValueList<JournalRow> journal;
	private readonly ValueList<PermissionMode> availableModes;

	/// <summary>
	/// The owner must always set Account. A default-constructed state leaves it null even though
	/// the type says otherwise.
	/// </summary>
	public AccountSummary Account { get; init; } = null!;
	public string ServerAddress { get; init; } = "";
	public bool LaunchesAtLogin { get; init; }
	public DeviceSummary? Device { get; init; }
	public IReadOnlyList<FolderRow> Folders
	{
		get => folders;
		// The init accessor wraps whatever list it is given, so lists set through an object
		// initializer are compared by content too.
		init => folders = ValueList.From(value);
	}
	public FolderRow? DefaultFolder { get; init; }
	public bool AllowsChatCommands { get; init; }
	public IReadOnlyList<RuleRow> Rules
	{
		get => rules;
		init => rules = ValueList.From(value);
	}
	public IReadOnlyList<JournalRow> Journal
	{
		get => journal;
		init => journal = ValueList.From(value);
	}
	public IReadOnlyList<PermissionMode> AvailableModes
	{
		get => availableModes;
		init => availableModes = ValueList.From(value);
	}
	/// <summary>
	/// Local work counts as allowed unless the owner says otherwise.
	/// </summary>
	public bool IsLocalWorkAllowed { get; init; } = true;
	public SettingsRoute? Route { get; init; }
	public string License { get; init; } = "";

	public SettingsState()
	{
		folders = ValueList.Create<FolderRow>([]);
		rules = ValueList.Create<RuleRow>([]);
		journal = ValueList.Create<JournalRow>([]);
		// Lists start empty. The modes start as the full set, so a state that never sets
		// AvailableModes offers every mode.
		availableModes = ValueList.From(PermissionModes.All);
	}
}

/// <summary>Что у вкладки настроек «кнопки»: вход, переходы и записи.</summary>
public sealed class SettingsActions
{
	/// <summary>
	/// Each action defaults to an empty delegate, so one the owner leaves unset does nothing
	/// instead of throwing.
	/// </summary>
	public Action SignOut { get; init; } = delegate { };
	public Action<bool> SetLaunchesAtLogin { get; init; } = delegate { };
	public Action AddFolder { get; init; } = delegate { };
	public Action<FolderRow> RemoveFolder { get; init; } = delegate { };
	public Action<FolderRow, PermissionMode> SetMode { get; init; } = delegate { };
	public Action<FolderRow, bool> SetNetworkAllowed { get; init; } = delegate { };
	public Action<RuleRow> RemoveRule { get; init; } = delegate { };
	public Action RevealJournal { get; init; } = delegate { };
}

/// <summary>
/// Одна вкладка: пункт бокового меню окна настроек. Выбранный пункт отмечен
/// <see cref="IsSelected"/>; выбор уходит владельцу через <see cref="SelectCommand"/>.
/// </summary>
public sealed class SettingsTabItem : Observable
{
	private bool isSelected;

	public SettingsTabItem(SettingsTab tab, string iconData, Action<SettingsTab> select)
	{
		Tab = tab;
		IconData = iconData;
		// Selecting only reports the tab to the owner. IsSelected is left as is until the owner
		// sets it.
		SelectCommand = new Command(() => select(tab));
	}

	public SettingsTab Tab { get; }
	public string Title => SettingsTabs.Title(Tab);
	public string IconData { get; }
	public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
	public Command SelectCommand { get; }
}
