using System.ComponentModel;
using System.Diagnostics;

namespace Zenvivia.Core.Local;

/// <summary>Відшукує <c>git</c> у цій ОС — на macOS без Command Line Tools він <i>існує</i>, але падає на виконанні.</summary>
public static class GitLocator
{
    /// <summary>Системний <c>git</c>: на macOS — через <c>xcrun</c>, коли встановлено Command Line Tools, інакше з Homebrew; деінде — перше <c>git</c> у PATH, а на Windows ще стандартне місце інсталятора (GUI-додаток міг успадкувати застарілий PATH). Не знайдено — <c>null</c>.</summary>
    public static string? SystemGit()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Без CLT git лише показує інсталятор, тож спершу питаємо xcode-select.
            if (Run("/usr/bin/xcode-select", "-p") != null)
            {
                // xcrun returns the git of the active developer directory.
                string? resolved = Run("/usr/bin/xcrun", "--find", "git");
                if (resolved != null && File.Exists(resolved))
                {
                    return resolved;
                }
            }
            // Homebrew prefixes on Apple Silicon and on Intel.
            return new[] { "/opt/homebrew/bin/git", "/usr/local/bin/git" }.FirstOrDefault(File.Exists);
        }
        string executable = OperatingSystem.IsWindows() ? "git.exe" : "git";
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH entries are tried in order and the first hit wins, as a shell would resolve it.
        foreach (string directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                string candidate = Path.Combine(directory, executable);
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
            catch (Exception error) when (error is ArgumentException or IOException or NotSupportedException)
            {
                // A malformed PATH entry is skipped rather than ending the search.
                continue;
            }
        }
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string fallback = Path.Combine(programFiles, "Git", "cmd", "git.exe");
        // GetFolderPath returns an empty string when the folder is unavailable.
        return programFiles.Length > 0 && File.Exists(fallback) ? fallback : null;
    }

    /// <summary>Запускає програму й повертає обрізаний stdout; <c>null</c> — коли запуск не вдався, код виходу ненульовий або вивід порожній.</summary>
    private static string? Run(string executable, params string[] arguments)
    {
        try
        {
            ProcessStartInfo start = new(executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            using Process? process = Process.Start(start);
            if (process == null)
            {
                return null;
            }
            // Closing stdin makes a child that waits for input see end of input instead of
            // hanging.
            process.StandardInput.Close();
            process.ErrorDataReceived += (_, _) => { };
            // stderr is drained in the background; otherwise a full stderr pipe could block the
            // child while stdout is read synchronously.
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            // ExitCode is only available after the process has exited.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                return null;
            }
            string trimmed = output.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }
}
