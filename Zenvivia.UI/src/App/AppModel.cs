using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Styling;
using Avalonia.Threading;
using Zenvivia.Core;
using Zenvivia.Core.Chat;
using Zenvivia.Core.Screen;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Design;
using Zenvivia.UI.License;
using Zenvivia.UI.Local;
using Zenvivia.UI.MenuBar;
using Zenvivia.UI.QuickInput;
using Zenvivia.UI.Screen;
using Zenvivia.UI.Settings;
using Zenvivia.UI.Settings.Tabs;
using Zenvivia.UI.Shell;
using Zenvivia.UI.SignIn;
using Zenvivia.UI.Voice;

namespace Zenvivia.UI.App;

/// <summary>
/// The app's root model and the navigation between its screens. It is the seam where the <see cref="SignIn.SignInViewModel"/>
/// and <see cref="ShellViewModel"/> are connected: it owns the session, reacts to auth changes, and hands the chat their
/// requests and their assistant — and it is the one decision they do not make for themselves, because they know nothing more
/// than <see cref="AppServices"/> puts in front of them.
/// </summary>
public sealed class AppModel : Observable, IDisposable
{
	private readonly AppSettings settings;
	private readonly Func<ServerAddress, AppServices> connect;
	private readonly Action<Action> post;
	private readonly ScreenDependencies? screenDependencies;
	private AppServices services;
	private CancellationTokenSource? signInCancellation;
	private ChatController? chats;
	private SectionsController? sections;
	private LocalWorkHost? localWork;
	private bool isScreenLocked;
	private object? screen;
	private Task localWorkClosed = Task.CompletedTask;
	private MenuBarState menuBar = new();

	/// <summary>The short-lived outbox for a quick request's screenshots, so no capture is ever parked on the file copy.</summary>
	public ScreenshotOutbox Screenshots { get; init; } = ScreenshotOutbox.Shared;

	/// <param name="post">Moves completion handlers back onto the UI context. Production uses the Avalonia dispatcher;
	/// tests pass their own scheduler.</param>
	public AppModel(AppSettings settings, Func<ServerAddress, AppServices> connect, Action<Action>? post = null, ScreenDependencies? screen = null)
	{
		this.settings = settings;
		this.connect = connect;
		// Without a scheduler, handlers are posted to the Avalonia UI thread. Every auth and
		// sign-in result below goes through this.
		this.post = post ?? (delegate(Action action) { Dispatcher.UIThread.Post(action); });
		screenDependencies = screen;
		// The first services are built from the address the settings resolve at construction. The
		// handler is attached at once so no auth change is missed.
		services = connect(settings.Server);
		services.Auth.StateChanged += OnAuthStateChanged;
		License = new LicenseModel();
		// Licence access changes reach local work only while a shell is open; on welcome they are
		// dropped.
		License.AccessChanged += delegate(bool allowed) { localWork?.LicenseChanged(allowed); };
		// Attaching is posted rather than run inline, so it happens on the UI context after
		// construction.
		this.post(delegate { License.Attach(services.License, services.Gate); });
		SignIn = new SignInViewModel(
			settings.LaunchServer is not null ? settings.Server.ToString() : settings.StoredServer?.ToString() ?? "",
			delegate
			{
				SignInAsync();
			},
			CancelSignIn);
	}

	/// <summary>The welcome and pairing state machine; the window watches this while no session is open.</summary>
	public SignInViewModel SignIn { get; }

	/// <summary>The subscription. The window watches it above everything.</summary>
	public LicenseModel License { get; }

	/// <summary>The running shell, or <c>null</c> while the welcome screen holds the window.</summary>
	public ShellViewModel? Shell { get; private set; }

	/// <summary>The screen the window is showing right now — the welcome until a session opens, then the
	/// <see cref="ShellViewModel"/>; an open Settings tab replaces it until that tab is closed. Watching this (not
	/// <see cref="Shell"/>) is what puts Settings in front while it is open.</summary>
	public object? Screen
	{
		get => screen;
		private set => Set(ref screen, value);
	}

	/// <summary>The services behind this session: the address the server was resolved to and the client that signs in and calls
	/// it. Changing the stored server replaces this wholesale — every call is bound to one address.</summary>
	public AppServices Services => services;

