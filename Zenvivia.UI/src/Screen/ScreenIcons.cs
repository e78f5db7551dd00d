using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Пути иконок раздела, которых нет в общем наборе, и ключ значка раздела.
/// </summary>
static class ScreenIcons
{
    /// <summary>Ключ раздела «Программы на экранах»: значок программы.</summary>
    public static IconKind Window => IconKind.Window;

    /// <summary>
    /// Raw path data for icons the shared IconKind set lacks; Window, unlike these constants, is a
    /// key into that shared set.
    /// </summary>
    public const string Lock = "M7 11V8a5 5 0 0 1 10 0v3 M6 11h12a1 1 0 0 1 1 1v8a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1v-8a1 1 0 0 1 1-1z";
    public const string Remove = "M12 3a9 9 0 1 0 0 18a9 9 0 0 0 0-18z M8 12h8";
    public const string Warning = "M12 4 2.5 20h19L12 4z M12 10v5 M12 17.6v.01";
    /// <summary>Окно на перекрывающихся окнах.</summary>
    public const string Windows = "M8 8h12a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2v-8a2 2 0 0 1 2-2z M6 16H4a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h12a2 2 0 0 1 2 2v2";
}
