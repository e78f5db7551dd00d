using Zenvivia.Core;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.SignIn;

/// <summary>The sign-in box's state: the entered server address and login phase.</summary>
public sealed class SignInViewModel : Observable
{
    private SignInPhase phase;
    private string? errorMessage;
    private string serverAddress;
    private bool showsServer;

    /// <summary>
    /// An empty address means none was given; it counts as valid, so sign-in is allowed without
    /// one.
    /// </summary>
    public SignInViewModel(string serverAddress = "", Action? onSignIn = null, Action? onCancel = null)
    {
        this.serverAddress = serverAddress;
        // CanSignIn reads both phase and address, so the setters of each call
        // RaiseCanExecuteChanged to keep this command's enabled state current.
        SignInCommand = new Command(() => onSignIn?.Invoke(), () => CanSignIn);
        CancelCommand = new Command(() => onCancel?.Invoke());
        ToggleServerCommand = new Command(() => ShowsServer = !ShowsServer);
    }

    public Command SignInCommand { get; }
    public Command CancelCommand { get; }
    public Command ToggleServerCommand { get; }

    public SignInPhase Phase
    {
        get => phase;
        private set
        {
            // A repeated phase raises nothing here, though Show still replaces the error.
            if (!Set(ref phase, value)) return;
            // Each of these is computed from the phase and has no backing field, so its change
            // must be raised here.
            Raise(nameof(IsBusy));
            Raise(nameof(IsWaitingForBrowser));
            Raise(nameof(ButtonTitle));
            Raise(nameof(CanEditServer));
            SignInCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>What is shown beside the button; <c>null</c> while there is nothing to say.</summary>
    public string? ErrorMessage
    {
        get => errorMessage;
        private set
        {
            if (Set(ref errorMessage, value)) Raise(nameof(HasError));
        }
    }

    /// <summary>
    /// An empty error counts as none, so a failure shown with "" displays no error text.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(errorMessage);

    /// <summary>The address of the server to sign into, exactly as the person typed it.</summary>
    public string ServerAddress
    {
        get => serverAddress;
        set
        {
            if (!Set(ref serverAddress, value)) return;
            Raise(nameof(IsAddressValid));
            Raise(nameof(IsAddressInvalid));
            Raise(nameof(ServerTitle));
            SignInCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>Whether the "Сервер" disclosure beneath the sign-in button is expanded.</summary>
    public bool ShowsServer
    {
        get => showsServer;
        set => Set(ref showsServer, value);
    }

    /// <summary><c>true</c> while the typed address is empty (meaning none was given) or usable.</summary>
    /// <remarks>
    /// The decision itself is <see cref="Zenvivia.Core.ServerAddress.FromUserInput"/>'s.
    /// </remarks>
    public bool IsAddressValid
        => string.IsNullOrWhiteSpace(serverAddress) || Zenvivia.Core.ServerAddress.FromUserInput(serverAddress) is not null;

    public bool IsAddressInvalid => !IsAddressValid;

    /// <summary>The address as the box reports it once collapsed — what a collapsed disclosure shows instead of nothing.</summary>
    public string ServerTitle => string.IsNullOrWhiteSpace(serverAddress) ? "Адрес сервера" : serverAddress.Trim();

    /// <summary>True while a sign-in is underway, so editing is locked and a second one cannot begin.</summary>
    public bool IsBusy => phase is SignInPhase.WaitingForBrowser or SignInPhase.Finishing;

    public bool IsWaitingForBrowser => phase == SignInPhase.WaitingForBrowser;

    /// <summary>The address is not editable while a sign-in is using it, so one attempt cannot be reconfigured under itself.</summary>
    public bool CanEditServer => !IsBusy;

    /// <summary>Whether "Войти" can be pressed: nothing is running and the address is usable.</summary>
    public bool CanSignIn => !IsBusy && IsAddressValid;

    /// <summary>
    /// Every phase other than these two, Failed included, offers the plain sign-in wording.
    /// </summary>
    public string ButtonTitle => phase switch
    {
        SignInPhase.WaitingForBrowser => "Ждём вход в браузере…",
        SignInPhase.Finishing => "Завершаем вход…",
        _ => "Войти"
    };

    /// <summary>Moves to a new phase, keeping an error only while the phase is <see cref="SignInPhase.Failed"/>.</summary>
    public void Show(SignInPhase next, string? error = null)
    {
        // The error is set before the phase so anything reacting to the phase change already sees
        // the matching error; an error passed with any other phase is dropped.
        ErrorMessage = next == SignInPhase.Failed ? error : null;
        Phase = next;
    }

}