	/// <summary>The theme the whole window wears, and the window's own choice for every control it owns — the window owns the
	/// glass even though the palette itself stays Avalonia's standard one, so a control that resolved its brushes at style
	/// time cannot be asked to flip a theme after it exists. Setting this both stores the choice (so the next launch opens
	/// with your colours, not a flash of whatever the defaults would be) and applies it immediately, which is what lets the
	/// control reveal preview each one.</summary>
	public AppearanceChoice Appearance
	{
		get => settings.Appearance;
		set
		{
			// An unchanged choice neither rewrites the settings file nor raises a change.
			if (settings.Appearance == value)
			{
				return;
			}
			settings.Appearance = value;
			Raise(nameof(Appearance));
		}
	}

	/// <summary>
	/// Opens on whatever the last run left behind. A stored session goes straight into the chat — the server is asked in the
	/// background — while the subscription supersedes it: a subscription that is not in a group signs you out, and a lapsed one holds
	/// everything until it is topped up.
	/// </summary>
	public void Start()
	{
		// A stored session opens the shell directly. Expired shows the notice and then the
		// welcome, and any other status shows the welcome alone.
		if (services.Auth.State.Status == AuthStatus.SignedIn)
		{
			ShowShell();
			return;
		}
		if (services.Auth.State.Status == AuthStatus.SignInRequired)
		{
			SignIn.Show(SignInPhase.Failed, "Вход истёк. Войдите заново.");
		}
		Screen = SignIn;
	}

	/// <summary>
	/// Runs pairing in a browser and keeps the welcome screen informed. The waiting screen's own Cancel button and a
	/// second Войти during an active attempt both land in a <see cref="OperationCanceledException"/> catch, which leaves
	/// the button back on <c>Войти</c> and drops the wait line — <see cref="CancelSignIn"/> is what triggers it. A
	/// timeout arrives through the same catch, shows its own message, and marks the single server address unhealthy
	/// because it is the only address the app has at runtime.
	/// </summary>
	public async Task SignInAsync()
	{
		// A press while an attempt is running, or with an invalid address, starts nothing.
		if (SignIn.IsBusy || !SignIn.IsAddressValid)
		{
			return;
		}
		// The address is applied before a token exists. A refusal returns with the phase
		// untouched, and no waiting screen is shown.
		if (!ApplyServerFromSignIn())
		{
			return;
		}
		var cancellation = new CancellationTokenSource();
		signInCancellation = cancellation;
		SignIn.Show(SignInPhase.WaitingForBrowser);
		try
		{
			// ConfigureAwait(false) lets the catches run off the UI thread, which is why they
			// update the welcome through post.
			await services.Auth.SignInAsync(cancellation.Token).ConfigureAwait(false);
		}
		catch (SignInException error)
		{
			post(delegate
			{
				SignIn.Show(
					error.Connection == ConnectionFailure.TimedOut ? SignInPhase.TimedOut : SignInPhase.Failed,
					error.Message);
			});
		}
		catch (OperationCanceledException)
		{
			// Back is not a failure: the attempt is over and the next one starts clean.
			post(delegate
			{
				SignIn.Show(SignInPhase.Idle);
			});
		}
		finally
		{
			cancellation.Dispose();
			// A newer attempt may already have replaced the field. Only the source this attempt
			// created is cleared, so it cannot cancel its successor.
			if (ReferenceEquals(signInCancellation, cancellation))
			{
				signInCancellation = null;
			}
		}
	}

	/// <summary>
	/// Takes back the welcome waiting that <see cref="SignInAsync"/> started and is awaiting. A no-op when no sign-in is in
	/// flight, so a stale click — the window already left the screen — costs nothing. The abort is delivered through
	/// <c>Authenticator.SignInAsync</c>'s own cancellation inside the Zenvivia.Core lane, which also closes a sign-in that
	/// had already reached its callback page; that is still Back, not a failure, because the attempt is over.
	/// </summary>
	public void CancelSignIn()
	{
		signInCancellation?.Cancel();
	}

