using Zenvivia.Core.Chat;
using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Демо экрана ассистента: готовые состояния настроек, опций выбора, просьбы
/// и слоя управления.
/// </summary>
public static class DemoScreen
{
	/// <summary>
	/// Разрешения включены: 4 строки (Проводник — Разрешено, OneNote — Просмотр,
	/// Фотографии — Запрещено, reports.exe — Просмотр, программы нет на месте) и
	/// кандидаты — Outlook, Блокнот, а также Терминал и Нейроключ с пояснением,
	/// почему они закрыты.
	/// </summary>
	public static ScreenSettingsState Settings { get; } = new()
	{
		IsEnabled = true,
		Apps =
		[
			new ScreenAppRow("explorer.exe", "Проводник", ScreenAccessLevel.Act),
			new ScreenAppRow("onenote.exe", "OneNote", ScreenAccessLevel.View),
			new ScreenAppRow("photos.exe", "Фотографии", ScreenAccessLevel.Ask),
			new ScreenAppRow("reports.exe", "reports.exe", ScreenAccessLevel.View, IsInstalled: false),
		],
		Candidates =
		[
			new ScreenAppCandidate("outlook.exe", "Outlook"),
			new ScreenAppCandidate("notepad.exe", "Блокнот"),
			new ScreenAppCandidate(
				"windowsterminal.exe", "Терминал", ClosedReason: ClosedReasons.Explanation(ClosedReason.CommandLine)),
			new ScreenAppCandidate(
				"zenvivia.exe", "Нейроключ", ClosedReason: ClosedReasons.Explanation(ClosedReason.OwnApplication)),
		],
	};

	/// <summary>Разрешения выключены: показано пояснение Notice.</summary>
	public static ScreenSettingsState SettingsOff { get; } = new()
	{
		IsEnabled = false,
		Notice =
			"Программу «Терминал» добавить нельзя — терминалы закрыты: "
			+ "команды ассистент выполняет сам, в песочнице Нейроключа.",
	};

	/// <summary>Управление программами закрыто политикой: настройки только на чтение.</summary>
	public static ScreenSettingsState SettingsRefused { get; } = new()
	{
		UnavailableReason = "Управление программами выключил администратор вашей организации.",
	};

	/// <summary>
	/// «Любая программа» включена: строки те же, кандидаты больше не предлагаются.
	/// </summary>
	public static ScreenSettingsState SettingsAllApps { get; } = Settings with
	{
		AllowsAllApps = true,
		Candidates = [],
	};

	/// <summary>Опция: нет активного окна — выключена с пояснением.</summary>
	public static ScreenChoice ChoiceOff { get; } = new(
		ScreenChoiceState.Available, false, ScreenOffReason.ChatOff, null);

	/// <summary>Опция: можно начать управление активным окном.</summary>
	public static ScreenChoice ChoiceOn { get; } = new(
		ScreenChoiceState.Available, true, null, null);

	/// <summary>Опция: нет явно разрешённого окна — пояснение и кнопка настроек.</summary>
	public static ScreenChoice ChoiceUnavailable { get; } = ScreenChoice.Unavailable(
		"В списке разрешённых программ пусто. Добавьте программы в настройках: "
			+ "ассистент видит только их.",
		ScreenOffReason.NoApps);

	/// <summary>Просьба нажать кнопку «Отправить» в Outlook.</summary>
	public static ScreenRequestRow Request { get; } = new(
		"req_demo",
		"Хочет нажать", "кнопку «Отправить»", "Outlook", "Новое сообщение",
		"Действие может отправить что-то от вашего имени.");

	/// <summary>Слой управления: работает — подписью снизу показано действие.</summary>
	public static ControlSnapshot Working { get; } = new()
	{
		Phase = ControlPhase.Controlling,
		Target = new ControlTarget(
			101, new ScreenRect(120, 120, 520, 300), "Проводник"),
		Activity = "Нажимает кнопку «Создать папку»",
	};

	/// <summary>
	/// Слой управления: пауза после одного вмешательства мышью; подпись остаётся
	/// на последнем действии.
	/// </summary>
	public static ControlSnapshot Paused { get; } = Working with
	{
		Phase = ControlPhase.Paused,
		PauseCause = InterventionKind.Action,
		Interventions = 1,
	};

	/// <summary>Трасса указателя: перемещение, действие и сдвиг.</summary>
	public static PointerTrail Trail { get; } = new(
		PointerKind.Drag,
		new ScreenPoint(90, 60),
		new ScreenPoint(260, 150),
		new ScreenPoint(420, 110));
}
