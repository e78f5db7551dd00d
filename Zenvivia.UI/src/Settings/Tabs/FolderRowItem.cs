using Zenvivia.UI.Local;

namespace Zenvivia.UI.Settings.Tabs;

/// <summary>Одна строка вкладки «Доступ»: папка, её круг действий, её маршрут.</summary>
public sealed class FolderRowItem
{
	/// <summary>Подсказка переключателя сети строки.</summary>
	public const string NetworkTip = "Разрешить командам в этой папке выходить в сеть";

	/// <summary>
	/// Shown for the first-run folder while it does not exist yet.
	/// </summary>
	public const string NotCreatedTip = "Папка появится при первой команде ассистента.";

	private readonly IReadOnlyList<PermissionMode> modes;
	private readonly SettingsActions actions;
	private readonly Action<FullAccessOffer> askFullAccess;

	public FolderRowItem(
		FolderRow folder,
		IReadOnlyList<PermissionMode> modes,
		SettingsActions actions,
		Action<FullAccessOffer> askFullAccess,
		bool isDefault = false,
		bool isInUse = true,
		bool hasDivider = false)
	{
		this.modes = modes;
		this.actions = actions;
		this.askFullAccess = askFullAccess;
		Folder = folder;
		IsDefault = isDefault;
		HasDivider = hasDivider;
		// Неиспользуемая папка рисуется затухшей.
		ContentOpacity = isInUse ? 1 : 0.55;
	}

	public FolderRow Folder { get; }
	public string Name => Folder.Name;

	/// <summary>Папка первого запуска; её нельзя убрать из списка.</summary>
	public bool IsDefault { get; }
	public bool HasDivider { get; }

	/// <summary>Настоящей пропажей считается только папка, выбранная пользователем: отсутствие папки первого запуска — её норма.</summary>
	public bool IsMissing => !Folder.IsAvailable && !IsDefault;
	public bool IsPresent => !IsMissing;
	/// <summary>
	/// There are three cases: a missing chosen folder reads "Папка не найдена — &lt;path&gt;", a
	/// first-run folder that does not exist yet reads "&lt;path&gt; · ещё не создана", and any
	/// other folder shows just the path.
	/// </summary>
	public string Caption => IsMissing ? "Папка не найдена — " + Folder.Path
		: IsDefault && !Folder.IsAvailable ? Folder.Path + " · ещё не создана" : Folder.Path;
	public string CaptionTip => IsDefault && !Folder.IsAvailable ? NotCreatedTip : Folder.Path;
	public bool IsFilledIcon => Folder.IsAvailable;
	/// <summary>
	/// A missing chosen folder gets neither the filled icon nor the outline icon.
	/// </summary>
	public bool IsOutlineIcon => !Folder.IsAvailable && IsDefault;
	public double ContentOpacity { get; }

	public string ModeTitle => PermissionModes.Title(Folder.Mode);
	public string ModeTip => PermissionModes.Summary(Folder.Mode);

	/// <summary>Записи меню круга папки — в том порядке, в каком круги переданы владельцем.</summary>
	public IReadOnlyList<StripMenuEntry> ModeMenu => modes
		.Select(mode => new StripMenuEntry(PermissionModes.Title(mode), () => ChooseMode(mode), mode == Folder.Mode))
		.ToArray();

	/// <summary>
	/// Полный доступ не выдаётся сразу: сначала уходит запрос на подтверждение
	/// (<see cref="FullAccessOffer"/>), и лишь по нему круг меняется. Остальные круги уходят владельцу сразу.
	/// </summary>
	public void ChooseMode(PermissionMode mode)
	{
		// Confirmation is asked only when switching into Full. Picking Full on a folder that
		// already has it goes straight to the owner. The callback sets Full on the folder as
		// captured when the offer was made.
		if (mode == PermissionMode.Full && Folder.Mode != PermissionMode.Full)
		{
			askFullAccess(new FullAccessOffer(IsDefault, () => actions.SetMode(Folder, PermissionMode.Full)));
			return;
		}
		actions.SetMode(Folder, mode);
	}

	public bool IsNetworkAllowed => Folder.IsNetworkAllowed;
	public string NetworkName => "Сеть для команд в папке «" + Folder.Name + "»";
	public void SetNetwork(bool isAllowed) => actions.SetNetworkAllowed(Folder, isAllowed);

	public bool CanRemove => !IsDefault;
	public string RemoveTip => "Убрать папку «" + Folder.Name + "» из списка";

	/// <summary>Только передаёт запрос владельцу.</summary>
	public void Remove() => actions.RemoveFolder(Folder);
}