	/// <summary>
	/// Takes the server from the welcome field before opening the browser, refusing a blank or malformed
	/// address so the phase stays on the welcome and the message stays put. A valid new address drops
	/// the session and the cached results from the old installation.
	/// </summary>
	private bool ApplyServerFromSignIn()
	{
		// A launch address fixes the server for the run, so the typed text is ignored.
		if (settings.LaunchServer is not null)
		{
			return true;
		}
		var text = SignIn.ServerAddress.Trim();
		// Blank text means "no stored address", which falls back to production. Text that is not
		// blank but does not parse refuses the sign-in.
		var typed = text.Length == 0 ? null : ServerAddress.FromUserInput(text);
		if (text.Length > 0 && typed is null)
		{
			return false;
		}
		// The same address keeps the current client and session. Only a real change reconnects.
		if (Equals(typed, settings.StoredServer))
		{
			return true;
		}
		settings.StoredServer = typed;
		Reconnect();
		return true;
	}

	/// <summary>
	/// Builds a fresh client against the server the settings hold — called once an address changes, so deleting
	/// the stored one takes effect without relaunching (change the address, sign in again). Nothing survives
	/// from the old client by hand: the backlog, the worker host and the model snapshot cache all live in it.
	/// </summary>
	private void Reconnect()
	{
		// Local work is closed first because its host holds the old services. The old handler is
		// detached before disposal, so the retired client cannot move the window.
		CloseLocalWork();
		services.Auth.StateChanged -= OnAuthStateChanged;
		services.Dispose();
		services = connect(settings.Server);
		services.Auth.StateChanged += OnAuthStateChanged;
		License.Attach(services.License, services.Gate);
	}

	/// <summary>
	/// Signs out. Clearing the session raises the auth change that takes the window back to welcome — the only place
	/// that ownership transition happens, so sign-out and an expired session can never disagree about what the window is.
	/// </summary>
	public async Task SignOutAsync()
	{
		await services.Auth.SignOutAsync().ConfigureAwait(false);
	}

	/// <summary>
	/// Welcome and the shell are two roots, so the transition between them is this one method — on the UI thread, because
	/// a session can end on any thread (idle eviction, a failed refresh) and the window must learn about it there.
	/// SignedIn builds the shell; SignedOut empties it; Expired keeps the model's notice. A SignedIn while a shell is already up changes
	/// nothing: it is the same session, and rebuilding would throw away an open window over bookkeeping.
	/// </summary>
	private void OnAuthStateChanged(AuthState state)
	{
		// A status outside the three cases leaves the window as it is.
		post(delegate
		{
			switch (state.Status)
			{
				case AuthStatus.SignedIn:
					if (Shell is null)
					{
						// A pairing that ended with you on Settings → SignedOut on the footer must not put a
						// "Вход истёк"/Failed error back in front of a session that is now live, and the welcome must
						// not outlive the shell it was pairing for.
						SignIn.Show(SignInPhase.Idle);
						ShowShell();
					}
					break;
				case AuthStatus.SignedOut:
					CloseShell();
					SignIn.Show(SignInPhase.Idle);
					Screen = SignIn;
					break;
				case AuthStatus.SignInRequired:
					CloseShell();
					SignIn.Show(SignInPhase.Failed, "Вход истёк. Войдите заново.");
					Screen = SignIn;
					break;
			}
		});
	}

