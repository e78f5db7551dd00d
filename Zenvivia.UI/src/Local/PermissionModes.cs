using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvivia.UI.Local;

/// <summary>
/// Режим разрешений для папки: насколько Нейроключ может действовать без вашего подтверждения. Значения уровней совпадают с
/// <see cref="FolderMode"/> демона.
/// </summary>
public static class PermissionModes
{
    /// <summary>Уровни, допустимые для папки-«по умолчанию».</summary>
    public static IReadOnlyList<PermissionMode> DefaultFolderModes => All;

    /// <summary>
    /// Режим для папки-«по умолчанию»: если уровень не из <see cref="DefaultFolderModes"/>, подставляется <see cref="PermissionMode.Ask"/>.
    /// </summary>
    public static PermissionMode InDefaultFolder(PermissionMode mode)
        => DefaultFolderModes.Contains(mode) ? mode : PermissionMode.Ask;

    /// <summary>Короткое название режима для чипа и списка.</summary>
    public static string Title(this PermissionMode mode) => mode switch
    {
        PermissionMode.Plan => "План",
        PermissionMode.Ask => "Спрашивать",
        PermissionMode.AutoEdit => "Правки без вопросов",
        PermissionMode.Sandbox => "Самостоятельно в песочнице",
        _ => "Разрешено всё",
    };

    /// <summary>Строка выбора: что агент разрешит себе делать без спроса.</summary>
    public static string Summary(this PermissionMode mode) => mode switch
    {
        PermissionMode.Plan => "Только читает и предлагает план. Ничего не меняет.",
        PermissionMode.Ask => "Читает сам, на правки и команды спрашивает разрешение.",
        PermissionMode.AutoEdit => "Правит файлы сам, на команды спрашивает разрешение.",
        PermissionMode.Sandbox => "Правит и запускает команды сам, но только внутри песочницы.",
        _ => "Делает всё сам, без вопросов и без песочницы: любые команды и файлы на этом компьютере, действия в программах — без подтверждений.",
    };

    /// <summary>Контур значка режима: SVG-путь (24×24).</summary>
    public static string IconData(this PermissionMode mode) => mode switch
    {
        // планшет со списком
        PermissionMode.Plan => "M9 2h6a1 1 0 0 1 1 1v2a1 1 0 0 1-1 1H9a1 1 0 0 1-1-1V3a1 1 0 0 1 1-1z M16 4h2a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h2 M12 11h4 M12 16h4 M8 11h.01 M8 16h.01",
        // открытая ладонь
        PermissionMode.Ask => "M18 11V6a2 2 0 0 0-2-2a2 2 0 0 0-2 2 M14 10V4a2 2 0 0 0-2-2a2 2 0 0 0-2 2v2 M10 10.5V6a2 2 0 0 0-2-2a2 2 0 0 0-2 2v8 M18 8a2 2 0 1 1 4 0v6a8 8 0 0 1-8 8h-2c-2.8 0-4.5-.86-5.99-2.34l-3.6-3.6a2 2 0 0 1 2.83-2.82L7 15",
        // карандаш
        PermissionMode.AutoEdit => "M21.17 6.81a1 1 0 0 0-3.99-3.99L3.84 16.17a2 2 0 0 0-.5.83l-1.32 4.35a.5.5 0 0 0 .62.62l4.35-1.32a2 2 0 0 0 .83-.5z M15 5l4 4 M13 21h8",
        // коробка
        PermissionMode.Sandbox => "M11 21.73a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73z M12 22V12 M3.29 7L12 12l8.71-5 M7.5 4.27l9 5.15",
        // открытый замок
        _ => "M5 11h14a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-7a2 2 0 0 1 2-2z M7 11V7a5 5 0 0 1 9.9-1",
    };

    /// <summary>Оттенок значка и чипа: <c>Quiet</c> — спокойные уровни, <c>Warning</c> — самостоятельное исполнение, <c>Danger</c> — полное доверие.</summary>
    public static ModeTint Tint(this PermissionMode mode) => mode switch
    {
        PermissionMode.Plan or PermissionMode.Ask => ModeTint.Quiet,
        PermissionMode.AutoEdit or PermissionMode.Sandbox => ModeTint.Warning,
        _ => ModeTint.Danger,
    };

    /// <summary>Преобразование между режимами папки и сессии — два отдельных перечисления с одинаковыми числовыми значениями.</summary>
    public static FolderMode ToFolderMode(this PermissionMode mode) => (FolderMode)mode;

    /// <summary>Преобразование из режима папки в режим сессии/запроса — то же числовое значение.</summary>
    public static PermissionMode ToPermissionMode(this FolderMode mode) => (PermissionMode)mode;

    /// <summary>Все уровни разрешений.</summary>
    public static IReadOnlyList<PermissionMode> All { get; } = Enum.GetValues<PermissionMode>();
}
