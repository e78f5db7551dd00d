namespace Zenvivia.UI.Screen;

/// <summary>Как показывается переключатель управления программами в чате: скрыт, доступен или недоступен с подсказкой.</summary>
public enum ScreenChoiceState { Hidden, Available, Unavailable }

/// <summary>Связь компьютера с сервером для управления программами.</summary>
public enum ScreenLinkState { Usable, Disabled, UpdateRequired }