	private void ShowShell()
	{
		// The greeting belongs to two facts at once: the hour and whose it is — and the second is not known until the
		// account record lands, so the card starts with the hour alone and the real greeting joins it then. A session that
		// cannot be identified keeps the hour-only greeting forever rather than being told a name that is not its own.
		var opened = new ShellViewModel { Greeting = Greeting.For(DateTime.Now), License = License };
		// The sign-out task is not awaited, and the window is moved by the resulting auth change,
		// not here.
		opened.SignOutRequested += delegate
		{
			SignOutAsync();
		};
		// The controller and rail do not exist yet when the host is built. Its delegates read them
		// lazily and get an empty OpenChat and FeatureAccess.None until they are assigned further
		// down.
		ChatController? controller = null;
		SectionsController? rail = null;
		var local = new LocalWorkHost(
			opened,
			services,
			delegate { return controller?.OpenChatFacts ?? new OpenChat(); },
			delegate { return rail?.Access ?? Zenvivia.Core.FeatureAccess.None; },
			delegate { return License.Status.AllowsWork; },
			work => work.Settings(opened.Account, settings.Server.ToString(), LaunchAtLogin?.IsEnabled ?? false, License.Summary),
			delegate { return FolderPicker; },
			delegate { return FolderRevealer; },
			post,
			new ScreenWorkModel(screenDependencies, post),
			delegate { return StopShortcut; },
			Screenshots);
		// A lock that arrived while welcome was up is replayed, so a new shell starts locked.
		if (isScreenLocked)
		{
			local.Screen.Model.SetScreenLocked(true);
		}
		local.MenuBarChanged += delegate
		{
			// A host that closed while its window was still settling must not reclaim the module for the shell that has
			// already replaced it.
			if (ReferenceEquals(localWork, local))
			{
				MenuBar = local.MenuBar;
			}
		};
		opened.EntrySelected += delegate(SidebarEntry entry)
		{
			// Chat and agent entries are handled by the chat side. Every other entry opens
			// Settings on the Folders tab.
			if (entry.IsChat || entry.IsAgent)
			{
				return;
			}
			opened.OpenSettingsCommand.Execute(null);
			var tabs = opened.SettingsTabs;
			if (tabs is not null)
			{
				tabs.Tab = SettingsTab.Folders;
			}
		};
		opened.SettingsRequested += delegate
		{
			// Each request builds a fresh settings model that captures the current appearance,
			// account, address and licence summary.
			opened.Settings = new SettingsViewModel(
				Appearance,
				opened.Account,
				settings.Server.ToString(),
				License.Summary,
				delegate(AppearanceChoice choice) { Appearance = choice; },
				opened.RequestSignOut,
				delegate { opened.Settings = null; opened.SettingsTabs = null; },
				LaunchAtLogin,
				QuickInputShortcut,
				StopShortcut);
			opened.SettingsTabs = local.OpenSettings(opened.Settings);
		};
		// Shell, screen, host and menu are published before the chat controller exists. The lazy
		// delegates above cover that gap.
		Shell = opened;
		Screen = opened;
		localWork = local;
		MenuBar = local.MenuBar;
		controller = new ChatController(
			opened, ChatStack.Over(services.Api), new SettingsModelPreference(settings),
			refusal: delegate { return License.Refusal; },
			voice: VoiceAudio is not null
				? VoiceStack.Over(services.Api, services.Auth, VoiceAudio, ApiResponses.Over(services.Server, services.Auth, services.Transport, services.Gate))
				: null,
			work: local.Work);
		chats = controller;
		rail = new SectionsController(opened, controller, services.Account);
		sections = rail;
		controller.IsSectionChat = delegate { return rail.HostsChat; };
		new SectionHub(rail, services, controller, local);
		// The previous host's Settled task is captured here, so the new host is not readied before
		// the old one has finished closing.
		EnterMainAsync(local, controller.StartAsync(), rail.StartAsync(), localWorkClosed);
	}

	private static async Task EnterMainAsync(LocalWorkHost local, Task loadingChats, Task loadingAccess, Task previousClosed)
	{
		try
		{
			// Ready runs once chats, access and the previous close have all finished, whether they
			// succeeded or failed. Only OutOfMemoryException stops it.
			await Task.WhenAll(loadingChats, loadingAccess, previousClosed);
		}
		catch (Exception e) when (e is not OutOfMemoryException)
		{
			// Their failures belong to their own rails and have already been shown there.
		}
		local.Ready();
	}

	/// <summary>
	/// The local-work host for the open shell, or <c>null</c> while the welcome screen is up. The window subscribes to
	/// its approval requests and routes the answer back through <see cref="Decide"/>.
	/// </summary>
	public LocalWorkHost? LocalWork => localWork;

	/// <summary>Where the window asks for a folder to grant — <c>null</c> until it wires its unwrapped picker.</summary>
	public IFolderPicker? FolderPicker { get; set; }

	/// <summary>Where the window hands a folder's path to the file manager — macOS' Finder, always the revealer.</summary>
	public IFolderRevealer? FolderRevealer { get; set; }

