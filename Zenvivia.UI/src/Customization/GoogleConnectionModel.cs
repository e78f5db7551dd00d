using Avalonia.Threading;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Google connection shared by the interaction wizard and the settings integrations list.
/// Signing in opens the authorization address in the browser, then polls the connection status
/// until it turns active or the wait times out, and finally verifies the integration.
/// </summary>
internal sealed class GoogleConnectionModel : Model
{
    /// <summary>
    /// A 3-second interval over the 5-minute timeout allows at most 100 status checks per wait.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    private readonly CustomizationContext context;
    private readonly Action? onActive;
    private Loadable<GoogleConnectionStatus> status;
    private bool isWaiting;
    private bool isTimedOut;
    private bool isChecking;

    /// <summary>Sign-in link the operating system could not open, kept for copying.</summary>
    private Uri? unopenedUrl;
    private CancellationTokenSource? polling;

    public GoogleConnectionModel(
        string integrationId,
        CustomizationContext context,
        Action? onActive = null)
    {
        this.context = context;
        this.onActive = onActive;
        IntegrationId = integrationId;
    }

    public string IntegrationId { get; }

    public Loadable<GoogleConnectionStatus> Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    public bool IsWaiting
    {
        get => isWaiting;
        private set => Set(ref isWaiting, value);
    }

    public bool IsTimedOut
    {
        get => isTimedOut;
        private set => Set(ref isTimedOut, value);
    }

    public bool IsChecking
    {
        get => isChecking;
        private set => Set(ref isChecking, value);
    }

    public Uri? UnopenedUrl
    {
        get => unopenedUrl;
        private set => Set(ref unopenedUrl, value);
    }

    /// <summary>
    /// Account and granted services as label–value rows for a detail card. Sending messages is
    /// only ever named when it is actually granted.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> Rows(GoogleConnectionStatus status)
    {
        // Any grant other than "read" or "write", including none, drops that service. An empty
        // result reads "нет доступа".
        var services = new[]
            {
                ("gmail", "Gmail"), ("calendar", "Календарь"), ("drive", "Drive"),
                ("docs", "Docs"), ("sheets", "Sheets"), ("slides", "Slides")
            }.Select(service => (service.Item1, Label: service.Item2, Granted: status.Services.Get(service.Item1)))
            .Select(service => service.Granted switch
            {
                "read" => service.Label + " — чтение",
                "write" => service.Label + " — чтение и изменение",
                _ => null
            })
            .OfType<string>()
            .ToList();
        return
        [
            new("Аккаунт", status.Account ?? "не указан"),
            new(
                "Сервисы",
                services.Count == 0 ? "нет доступа" : string.Join(", ", services)),
            new("Отправка писем", status.IsSendEnabled
                ? "разрешена"
                : "нет, только черновики")
        ];
    }

    /// <summary>Fetches status once per presentation.</summary>
    public async Task LoadAsync()
    {
        if (!Status.IsIdle) return;
        await RefreshAsync();
    }

    /// <summary>
    /// Checks the connection, leaving any earlier status in place while a recheck is in flight
    /// so the screen never flashes to a loading indicator. Returns the status, or <c>null</c>
    /// when the check could not complete.
    /// </summary>
    public async Task<GoogleConnectionStatus?> RefreshAsync()
    {
        if (Status.Value is null) Status = Loadable<GoogleConnectionStatus>.Loading;
        try
        {
            GoogleConnectionStatus fresh = await context.Services.Integrations
                .GoogleStatusAsync(IntegrationId);
            Status = Loadable<GoogleConnectionStatus>.Loaded(fresh);
            return fresh;
        }
        catch (Exception ex)
        {
            // A cancelled check returns null without marking the status failed.
            if (ServiceErrors.IsCancellation(ex)) return null;
            // A failed recheck keeps the earlier status rather than replacing it with an error.
            if (Status.Value is null)
            {
                Status = Loadable<GoogleConnectionStatus>.Failed(
                    "Не удалось получить статус входа в Google.");
            }
            return null;
        }
    }

    /// <summary>
    /// Opens the sign-in address in the browser and starts waiting. An address the browser could
    /// not take is recorded on <see cref="UnopenedUrl"/>.
    /// </summary>
    public void Begin(Uri url)
    {
        Open(url);
    }

