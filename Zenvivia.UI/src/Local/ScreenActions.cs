namespace Zenvivia.UI.Local;

/// <summary>
/// Экранные действия: какую возможность они требуют и как узнать действие этого семейства.
/// </summary>
public static class ScreenActions
{
    /// <summary>Возможность, которая должна быть объявлена, чтобы действие приняли.</summary>
    public const string Capability = "screen";

    /// <summary>Вошло ли действие в семейство экранных. Префикс вместо повтора имён из реестра.</summary>
    public static bool Contains(string action) => action.StartsWith("screen_", StringComparison.Ordinal);
}