	/// <summary>
	/// The macOS menu module for the open shell, or an empty one while the welcome screen is up. The module queries
	/// its own state; the window only hosts it.
	/// </summary>
	public MenuBarState MenuBar
	{
		get => menuBar;
		private set => Set(ref menuBar, value);
	}

	/// <summary>
	/// Carries the user's verdict on an approval request to the host that asked, which either continues
	/// the worker or finishes the action with a rejection.
	/// </summary>
	public void Decide(PermissionRequest request, PermissionDecision decision)
	{
		// With no open host the verdict is dropped.
		localWork?.Work.Decide(request, decision);
	}

	/// <summary>Forwards the current lock state to the one route screenshots can arrive by.</summary>
	public void SetScreenLocked(bool locked)
	{
		// The flag is kept so a shell opened later is built locked.
		isScreenLocked = locked;
		localWork?.Local.SetScreenLocked(locked);
		localWork?.Screen.Model.SetScreenLocked(locked);
	}

	/// <summary>This device's screen rail, or <c>null</c> while the welcome screen is up.</summary>
	public ScreenWorkModel? ScreenWork => localWork?.Screen.Model;

	/// <summary>The composer's root rail, or <c>null</c> while the welcome screen is up.</summary>
	public SectionsController? Sections => sections;

	/// <summary>A fresh recording of the microphone — wired by the window to the capture layer's own recorder, since Zenvivia.Core's
	/// <see cref="IVoiceAudio"/> is what VoiceStack types against. <c>null</c> until the window wires it: the chat model then
	/// simply has no microphone.</summary>
	public IVoiceAudio? VoiceAudio { get; set; }
	public ILaunchAtLogin? LaunchAtLogin { get; set; }

	/// <summary>
	/// The chord the user has a shortcut bound to, or <c>null</c> for none. The graph cannot itself read an accelerator
	/// Avalonia keeps to <c>(key, modifiers)</c> with no string form, so the window owns the chord and pushes the spoken
	/// form here — and a remembered choice is out before the window has anything to bind, which this property holds for the
	/// Settings page to show until the chord lands.
	/// </summary>
	public string? QuickInputShortcut { get; set; }

	/// <summary>The chord that stops the response and every local worker — <c>null</c> while none is bound.</summary>
	public string? StopShortcut { get; set; }

	/// <summary>
	/// Whether a quick request has anywhere to live: a session is open and its chat is running. Welcome
	/// holds neither, so the global shortcut and Submit are refused there instead of wiping the model.
	/// </summary>
	public bool CanAsk => Shell is not null && chats is not null;

	/// <summary>
	/// Fills the composer from what the single-line dialog captured and sends it through the same path as the
	/// visible field — never the private send command, which skips the no-selection and contact gates. The
	/// selection becomes a quotation ahead of the typed text, because the chat has no field of its own for it.
	/// </summary>
	public void Ask(QuickInputRequest request)
	{
		var open = Shell;
		if (open is null || chats is null)
		{
			return;
		}
		// A quick request always starts a new chat in the chats section, never inside the
		// conversation on screen.
		sections?.ShowChats();
		chats.NewChat();
		var selection = request.Selection?.Trim() ?? "";
		var text = request.Text.Trim();
		// With selection "a\r\nb" and text "hi" the composer holds "> a\n> b\n\nhi". An empty
		// selection leaves the text alone.
		open.Composer.Text = selection.Length == 0 ? text : Quoted(selection) + "\n\n" + text;
		// With files, the text and files are offered to the composer and not sent. Without files,
		// the send runs only if the command allows it.
		if (request.Files.Count == 0)
		{
			if (open.Composer.SendCommand.CanExecute(null))
			{
				open.Composer.SendCommand.Execute(null);
			}
		}
		else
		{
			open.Composer.Offer(request.Files);
		}
	}

