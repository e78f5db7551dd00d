/*
 * End-to-end headless tests of app start-up against StubServerFixture, plus rule tests for small
 * start-up pieces. StartedApp builds an AppModel with HTTP transport and a file session store in a
 * temporary folder. Its sign-in presenter does not open a browser; it fetches the sign-in page
 * itself. It then shows AppWindow and starts the model. Until pumps the Avalonia dispatcher every
 * 20 ms until a condition holds or a timeout passes, and the UI tests wait on it instead of using
 * fixed delays.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Xunit;
using Zenvivia.Core;
using Zenvivia.StubServer;
using Zenvivia.UI.App;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Kit;
using Zenvivia.UI.License;
using Zenvivia.UI.QuickInput;
using Avalonia.VisualTree;
using Zenvivia.UI.Shell;
using Zenvivia.UI.SignIn;

namespace Zenvivia.Tests.Start;

/// <summary>The app built as App.OnFrameworkInitializationCompleted builds it, against the stand-in, in a headless window.</summary>
public sealed class StartedApp : IAsyncDisposable
{
	/// <summary>
	/// Holds settings.json and the session store, and is deleted on dispose.
	/// </summary>
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;

	private StartedApp(StubServerFixture stub) => Stub = stub;

	public StubServerFixture Stub { get; }
	public AppModel Model { get; private set; } = null!;
	public AppWindow Window { get; private set; } = null!;
	public string SettingsPath => Path.Combine(folder, "settings.json");

	/// <summary>Starts the app; behind <see cref="LicenseSetup.NotRequired"/> unless <paramref name="standardLicence"/>, since the
	/// stand-in grants no licence and the program's own setup refuses writes.</summary>
	public static async Task<StartedApp> StartAsync(Action<StubState>? seed = null, bool standardLicence = false)
	{
		// The seed runs before the model starts, so the stub's data is already in place when the
		// app first talks to it.
		var app = new StartedApp(await StubServerFixture.StartAsync());
		seed?.Invoke(app.Stub.State);
		var settings = new AppSettings(app.SettingsPath, ServerAddress.FromUserInput(app.Stub.Address));
		app.Model = new AppModel(settings, server => new AppServices(
			server,
			new HttpClientTransport(),
			new FileSessionStore(app.folder, server),
			new LoopbackSignInPresenter(page => _ = Task.Run(async () => { using var browser = new HttpClient(); await browser.GetAsync(page); })),
			ownsTransport: true,
			standardLicence ? LicenseSetup.Standard(new SettingsLicenseStore(settings)) : LicenseSetup.NotRequired), post: null, screen: null);
		// The window is given the model and shown before Start runs.
		app.Window = new AppWindow();
		app.Window.Show(app.Model);
		app.Window.Show();
		app.Model.Start();
		return app;
	}

	public async Task SignInAsync()
	{
		await Model.SignInAsync();
		// For these tests, sign-in counts as finished once the shell has more than one section.
		await Until(() => Model.Shell is { Sections.Count: > 1 });
	}

	/// <summary>Pumps the dispatcher until the condition holds.</summary>
	public static async Task Until(Func<bool> condition, int seconds = 30)
	{
		// The condition is tested before the deadline, so a condition that comes true on the last
		// round still passes. Otherwise a TimeoutException ends the test.
		var deadline = DateTime.UtcNow.AddSeconds(seconds);
		while (true)
		{
			Dispatcher.UIThread.RunJobs();
			if (condition()) return;
			if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not come true in time.");
			await Task.Delay(20);
		}
	}

	public async ValueTask DisposeAsync()
	{
		// The window is closed and the model disposed before the stub goes down and the folder is
		// deleted.
		Window.Close();
		Model.Dispose();
		await Stub.DisposeAsync();
		Directory.Delete(folder, true);
	}
}

/// <summary>The program's jobs: sign-in, shell, sections, settings, sign-out, quick input, search.</summary>
public sealed class StartTests
{
	[AvaloniaFact]
	public async Task SignInThroughTheBrowserOpensTheShellWithTheRail()
	{
		using var log = new Knowledge.BindingLog();
		await using var app = await StartedApp.StartAsync();
		await StartedApp.Until(() => app.Window.GetVisualDescendants().OfType<SignInView>().Any());
		await app.SignInAsync();
		await StartedApp.Until(() => app.Window.GetVisualDescendants().OfType<MainWindowView>().Any());
		Assert.Contains(app.Model.Shell!.Sections, item => item.Id == "agents");
		Assert.Contains(app.Model.Shell.Sections, item => item.Id == "transcriber");
		// A view may bind through a value that is still null (no notice, no confirmation); no binding may name a member its model lacks.
		Assert.Empty(log.Messages.Where(message => !message.Contains("Value is null")));
	}

	[AvaloniaFact]
	public async Task WithoutAServerLicenceTheBannerBlocksAndNothingIsSent()
	{
		// The standard licence setup is used and the stub grants no licence, so a blocking notice
		// follows sign-in. Ask then leaves the text in the composer and shows the refusal as the
		// shell's notice. The stub, read under its Gate lock, holds no chat.
		await using var app = await StartedApp.StartAsync(standardLicence: true);
		await app.SignInAsync();
		await StartedApp.Until(() => app.Model.License.Notice is { IsBlocking: true });
		app.Model.Ask(new QuickInputRequest("Привет", null, []));
		Assert.NotNull(app.Model.Shell!.Notice);
		Assert.Equal((app.Model.License.Refusal, "Привет"), (app.Model.Shell!.Notice, app.Model.Shell.Composer.Text));
		lock (app.Stub.State.Gate) Assert.Empty(app.Stub.State.Chat.Chats);
	}

	[AvaloniaFact]
	public async Task EachRailSectionOpensItsContent()
	{
		await using var app = await StartedApp.StartAsync();
		await app.SignInAsync();
		var shell = app.Model.Shell!;
		// Every section except chats is selected in turn and must replace SectionContent with a
		// different value and be marked selected.
		foreach (var id in shell.Sections.Select(item => item.Id).Where(id => id != "chats").ToList())
		{
			var before = shell.SectionContent;
			shell.SelectRail(shell.Sections.Single(item => item.Id == id));
			await StartedApp.Until(() => shell.SectionContent is { } shown && shown != before && shell.Sections.Single(item => item.Id == id).IsSelected);
		}
	}

	[AvaloniaFact]
	public async Task AnOpenChatKeepsItsComposerStopAndQuestionInTheWindowAndCtrlNStartsAnother()
	{
		await using var app = await StartedApp.StartAsync();
		await app.SignInAsync();
		var shell = app.Model.Shell!;
		// A control counts as shown when it is effectively visible and its bottom edge, mapped
		// into the window, lies within the client height. A failed mapping gives null, which
		// compares as false.
		bool Shown(Control control) => control.IsEffectivelyVisible && control.TranslatePoint(new Point(0, control.Bounds.Height), app.Window)?.Y <= app.Window.ClientSize.Height;
		// Each message is sent only once the composer is idle. After the second one, the
		// conversation is expected to raise a question.
		foreach (var said in new[] { "Первое", "how are you?" })
		{
			await StartedApp.Until(() => shell.Composer.IsIdle);
			shell.Composer.Text = said;
			shell.Composer.SendCommand.Execute(null);
		}
		await StartedApp.Until(() => shell.HasQuestion);
		var view = app.Window.GetVisualDescendants().OfType<ConversationView>().Single();
		Assert.True(Shown(view.GetVisualDescendants().OfType<ComposerView>().Single()));
		Assert.True(Shown(view.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == "Остановить")));
		// The first visible answer button is pressed, and the stub's reply naming «Кратко»
		// confirms which answer was sent.
		var answer = view.GetVisualDescendants().OfType<QuestionCard>().Single().GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible);
		Assert.True(Shown(answer));
		answer.Command!.Execute(null);
		await StartedApp.Until(() => shell.Messages.Any(message => message.IsAssistant && message.Text == "Вы написали: «Кратко»"));

		// Ctrl+N, delivered through the window's key handling, opens an empty chat.
		app.Window.KeyPress(Key.N, RawInputModifiers.Control, PhysicalKey.N, "n");
		await StartedApp.Until(() => shell.IsEmptyChat);
	}

	[AvaloniaFact]
	public async Task AChatASectionHostsGoesBackToTheSectionsPage()
	{
		// The stub is seeded with a chat called hosted. For both Agents and Projects, opening it
		// from the section shows the conversation with a back button named after the section.
		// Going back restores the very same page object.
		await using var app = await StartedApp.StartAsync(state => state.Chat.Open("hosted", null));
		await app.SignInAsync();
		var shell = app.Model.Shell!;
		foreach (var section in new[] { AppSection.Agents, AppSection.Projects })
		{
			shell.SelectRail(shell.Sections.Single(item => item.Id == section.Id));
			await StartedApp.Until(() => shell.SectionContent is not null);
			var page = shell.SectionContent;
			app.Model.Sections!.OpenChat("hosted", section);
			await StartedApp.Until(() => shell.ShowsConversation);
			var back = app.Window.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetName(button) == $"Назад в «{section.Title}»");
			Assert.True(back.IsEffectivelyVisible);
			back.Command!.Execute(null);
			Assert.Same(page, shell.SectionContent);
		}
	}

	[AvaloniaFact]
	public async Task KnowledgeAndCustomizationShowNoTabsOfTheirOwnBesideTheShellsSidebar()
	{
		await using var app = await StartedApp.StartAsync();
		await app.SignInAsync();
		var shell = app.Model.Shell!;
		// Selects a section and waits until its content holds a visible SectionPage, then returns
		// all the controls inside.
		async Task<IEnumerable<Control>> Open(AppSection section)
		{
			shell.SelectRail(shell.Sections.Single(item => item.Id == section.Id));
			await StartedApp.Until(() => shell.SectionContent?.GetVisualDescendants().OfType<SectionPage>().Any(page => page.IsEffectivelyVisible) == true);
			return shell.SectionContent!.GetVisualDescendants().OfType<Control>();
		}
		Assert.False((await Open(AppSection.Knowledge)).OfType<SegmentedTabs>().Single(tabs => tabs.Name == "AreaTabs").IsVisible);
		Assert.DoesNotContain((await Open(AppSection.Customization)).OfType<SectionPage>(), page => page.Title == AppSection.Customization.Title);
	}

	[AvaloniaFact]
	public async Task ChosenThemeReachesTheWindowAndTheSettingsFile()
	{
		await using var app = await StartedApp.StartAsync();
		await app.SignInAsync();
		app.Model.Shell!.OpenSettingsCommand.Execute(null);
		await StartedApp.Until(() => app.Model.Shell.Settings is not null);
		// Choosing Dark changes the model, the window's theme variant and the settings file, which
		// stores the choice in lower case.
		app.Model.Shell.Settings!.Themes.Single(option => option.Choice == AppearanceChoice.Dark).ChooseCommand.Execute(null);
		Assert.Equal(AppearanceChoice.Dark, app.Model.Appearance);
		Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, app.Window.RequestedThemeVariant);
		Assert.Contains("\"dark\"", File.ReadAllText(app.SettingsPath));
	}

	[AvaloniaFact]
	public async Task SignOutReturnsToSignIn()
	{
		await using var app = await StartedApp.StartAsync();
		await app.SignInAsync();
		await app.Model.SignOutAsync();
		await StartedApp.Until(() => app.Model.Shell is null && app.Window.GetVisualDescendants().OfType<SignInView>().Any());
	}

	[AvaloniaFact]
	public async Task QuickInputSendsIntoANewChat()
	{
		await using var app = await StartedApp.StartAsync();
		await app.SignInAsync();
		// A quick input that carries selected text creates exactly one chat on the stub.
		app.Model.Ask(new QuickInputRequest("Сколько будет два плюс два?", "выделенный текст", []));
		await StartedApp.Until(() => { lock (app.Stub.State.Gate) return app.Stub.State.Chat.Chats.Count == 1; });
	}

	[AvaloniaFact]
	public async Task GlobalSearchFindsAChatByItsTitle()
	{
		// The seeded title must reach the sidebar groups before search opens, and the lower-case
		// query finds it.
		await using var app = await StartedApp.StartAsync(state => state.Chat.Open(StubState.NewId(), null).Title = "Квартальный отчёт");
		await app.SignInAsync();
		var shell = app.Model.Shell!;
		await StartedApp.Until(() => shell.Groups.SelectMany(group => group.Items).Any(entry => entry.Title == "Квартальный отчёт"));
		app.Model.Shell!.OpenSearchCommand.Execute(null);
		await StartedApp.Until(() => app.Model.Shell.Search is { IsLoading: false });
		app.Model.Shell.Search!.Query = "квартальный";
		Assert.Equal("Квартальный отчёт", Assert.Single(app.Model.Shell.Search.Results).Entry.Title);
	}
}

/// <summary>Rules of the start's own small parts.</summary>
public sealed class StartRuleTests
{
	[Fact]
	public async Task ASecondLaunchHandsItsArgumentsToTheFirst()
	{
		// A unique name for each run keeps separate runs from sharing an instance. The second
		// Acquire returns null, and its arguments reach the first instance through Activated
		// within ten seconds.
		var name = "Zenvivia-test-" + Guid.NewGuid().ToString("N")[..8];
		using var first = SingleInstance.Acquire([], name)!;
		var handed = new TaskCompletionSource<string[]>();
		first.Activated += arguments => handed.TrySetResult(arguments);
		Assert.Null(await Task.Run(() => SingleInstance.Acquire(["--zenvivia-server", "http://localhost:1"], name)));
		Assert.Equal(["--zenvivia-server", "http://localhost:1"], await handed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
	}

	[Fact]
	public void SettingsStoreTheThemeLowerCaseAndTheServerAcrossRuns()
	{
		var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
		var server = ServerAddress.FromUserInput("https://ai.example.org")!;
		// Setting the properties writes the file without any explicit save. A new AppSettings
		// reads both values back, and a null path gives the Glass default.
		new AppSettings(path) { Appearance = AppearanceChoice.Light, StoredServer = server };
		Assert.Contains("\"light\"", File.ReadAllText(path));
		var read = new AppSettings(path);
		Assert.Equal((AppearanceChoice.Light, server), (read.Appearance, read.Server));
		Assert.Equal(AppearanceChoice.Glass, new AppSettings(null).Appearance);
	}

	[Theory]
	[InlineData(4, "Доброй ночи")]
	[InlineData(5, "Доброе утро")]
	[InlineData(12, "Добрый день")]
	[InlineData(18, "Добрый вечер")]
	[InlineData(23, "Доброй ночи")]
	public void GreetingFollowsTheHour(int hour, string greeting) => Assert.Equal(greeting, Greeting.For(new DateTime(2026, 1, 1, hour, 0, 0)));

	[Fact]
	public void LicenceNoticesFollowTheStatus()
	{
		// NotRequired produces no notice, while the other statuses each produce one with their own
		// tone, title or detail.
		Assert.Null(LicenseNotice.For(new LicenseStatus.NotRequired()));
		Assert.Equal(LicenseTone.Blocking, LicenseNotice.For(new LicenseStatus.Missing())!.Tone);
		Assert.Equal("Не удалось проверить лицензию", LicenseNotice.For(new LicenseStatus.Unverified())!.Title);
		Assert.StartsWith("Она выдана для другого сервера.", LicenseNotice.For(new LicenseStatus.Rejected(LicenseError.WrongServer))!.Detail);
	}
}
