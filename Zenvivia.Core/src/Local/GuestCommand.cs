using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Local;

/// <summary>
/// Перехід від гостьового середовища моделі (корінь <c>/work</c>) до хостового: команда, шлях кореня і підказка про помилку оболонки.
/// </summary>
public static partial class GuestCommand
{
    /// <summary>Перекладає гостьовий вигляд команди в хостовий: <c>/work</c> — корінь.</summary>
    public static string Localize(string command, string rootFromWorkingDirectory)
    {
        // Backslashes are normalized and trailing slashes trimmed, so "/work/src" becomes
        // "root/src" without a double slash.
        string root = rootFromWorkingDirectory.Replace('\\', '/').TrimEnd('/');
        if (root.Length == 0)
        {
            root = ".";
        }
        // Only a standalone /work is replaced: "/workspace", "/home/work", "./work" and "C:/work"
        // are left as they are.
        return GuestPath().Replace(command, root);
    }

    /// <summary>Шлях кореня очима процесу, що стартує в <paramref name="workingDirectory"/>; замінює гостьовий корінь у команді.</summary>
    /// <example>В одному каталозі — <c>.</c>.</example>
    public static string RootFrom(string rootPath, string workingDirectory)
    {
        string relative = Path.GetRelativePath(workingDirectory, rootPath);
        // When no relative path exists, as with another drive on Windows, GetRelativePath returns
        // an absolute path; "." is used instead.
        return Path.IsPathRooted(relative) ? "." : relative.Replace('\\', '/');
    }

    /// <summary>Гостьовий корінь <c>/work</c> як окремий шлях: не частина іншого шляху чи слова, далі — кінець, роздільник або розділовий знак.</summary>
    [GeneratedRegex("(?<![A-Za-z0-9_.~\\-/\\\\:])/work(?=$|[/\\s\"'`)\\];|&<>,])")]
    private static partial Regex GuestPath();

    /// <summary>Підказка «ви на Windows», коли команда завершилася з ненульовим <paramref name="exitCode"/>, а <paramref name="stderr"/> показує, що <paramref name="shell"/> не зрозумів синтаксис Linux.</summary>
    public static string? WindowsNote(CommandShell shell, int exitCode, string stderr)
    {
        // A successful command never gets a note, whatever is in stderr.
        return exitCode == 0 ? null : shell.Kind switch
        {
            CommandShellKind.PowerShell when PowerShellMarkers.Any(marker => stderr.Contains(marker, StringComparison.OrdinalIgnoreCase))
                => "[Помощник] Это компьютер с Windows: команду выполнял Windows PowerShell 5.1 в выбранной папке. Команды Linux и их ключи здесь не работают (ls -la, cat -n, grep, find, rm -rf, оператор &&): используйте командлеты PowerShell — Get-ChildItem -Force, Get-Content, Select-String, Remove-Item -Recurse, а команды разделяйте точкой с запятой. Каталога /work на этом компьютере нет: пути пишите относительно текущего каталога — это корень выбранной папки.",
            CommandShellKind.Cmd when CmdMarkers.Any(marker => stderr.Contains(marker, StringComparison.OrdinalIgnoreCase))
                => "[Помощник] Это компьютер с Windows: команду выполнял cmd.exe в выбранной папке. Команды Linux здесь не работают (ls, cat, grep, find, rm): используйте команды cmd — dir /a, type, findstr, del, rmdir /s. Каталога /work на этом компьютере нет: пути пишите относительно текущего каталога — это корень выбранной папки.",
            _ => null,
        };
    }

    /// <summary>
    /// Markers are matched as case-insensitive substrings of stderr.
    /// </summary>
    private static readonly string[] PowerShellMarkers = ["CommandNotFoundException", "NamedParameterNotFound", "AmbiguousParameter", "PositionalParameterNotFound", "ParameterBindingException", "ParserError", "InvalidEndOfLine", "ParseException"];
    /// <summary>
    /// Includes the localized cmd.exe message as well as the English one.
    /// </summary>
    private static readonly string[] CmdMarkers = ["is not recognized as an internal or external command", "не является внутренней или внешней"];
}