	/// <summary>
	/// CRLF is folded first so no line keeps a stray '\r'. An empty line becomes "&gt; ".
	/// </summary>
	internal static string Quoted(string text) => string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(line => "> " + line));

	/// <summary>Stops the visible response and calls the same shared stop as every local worker.</summary>
	public void StopEverything()
	{
		Shell?.Composer.StopCommand.Execute(null);
	}

	/// <summary>The shell's chat collaborator for the quick-request wiring and its tests; <c>null</c> on welcome.</summary>
	public ChatController? Chats => chats;
	/// <summary>
	/// Tear-down runs rails first, then chats, then local work. Callers set Screen themselves
	/// afterwards.
	/// </summary>
	private void CloseShell()
	{
		sections?.Dispose();
		sections = null;
		chats?.Dispose();
		chats = null;
		CloseLocalWork();
		localWork = null;
		MenuBar = new();
		Shell = null;
	}

	private void CloseLocalWork()
	{
		var host = localWork;
		if (host is null)
		{
			return;
		}
		host.Close();
		// The next host of the same kind is opened immediately — on this same tick whenever it is the other side of a screen
		// switch. Its window wires its handler against the very module the agent host is guaranteed to retire as it closes,
		// so the new window's retire-on-close would clear that module and hide a window that was just built around it. It
		// must wait for what this one did to the shared owners, which a caller can rely on because closing
		// completes before opening begins.
		localWorkClosed = host.Settled;
	}

	public void Dispose()
	{
		// Dispose cancels any sign-in and shuts the host down with Shutdown rather than Close. No
		// later auth change can reach this model.
		signInCancellation?.Cancel();
		License.Dispose();
		sections?.Dispose();
		chats?.Dispose();
		localWork?.Shutdown();
		services.Auth.StateChanged -= OnAuthStateChanged;
		services.Dispose();
	}
}

/// <summary>
/// The time-of-day greeting on the empty chat card. Pulled out of the view so it can be checked without one, and so the
/// hour it ends at can be seen in one place.
/// </summary>
public static class Greeting
{
	/// <summary>"Доброе утро" / "Добрый день" / "Добрый вечер" / "Доброй ночи" for the given local time.</summary>
	public static string For(DateTime now) => now.Hour switch
	{
		>= 5 and < 12 => "Доброе утро",
		>= 12 and < 18 => "Добрый день",
		>= 18 and < 23 => "Добрый вечер",
		_ => "Доброй ночи"
	};
}

/// <summary>
/// What a live session is built from: the resolved address, the one HTTP transport every authenticated
/// call shares, and the session verifier that closes the GET-has-no-body gap on <c>/api/messages</c>,
/// <c>/api/attachments/{id}</c> and <c>/api/home</c>. Kept apart from <see cref="AppModel"/> so a fake transport
/// and an in-memory store can stand in for all of them in the tests, which is where "closing the
/// application during verification does not cancel verification" gets proved.
/// </summary>
public sealed class AppServices : IDisposable
{
	private readonly IDisposable? ownedTransport;

	public AppServices(ServerAddress server, IHttpTransport transport, ISessionStore sessions, IWebSignInPresenter signIn, bool ownsTransport = false, LicenseSetup? license = null, LocalWorkSetup? local = null)
	{
		Server = server;
		Transport = transport;
		Local = local;
		Auth = new Authenticator(
			new OAuthClient(server, transport),
			sessions,
			signIn,
			deviceSigner: local is { HasDeviceKey: true } ? new DeviceSigner(local.Sign) : null);
		Gate = new LicenseGate();
		// Without licence setup the runtime is built from LicenseSetup.NotRequired.
		License = (license ?? LicenseSetup.NotRequired).Runtime(server, transport);
		Api = new ApiClient(server, Auth, transport, Gate);
		Account = new AccountService(Api);
		// The transport is disposed only when ownership was passed in and it implements
		// IDisposable.
		ownedTransport = ownsTransport ? transport as IDisposable : null;
	}

	public ServerAddress Server { get; }
	public Authenticator Auth { get; }
	public ApiClient Api { get; }
	public IHttpTransport Transport { get; }
	public LicenseGate Gate { get; }
	public LicenseRuntime License { get; }
	public AccountService Account { get; }
	public LocalWorkSetup? Local { get; }

