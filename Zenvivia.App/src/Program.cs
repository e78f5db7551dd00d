using Avalonia;
using Zenvivia.Core;
using Zenvivia.UI.App;

namespace Zenvivia.App;

internal static class Program
{
    /// <summary>
    /// Takes the single instance before Avalonia starts: a second launch hands its arguments to the
    /// first and exits at once.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        using var instance = SingleInstance.Acquire(args);
        if (instance is null) return 0;
        return BuildAvaloniaApp(args, instance).StartWithClassicDesktopLifetime(args);
    }

    /// <summary>The server named by <c>--zenvivia-server ADDRESS</c>, wherever it stands among the arguments.</summary>
    internal static ServerAddress? LaunchServer(string[] args)
    {
        var at = Array.IndexOf(args, "--zenvivia-server");
        return at >= 0 && at + 1 < args.Length ? ServerAddress.FromUserInput(args[at + 1]) : null;
    }

    private static AppBuilder BuildAvaloniaApp(string[] args, SingleInstance instance) =>
        AppBuilder.Configure(() => new App(LaunchServer(args), instance)).UsePlatformDetect();
}
