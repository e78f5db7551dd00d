using Zenvivia.Core.Screen;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Действия раздела «Программы на экранах», по одному полю на действие.
/// Любое действие можно не задавать — достаётся заглушка, раздел просто ничего не делает.
/// </summary>
public sealed record ScreenSettingsActions
{
    /// <summary>Включить или выключить помощь в этом чате.</summary>
    public Action<bool>? SetEnabled { get; init; } = _ => { };

    /// <summary>Разрешить ассистенту видеть все программы на этом компьютере.</summary>
    public Action<bool>? SetAllApps { get; init; } = _ => { };

    /// <summary>Сменить уровень программ, на которые распространяется доступ «все программы».</summary>
    public Action<ScreenAccessLevel>? SetAllAppsLevel { get; init; } = _ => { };

    /// <summary>Сменить уровень доступа программы из списка — одной программы, не всех.</summary>
    public Action<string, ScreenAccessLevel>? SetLevel { get; init; } = (_, _) => { };

    /// <summary>Убрать программу из списка.</summary>
    public Action<string>? RemoveApp { get; init; } = _ => { };

    /// <summary>Добавить программу из списка видимых.</summary>
    public Action<string>? AddApp { get; init; } = _ => { };

    /// <summary>Добавить программу, которой нет в списке видимых.</summary>
    public Action? ChooseApp { get; init; } = () => { };

    /// <summary>Перечитать список окон и программ на экране.</summary>
    public Action? Refresh { get; init; } = () => { };

    /// <summary>Скрыть сообщение раздела.</summary>
    public Action? DismissNotice { get; init; } = () => { };
}
