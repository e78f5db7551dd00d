namespace Zenvivia.Core.Local;

/// <summary>Which shell interprets a launched command.
///
/// The kind decides the argv form handed to <see cref="Executable"/>: a
/// POSIX shell gets <c>-lc</c> followed by the command, so the client types one
/// string; PowerShell gets an encoded script whose first statements set the
/// output encoding to UTF-8, so non-ASCII output is not re-encoded on the way
/// through; <c>cmd</c> takes the command after <c>/c</c>, with UTF-8 switched
/// on by <c>chcp 65001</c>.</summary>
public sealed record CommandShell(CommandShellKind Kind, string Executable)
{
    /// <summary>PowerShell on Windows; elsewhere <c>zsh</c> where it is
    /// present (always on macOS), otherwise <c>bash</c> or <c>sh</c>.</summary>
    public static CommandShell Default =>
        OperatingSystem.IsWindows()
        ? PowerShell()
        : (OperatingSystem.IsMacOS() || File.Exists("/bin/zsh")
            ? Zsh
            : new(CommandShellKind.Posix, File.Exists("/bin/bash") ? "/bin/bash" : "/bin/sh"));

    /// <summary>Absolute <c>zsh</c>, the macOS default.</summary>
    public static CommandShell Zsh { get; } = new(CommandShellKind.Posix, "/bin/zsh");

    /// <summary>Absolute Windows PowerShell, the default Windows shell.</summary>
    public static CommandShell PowerShell() =>
        new(CommandShellKind.PowerShell,
            Path.Combine(SystemDirectory(), "WindowsPowerShell", "v1.0", "powershell.exe"));

    /// <summary>Absolute <c>cmd</c>, named explicitly rather than taken from
    /// <c>%ComSpec%</c>.</summary>
    public static CommandShell Cmd() => new(CommandShellKind.Cmd, Path.Combine(SystemDirectory(), "cmd.exe"));

    private static string SystemDirectory()
    {
        var directory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // GetFolderPath gives an empty string when the folder is unknown, as off Windows. The
        // fixed path keeps the result absolute.
        return directory.Length == 0 ? @"C:\Windows\System32" : directory;
    }

    /// <summary>Short name of the shell: the kind for PowerShell and cmd,
    /// the executable's file name otherwise.</summary>
    public string Name => Kind switch
    {
        CommandShellKind.PowerShell => "powershell",
        CommandShellKind.Cmd => "cmd",
        _ => Path.GetFileName(Executable),
    };

    /// <summary>The argv tail for one launch: <c>-lc</c> for POSIX, the encoded
    /// PowerShell script, <c>cmd /d /s /c</c>. <c>/d</c> skips AutoRun — a
    /// machine's startup script must not be able to run before a named shell.</summary>
    internal (IReadOnlyList<string> Arguments, string? Raw) Launch(string command) => Kind switch
    {
        CommandShellKind.PowerShell => ([
            "-NoLogo", "-NoProfile", "-NonInteractive",
            "-OutputFormat", "Text",
            "-EncodedCommand", EncodedScript(command),
        ], null),

        // The quotes must survive byte-for-byte, hence the raw override
        // rather than a quoted argument. The opening code switches the
        // console to UTF-8 before the command runs, and its own echo going
        // to nul keeps `chcp`'s notice out of what the supervisor captures.
        CommandShellKind.Cmd => (
            (IReadOnlyList<string>)Array.Empty<string>(),
            "/d /s /c \"chcp 65001>nul & " + command + '"'),

        _ => (["-lc", command], null),
    };

    /// <summary>
    /// A newline follows the command so the exit check stays a separate statement, even after a
    /// trailing comment or a missing line break. BOM-less UTF-8 keeps a byte-order mark out of the
    /// captured output. Silencing progress keeps progress display out of the captured streams.
    /// </summary>
    private static string EncodedScript(string command)
    {
        // `exit 1` covers a failing last statement that left $LASTEXITCODE
        // unset — without it the command would count as succeeded.
        var script = """
            $ProgressPreference='SilentlyContinue'
            [Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false)
            $OutputEncoding=[Console]::OutputEncoding
            """ + '\n' + command + """

            if(-not $?){if($LASTEXITCODE){exit $LASTEXITCODE};exit 1}
            """ + '\n';
        // -EncodedCommand takes Base64 of UTF-16LE, which is what Encoding.Unicode produces.
        return Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
    }
}
