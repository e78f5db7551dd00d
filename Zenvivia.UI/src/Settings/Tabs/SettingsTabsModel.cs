using Avalonia.Controls;
using Zenvivia.UI.Design;
using Zenvivia.UI.Local;

namespace Zenvivia.UI.Settings.Tabs;

/// <summary>
/// Окно настроек с вкладками: «Основное» из <see cref="SettingsViewModel"/>, папки, программы,
/// правила и журнал из состояния локальной работы. Владелец присылает новое
/// <see cref="SettingsState"/> на каждое изменение; строки собираются из него заново.
/// </summary>
public sealed class SettingsTabsModel : Observable
{
	private readonly SettingsActions actions;
	private readonly LocalWorkUIActions ui;
	private SettingsState state = new();
	private SettingsTab tab;
	private Control? screenContent;

	public SettingsTabsModel(SettingsState state, SettingsActions actions, LocalWorkUIActions ui, SettingsViewModel general)
	{
		this.actions = actions;
		this.ui = ui;
		General = general;
		Tabs =
		[
			new(SettingsTab.General, "M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z M19.4 15a1.7 1.7 0 0 0 .3 1.8l.1.1a2 2 0 1 1-2.8 2.8l-.1-.1a1.7 1.7 0 0 0-1.8-.3 1.7 1.7 0 0 0-1 1.5V21a2 2 0 1 1-4 0v-.1a1.7 1.7 0 0 0-1.1-1.5 1.7 1.7 0 0 0-1.8.3l-.1.1a2 2 0 1 1-2.8-2.8l.1-.1a1.7 1.7 0 0 0 .3-1.8 1.7 1.7 0 0 0-1.5-1H3a2 2 0 1 1 0-4h.1a1.7 1.7 0 0 0 1.5-1.1 1.7 1.7 0 0 0-.3-1.8l-.1-.1a2 2 0 1 1 2.8-2.8l.1.1a1.7 1.7 0 0 0 1.8.3H9a1.7 1.7 0 0 0 1-1.5V3a2 2 0 1 1 4 0v.1a1.7 1.7 0 0 0 1 1.5 1.7 1.7 0 0 0 1.8-.3l.1-.1a2 2 0 1 1 2.8 2.8l-.1.1a1.7 1.7 0 0 0-.3 1.8V9a1.7 1.7 0 0 0 1.5 1H21a2 2 0 1 1 0 4h-.1a1.7 1.7 0 0 0-1.5 1z", Select),
			new(SettingsTab.Folders, "M20 20a2 2 0 0 0 2-2V8a2 2 0 0 0-2-2h-7.9a2 2 0 0 1-1.69-.9L9.6 3.9A2 2 0 0 0 7.93 3H4a2 2 0 0 0-2 2v13a2 2 0 0 0 2 2z", Select),
			new(SettingsTab.Screen, "M4 4h16v12H4z M8 20h8 M12 16v4", Select),
			new(SettingsTab.Rules, "M9 6h11 M9 12h11 M9 18h11 M4 6h.01 M4 12h.01 M4 18h.01", Select),
			new(SettingsTab.Journal, "M12 8v4l3 3 M3 12a9 9 0 1 0 18 0 9 9 0 0 0-18 0", Select),
		];
		CloseCommand = general.CloseCommand;
		Select(SettingsTab.General);
		State = state;
	}

	/// <summary>Просит подтвердить полный доступ к папке.</summary>
	public event Action<FullAccessOffer>? FullAccessRequested;

	public SettingsViewModel General { get; }

	public IReadOnlyList<SettingsTabItem> Tabs { get; }

	public Command CloseCommand { get; }

	public SettingsState State
	{
		get => state;
		set
		{
			var route = value.Route;
			state = value;
			var folders = value.DefaultFolder is { } home ? [home, .. value.Folders.Where(folder => folder.Id != home.Id)] : value.Folders.ToList();
			Folders = [.. folders.Select((folder, index) => new FolderRowItem(folder, value.AvailableModes, actions, offer => FullAccessRequested?.Invoke(offer),
				isDefault: folder == value.DefaultFolder, hasDivider: index > 0))];
			Rules = [.. value.Rules.Select((rule, index) => new RuleRowItem(rule, index, actions))];
			JournalRows = [.. value.Journal.Select((row, index) => new JournalRowItem(row, index))];
			Raise(string.Empty);
			// A route names the tab to show; each new route is followed once.
			if (route is not null && route != lastRoute) Tab = route.Tab;
			lastRoute = route;
		}
	}

	private SettingsRoute? lastRoute;

	public SettingsTab Tab
	{
		get => tab;
		set => Select(value);
	}

	public bool IsGeneralSelected => tab == SettingsTab.General;
	public bool IsFolderSelected => tab == SettingsTab.Folders;
	public bool IsScreen => tab == SettingsTab.Screen;
	public bool IsRuleSelected => tab == SettingsTab.Rules;
	public bool IsJournalSelected => tab == SettingsTab.Journal;

	/// <summary>Содержимое вкладки «Программы»; его ставит управление программами.</summary>
	public Control? ScreenContent { get => screenContent; set => Set(ref screenContent, value); }

	public IReadOnlyList<FolderRowItem> Folders { get; private set; } = [];
	public bool HasFolders => Folders.Count > 0;
	public bool Empty => Folders.Count == 0;
	public bool ChatCommands => state.AllowsChatCommands;
	public bool CanEdit => state.IsLocalWorkAllowed;
	public bool NetworkForced => !state.IsLocalWorkAllowed;

	/// <summary>Этот компьютер как устройство: имя и состояние связи.</summary>
	public bool HasComputerStatus => state.Device is not null;
	public string ComputerName => state.Device?.Name ?? "";
	public string ComputerStatusText => state.Device?.State.Title() ?? "";
	public StatusTone ComputerStatusTone => state.Device?.State.Tone() ?? StatusTone.Offline;

	public IReadOnlyList<RuleRowItem> Rules { get; private set; } = [];
	public bool HasRules => Rules.Count > 0;
	public bool HasNoRules => Rules.Count == 0;

	public IReadOnlyList<JournalRowItem> JournalRows { get; private set; } = [];
	public bool HasJournalRows => JournalRows.Count > 0;
	public bool IsJournalEmpty => JournalRows.Count == 0;

	public void SetChatCommands(bool isOn) => ui.SetChatCommands(isOn);

	public void AddFolder() => ui.AddFolder();

	public void RevealJournal() => actions.RevealJournal();

	private void Select(SettingsTab selected)
	{
		tab = selected;
		foreach (var item in Tabs) item.IsSelected = item.Tab == selected;
		Raise(nameof(Tab));
		Raise(nameof(IsGeneralSelected));
		Raise(nameof(IsFolderSelected));
		Raise(nameof(IsScreen));
		Raise(nameof(IsRuleSelected));
		Raise(nameof(IsJournalSelected));
	}
}
