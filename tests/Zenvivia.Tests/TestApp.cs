using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Zenvivia.Tests.TestApp))]

namespace Zenvivia.Tests;

/// <summary>The headless application the view tests run in: Fluent and the app's own theme.</summary>
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new Zenvivia.UI.Design.Theme());
    }
}