	/// <summary>The production wiring: the fixed server, the platform routing table, and the session file with a per-launch
	/// fallback. The fallback is what keeps sign-in alive on a spot where the cache folder cannot be written —
	/// <c>ZENVIVIA_TEST_NO_CACHE</c> points exactly there, and prompting on every launch with a sign-in that then fails to stick
	/// would be worse than a session that does not outlive the process.</summary>
	public static AppServices Live(ServerAddress server, AppSettings settings, LocalWorkSetup? local = null)
		=> new(
			server,
			new HttpClientTransport(),
			new FileSessionStore(FileSessionStore.DefaultFolder(), server),
			new LoopbackSignInPresenter(OpenInBrowser),
			ownsTransport: true,
			LicenseSetup.Standard(new SettingsLicenseStore(settings)),
			local);

	public static void OpenInBrowser(Uri address)
	{
		// UseShellExecute hands the URL to the system's default handler. The process handle is
		// released at once and never waited on.
		var info = new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true };
		using var process = Process.Start(info);
	}

	public void Dispose() => ownedTransport?.Dispose();
}

/// <summary>
/// The palette names' public spoken form. Kept apart from <see cref="AppearanceControl"/> because the root owns applying
/// them (the root wears the glass) while the control only offers and previews the choices.
/// </summary>
public static class AppearanceChoices
{
	/// <summary>
	/// Any value not named maps to the glass title and theme, matching the settings default.
	/// </summary>
	public static string Title(this AppearanceChoice choice) => choice switch
	{
		AppearanceChoice.System => "Системная",
		AppearanceChoice.Light => "Светлая",
		AppearanceChoice.Dark => "Тёмная",
		_ => "Стекло"
	};

	public static ThemeVariant Theme(this AppearanceChoice choice) => choice switch
	{
		AppearanceChoice.System => ThemeVariant.Default,
		AppearanceChoice.Light => ThemeVariant.Light,
		AppearanceChoice.Dark => ThemeVariant.Dark,
		_ => ZenviviaThemes.Glass
	};
}

/// <summary>
/// The subscription's mirror of the last answer the server gave: a grant the server has already ended — a
/// lapsed term, a refund — would otherwise still be honoured for the twenty-four hours of its token, because nothing else
/// here contacts the server again until the next launch.
/// </summary>
public sealed class SettingsLicenseStore : ILicenseMemoryStore
{
	private AppSettings settings;

	public SettingsLicenseStore(AppSettings settings)
	{
		this.settings = settings;
	}

	public LicenseMemory? Load() => settings.License;
	public void Save(LicenseMemory memory) => settings.License = memory;
}

/// <summary>
/// The model the user had open in one state at a time, moved by three transitions and nothing else: asking a
/// question about a model changes that model alone, changing it writes the new one to the client's own store, and asking
/// about another conversation must not change anything at all. Anything in between is that last thing again — and in
/// particular a reply's echo must never be readable back as the user's own last selection, which a second place holding
/// this value, or a write that listens to the graph rather than the screen, would allow.
/// </summary>
public sealed class SettingsModelPreference : IModelPreferenceStore
{
	private AppSettings settings;

	public SettingsModelPreference(AppSettings settings)
	{
		this.settings = settings;
	}

	/// <summary>The model the last conversation had open, or <c>null</c> — which the graph reads as <c>auto</c>.</summary>
	public string? Load() => settings.Model;

	/// <summary>Defers to <c>auto</c> by clearing what a null would erase the meaning of.</summary>
	public void Save(string? modelId) => settings.Model = modelId;
}

/// <summary>
/// Two user choices the client owns and nothing else stores: which palette the
/// window wears, and which address it calls. Storing the address here is what keeps
/// ServerConfig.json the only file in the installation this process never edits
/// — its child reads that value on every launch and would put it straight
/// back. Neither setting is secret; the session file carries the only one that is.
/// </summary>
public sealed class AppSettings
{
	private readonly string? path;
	private JsonObject values;
	/// <summary>
	/// One lock guards the in-memory JSON for every getter and every Change.
	/// </summary>
	private readonly Lock gate = new();

	/// <param name="path">The settings file, or <c>null</c> to keep the choices in memory for the run.</param>
	/// <param name="launchServer">An address fixed for this run (<c>--zenvivia-server</c>): nothing the user picks
	/// stores under the production key, and signing in cannot switch it either.</param>
	public AppSettings(string? path = null, ServerAddress? launchServer = null)
	{
		this.path = path;
		LaunchServer = launchServer;
		// The file is read once. Afterwards the in-memory object is the source, and each change
		// rewrites the file from it.
		values = Read(path);
	}

