/*
 * Turns the app's start at login on and off through the operating system. ForThisSystem picks a
 * registry Run value on Windows or an XDG autostart file anywhere else. Both report their state by
 * looking for their own entry, and both change it with TrySet, which returns false instead of
 * throwing when access or I/O fails.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Zenvivia.UI.App;

namespace Zenvivia.App.Platform;

/// <summary>The system's own start at login: the Run key on Windows, an XDG autostart entry elsewhere.</summary>
internal static class LaunchAtLogin
{
    /// <summary>
    /// An unset or empty XDG_CONFIG_HOME falls back to the profile's .config folder, so the entry
    /// lands at, for example, /home/u/.config/autostart/zenvivia.desktop.
    /// </summary>
    public static ILaunchAtLogin ForThisSystem() =>
        OperatingSystem.IsWindows() ? new RunKey() : new XdgAutostart(Path.Combine(
            Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
                ? config
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
            "autostart", "zenvivia.desktop"));

    /// <summary>
    /// Falls back to the main module's file, then to the bare name.
    /// </summary>
    private static string Executable => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "zenvivia";

    [SupportedOSPlatform("windows")]
    private sealed class RunKey : ILaunchAtLogin
    {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "Zenvivia";

        /// <summary>
        /// Any string value under the name counts as enabled, whatever path it holds.
        /// </summary>
        public bool IsEnabled => Registry.CurrentUser.OpenSubKey(Key)?.GetValue(Name) is string;

        public bool TrySet(bool enabled)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when it is absent.
                using var run = Registry.CurrentUser.CreateSubKey(Key);
                // The path is quoted so that a folder with spaces stays one command.
                if (enabled) run.SetValue(Name, $"\"{Executable}\"");
                else run.DeleteValue(Name, throwOnMissingValue: false);
                return true;
            }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                return false;
            }
        }
    }

    private sealed class XdgAutostart(string entry) : ILaunchAtLogin
    {
        public bool IsEnabled => File.Exists(entry);

        public bool TrySet(bool enabled)
        {
            try
            {
                if (!enabled)
                {
                    // Deleting a file that is not there does not throw, so turning off an entry
                    // that is already off still reports success.
                    File.Delete(entry);
                    return true;
                }
                // Creates the autostart folder on the first enable.
                Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
                File.WriteAllText(entry, $"[Desktop Entry]\nType=Application\nName=Нейроключ\nExec=\"{Executable}\"\nX-GNOME-Autostart-enabled=true\n");
                return true;
            }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }
    }
}
