/*
 * Holds the strip above the input field as a single ScreenChoice and derives its visibility,
 * on/off state and texts from it. Presses are not acted on here. The toggle and settings commands
 * raise ToggleRequested and SettingsRequested for the chat to handle, and a later Choice
 * assignment updates the strip.
 */
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Состояние рабочей полосы над полем ввода.
/// </summary>
public sealed class ScreenStripState : Observable
{
    public const string TitleOff = "Управление программами";
    public const string TitleOn = "Управление программами включено";
    public const string TurnOn = "Включить в этом чате";
    public const string TurnOff = "Выключить в этом чате";
    public const string Settings = "Настроить программы…";

    ScreenChoice choice = ScreenChoice.Hidden;
    string stopKeyTitle = "Ctrl+Alt+Shift+.";

    public ScreenStripState()
    {
        // The toggle requests the opposite of IsOn and can run only while available. With no
        // subscriber, invoking the event does nothing.
        ToggleCommand = new Command(
            () => ToggleRequested?.Invoke(!IsOn),
            () => IsAvailable);
        SettingsCommand = new Command(() => SettingsRequested?.Invoke());
    }

    /// <summary>Чат: переключить разрешение в этом чате.</summary>
    public event Action<bool>? ToggleRequested;

    /// <summary>Чат: открыть раздел «Программы на экранах».</summary>
    public event Action? SettingsRequested;

    public Command ToggleCommand { get; }
    public Command SettingsCommand { get; }

    public ScreenChoice Choice
    {
        get => choice;
        set
        {
            // Each property derived from Choice is announced by name, so a new derived property
            // must be added to this list. The toggle's CanExecute depends on IsAvailable and is
            // refreshed after the announcements.
            if (!Set(ref choice, value))
            {
                return;
            }
            foreach (var property in new[]
            {
                nameof(IsVisible), nameof(IsAvailable), nameof(IsUnavailable),
                nameof(IsOn), nameof(IsOff), nameof(Title), nameof(ToggleTitle), nameof(Help), nameof(Hint)
            })
            {
                Raise(property);
            }
            ToggleCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Текстовая запись сочетания остановки для подсказки.</summary>
    public string StopKeyTitle
    {
        get => stopKeyTitle;
        set
        {
            if (Set(ref stopKeyTitle, value))
            {
                Raise(nameof(Help));
            }
        }
    }

    public bool IsVisible => Choice.State != ScreenChoiceState.Hidden;
    public bool IsAvailable => Choice.State == ScreenChoiceState.Available;
    public bool IsUnavailable => Choice.State == ScreenChoiceState.Unavailable;
    /// <summary>
    /// IsOn and IsOff both require the Available state, so a hidden or unavailable choice is
    /// neither. Example: state Unavailable with Choice.IsOn true gives IsOn false, IsOff false,
    /// Title TitleOff and ToggleTitle TurnOn.
    /// </summary>
    public bool IsOn => IsAvailable && Choice.IsOn;
    public bool IsOff => IsAvailable && !Choice.IsOn;
    public string Title => IsOn ? TitleOn : TitleOff;
    public string ToggleTitle => IsOn ? TurnOff : TurnOn;

    public string Help => IsOn
        ? $"В этом чате ассистент видит окна разрешённых программ и действует в них. " +
          $"Вокруг окна видна рамка; остановить — {StopKeyTitle}"
        : "Ассистент сможет видеть окна разрешённых программ на этом компьютере и действовать в них — только в этом чате.";

    public string Hint => Choice.Hint ?? "";
}