    /// <summary>
    /// Opens the sign-in address of a pending login, or finishes at once when the connection
    /// is already active.
    /// </summary>
    public async Task SignInAsync()
    {
        IsTimedOut = false;
        UnopenedUrl = null;
        GoogleConnectionStatus? current = await RefreshAsync();
        // A failed check opens nothing and starts no wait.
        if (current is null) return;
        // An inactive status without an address falls through both branches and does nothing.
        if (!current.IsActive && current.AuthorizeUrl is { } url)
        {
            Open(url);
        }
        else if (current.IsActive)
        {
            await FinishAsync();
        }
    }

    /// <summary>Confirms a login completed outside the window, ending any wait.</summary>
    public async Task CheckAsync()
    {
        if (IsChecking) return;
        IsChecking = true;
        try
        {
            GoogleConnectionStatus? current = await RefreshAsync();
            // Finishing happens only while a wait runs or after it timed out. Checking an already
            // connected integration never verifies again or calls onActive twice.
            if (current is { IsActive: true } && (IsWaiting || IsTimedOut))
            {
                // Cancels polling before finishing, so the poll loop's post-request cancellation
                // check keeps it from finishing a second time.
                StopWaiting();
                await FinishAsync();
            }
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>Copies an unopened sign-in address for manual delivery.</summary>
    public void CopyLink()
    {
        if (UnopenedUrl is not { } link) return;
        context.CopyText(link.AbsoluteUri);
        context.Notify(KitTone.Success, "Ссылка входа скопирована");
    }

    public void StopWaiting()
    {
        polling?.Cancel();
        polling = null;
        IsWaiting = false;
    }

    private void Open(Uri url)
    {
        // Waiting still starts when the browser could not open the address, so a login made
        // through the copied link is still picked up.
        UnopenedUrl = context.OpenUrl(url) ? null : url;
        IsTimedOut = false;
        IsWaiting = true;
        // Cancelling the earlier token keeps a single loop per model. A replaced loop exits at its
        // next cancellation check.
        polling?.Cancel();
        var cancellation = polling = new CancellationTokenSource();
        // The deadline is fixed when the wait starts. Opened at t, the first wake at or after t +
        // 5 min ends the wait.
        DateTimeOffset deadline = context.Now() + Timeout;
        Detached.Run(() => PollAsync(deadline, cancellation.Token));
    }

    private async Task PollAsync(DateTimeOffset deadline, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                await context.Sleep(PollInterval, cancellation);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (cancellation.IsCancellationRequested || !IsWaiting) return;
            // The deadline is checked after sleeping and before the request, so a timed-out wait
            // makes no last status call.
            if (context.Now() >= deadline)
            {
                IsWaiting = false;
                IsTimedOut = true;
                return;
            }

            GoogleConnectionStatus? current = await RefreshAsync();
            if (current is { IsActive: true })
            {
                // A StopWaiting or new Open during the request now owns the outcome, so this loop
                // leaves without finishing.
                if (cancellation.IsCancellationRequested) return;
                IsWaiting = false;
                await FinishAsync();
                return;
            }
        }
    }

    private async Task FinishAsync()
    {
        UnopenedUrl = null;
        try
        {
            IntegrationVerification outcome = await context.Services.Integrations
                .VerifyAsync(IntegrationId);
            if (outcome.IsConnected)
            {
                context.Notify(KitTone.Success, "Вход выполнен, интеграция подключена",
                    Status.Value?.Account is { } account ? "Аккаунт: " + account : null);
            }
            else
            {
                context.Notify(KitTone.Warning, "Подключение создано, но проверка не прошла",
                    outcome.Detail.Length == 0
                        ? "Подключение сохранено в списке интеграций."
                        : outcome.Detail);
            }
        }
        catch (Exception)
        {
            context.Notify(KitTone.Warning, "Подключение создано, но проверить его сейчас не удалось",
                "Подключение сохранено в списке интеграций.");
        }
        // Called whatever verification reports or throws: the connection itself is active by this
        // point.
        onActive?.Invoke();
    }
}