	/// <summary>Under the user's own application-data folder, next to the session — never inside the installation.</summary>
	public static string DefaultPath() => System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Zenvivia",
		"settings.json");

	/// <summary>The fixed address from <c>--zenvivia-server</c>, or <c>null</c> when this run uses the stored one.
	/// It is argument order independent, so a verifier can exercise sign-in and a refused account
	/// without perturbing this installation's choice.</summary>
	public ServerAddress? LaunchServer { get; }

	/// <summary>
	/// The address every call and the sign-in dialog use. The production address until the user enters another on
	/// the welcome screen; an unreadable stored value is treated as absent rather than trusted. A launch-time
	/// address wins for the whole run and is never written back, so the next plain launch is production again.
	/// </summary>
	public ServerAddress Server => LaunchServer ?? StoredServer ?? ServerAddress.Production;

	/// <summary>The address the user typed on the welcome screen, or <c>null</c> while the installation choice stands.</summary>
	public ServerAddress? StoredServer
	{
		// An unparseable stored value reads as null, so Server falls back to production.
		get => ServerAddress.FromUserInput(Text("server"));
		set => Change(delegate
		{
			if (value is null)
			{
				values.Remove("server");
				return;
			}
			values["server"] = value.ToString();
		});
	}

	public AppearanceChoice Appearance
	{
		// Parsing ignores case because values are stored lower-case. A missing or unknown theme
		// reads as Glass.
		get => Enum.TryParse<AppearanceChoice>(Text("theme"), ignoreCase: true, out var choice)
			? choice
			: AppearanceChoice.Glass;
		set => Change(delegate { values["theme"] = value.ToString().ToLowerInvariant(); });
	}

	/// <summary>
	/// The model the last conversation had open, or <c>null</c> for <c>auto</c>. A user setting like theme and address —
	/// never written by the graph, which asks through <see cref="ChatController.Reply"/> — because a value that
	/// outlived the process would make the first question after a restart speak for the user though no reply had been given.
	/// </summary>
	public string? Model
	{
		get
		{
			var value = Text("model");
			// An empty string reads as null, the same as a missing key.
			return value is { Length: > 0 } ? value : null;
		}
		set => Change(delegate
		{
			// Null and empty both remove the key rather than store an empty value.
			if (string.IsNullOrEmpty(value))
			{
				values.Remove("model");
				return;
			}
			values["model"] = value;
		});
	}

	/// <summary>
	/// The subscription token and the last answer recorded against it. An empty memory clears the key outright, so
	/// signing out of the subscription leaves nothing behind for the next launch to trust. The token part is this installation's own
	/// choice and never the host's decision: a key belongs to it and only it.
	/// </summary>
	public LicenseMemory License
	{
		get
		{
			using var locked = gate.EnterScope();
			return LicenseMemory.FromJson(values["license"]);
		}
		set => Change(delegate { values["license"] = value.ToJson(); });
	}

	private string? Text(string name)
	{
		using var locked = gate.EnterScope();
		return Json.Str(values[name]);
	}

	/// <summary>Reads, writes and flushes under <see cref="gate"/>. A caller must therefore never hold the lock
	/// when a sign-in may later be setting its fields.</summary>
	private void Change(Action change)
	{
		// The change and the file write share one lock, so two writers cannot interleave. A failed
		// write leaves the in-memory value changed.
		using var locked = gate.EnterScope();
		change();
		Write();
	}

	private static JsonObject Read(string? path)
	{
		// A missing file, or content that is not a JSON object, starts from empty settings.
		if (path is null || !File.Exists(path))
		{
			return new JsonObject();
		}
		try
		{
			return Json.Parse(File.ReadAllBytes(path)) as JsonObject ?? new JsonObject();
		}
		catch (IOException)
		{
			return new JsonObject();
		}
	}

	private void Write()
	{
		if (path is null)
		{
			return;
		}
		try
		{
			// The folder is created on each write so a first run can store its choice. The whole
			// object is rewritten each time.
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
			File.WriteAllText(path, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			// A choice that could not be stored costs the next launch its palette, nothing more.
		}
	}
}
