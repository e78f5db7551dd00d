using Xunit;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Zenvivia.UI.Design;

[assembly: AvaloniaTestApplication(typeof(Zenvivia.Tests.TestApp))]
// The job tests run one at a time: several start servers, sockets and time-bound waits that a loaded machine would starve.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvivia.Tests;

/// <summary>The headless application the UI tests run in: Fluent under the app's own theme.</summary>
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new Theme());
    }
}
