/*
 * Drives a Telegram personal login through phone, code and optional password steps, each sent to
 * the integrations service and answered with a fresh connection status. The displayed step comes
 * from that status, unless the person chose to edit the phone number, in which case it stays on
 * the phone step until the next successful send. Failed steps set an error message, and a
 * flood-wait reply starts a background countdown that blocks sending until it reaches zero. When a
 * step or a check reports the connection active, the integration is verified and the optional
 * callback runs.
 */
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;
using System.Text.RegularExpressions;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Telegram personal login shared by the interaction wizard and the settings integrations list.
/// The login goes step by step: phone number, the code Telegram sends, and an optional
/// second-step password. Reported waits are counted down before another attempt.
/// </summary>
internal sealed class TelegramLoginModel : Model
{
    private readonly CustomizationContext context;
    private readonly Action? onActive;
    private Loadable<TelegramConnectionStatus> status;
    private string phone;
    private string code;
    private string password;
    private string? error;
    private bool isSubmitting;
    private int retryIn;
    /// <summary>
    /// Set only by Restart and by the expired-login failure, and cleared by the next successful
    /// step, so it outranks the server's reported state in Stage.
    /// </summary>
    private bool isEditingPhone;
    /// <summary>
    /// Owns the running countdown loop; replacing it cancels the earlier loop so two loops never
    /// write RetryIn at once.
    /// </summary>
    private CancellationTokenSource? countdown;
    /// <summary>
    /// Marks that the current Error came from a flood wait, so only that kind of error is cleared
    /// when the countdown ends.
    /// </summary>
    private bool isFloodError;

    public TelegramLoginModel(
        string integrationId,
        CustomizationContext context,
        Action? onActive = null)
    {
        this.context = context;
        this.onActive = onActive;
        phone = "";
        code = "";
        password = "";
        IntegrationId = integrationId;
    }

    public string IntegrationId { get; }

    public Loadable<TelegramConnectionStatus> Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    public string Phone
    {
        get => phone;
        set => Set(ref phone, value);
    }

    public string Code
    {
        get => code;
        set => Set(ref code, value);
    }

    public string Password
    {
        get => password;
        set => Set(ref password, value);
    }

    public string? Error
    {
        get => error;
        private set => Set(ref error, value);
    }

    public bool IsSubmitting
    {
        get => isSubmitting;
        private set => Set(ref isSubmitting, value);
    }

    public int RetryIn
    {
        get => retryIn;
        private set => Set(ref retryIn, value);
    }

    public TelegramStage Stage
    {
        // Precedence: with no status yet, a stored error means LoadFailed, otherwise Loading.
        // Active wins even over phone editing. Phone editing wins over the server state. Any
        // unlisted state falls back to Phone.
        get
        {
            TelegramConnectionStatus? current = Status.Value;
            if (current is null)
            {
                return Status.Error is not null ? TelegramStage.LoadFailed : TelegramStage.Loading;
            }
            if (current.State is TelegramState.Active)
            {
                return TelegramStage.Active;
            }
            if (isEditingPhone)
            {
                return TelegramStage.Phone;
            }
            return current.State switch
            {
                TelegramState.Reauth => TelegramStage.Reauth,
                TelegramState.Code => TelegramStage.Code,
                TelegramState.Password => TelegramStage.Password,
                _ => TelegramStage.Phone
            };
        }
    }

    public TelegramAccount? Account => Status.Value?.Account;

    public string? PasswordHint => Status.Value?.PasswordHint;

    /// <summary>
    /// SendAsync returns without sending while this holds, so it covers both an in-flight step and
    /// a running wait.
    /// </summary>
    public bool IsBlocked => IsSubmitting || RetryIn > 0;

    public const string WarningTitle =
        "Доступ ко всем чатам и отправка от вашего имени";

    public const string WarningText =
        "Нейроключ получит доступ ко всем чатам, группам и каналам аккаунта. "
        + "Отправлять, пересылать, править и удалять ваши сообщения он будет "
        + "только после вашего подтверждения в чате. Сеанс появится в Telegram в "
        + "«Настройки» → «Устройства»: завершите его там или удалите интеграцию, "
        + "чтобы закрыть доступ.";

    public const string ActiveAccess =
        "Нейроключ читает чаты аккаунта и может отправлять, пересылать, править и "
        + "удалять ваши сообщения — каждое действие только после вашего подтверждения "
        + "в чате. Закрыть доступ: удалите интеграцию или завершите сеанс в Telegram, "
        + "«Настройки» → «Устройства».";

    public const string ReauthText =
        "Telegram завершил сеанс Нейроключа. Чтобы агент снова читал чаты и мог писать "
        + "от вашего имени после подтверждения, войдите заново.";

    /// <summary>What the sent code means, from the method Telegram reported.</summary>
    public string CodeHint => Status.Value?.CodeType switch
    {
        "app" => "Код отправлен в приложение Telegram на другом вашем устройстве — в чат «Telegram».",
        "sms" => "Код отправлен по SMS на этот номер.",
        "call" => "Код продиктуют в телефонном звонке на этот номер.",
        "flash_call" => "На номер поступит звонок: код — последние цифры номера, с которого звонят.",
        "other" => "Введите код, который прислал Telegram.",
        _ => "Код отправлен в приложение Telegram или по SMS. Если кода нет, нажмите "
             + "«Изменить номер» и запросите его снова."
    };

    /// <summary>A wait in seconds as a short readable label.</summary>
    public static string RetryLabel(int seconds)
    {
        // Worked values: 45 gives "45 сек.", 90 rounds up from 1.5 to "2 мин", 3600 gives "1 ч"
        // and 3601 rounds up to "2 ч". Zero and negative values fall into the seconds branch.
        if (seconds < 60)
        {
            return $"{seconds} сек.";
        }
        if (seconds >= 3600)
        {
            return $"{(int)Math.Ceiling(seconds / 3600.0)} ч";
        }
        return $"{(int)Math.Ceiling(seconds / 60.0)} мин";
    }

    /// <summary>Fetches the login state once per presentation.</summary>
    public async Task LoadAsync()
    {
        // A status that is already loading, loaded or failed is kept, so reopening the screen does
        // not refetch; RefreshAsync forces a new fetch.
        if (!Status.IsIdle)
        {
            return;
        }
        await RefreshAsync();
    }

    /// <summary>
    /// Loads the login state, leaving any earlier state in place while a refresh is in
    /// flight so the screen never flashes to a loading indicator.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Status.Value is null)
        {
            Status = Loadable<TelegramConnectionStatus>.Loading;
        }
        try
        {
            TelegramConnectionStatus fresh = await context.Services.Integrations
                .TelegramStatusAsync(IntegrationId);
            Status = Loadable<TelegramConnectionStatus>.Loaded(fresh);
        }
        catch (Exception ex)
        {
            // A cancelled fetch changes nothing and shows no error.
            if (ServiceErrors.IsCancellation(ex)) return;
            // A failed refresh keeps any earlier loaded state and reports the error only when
            // nothing was shown before.
            if (Status.Value is null)
            {
                Status = Loadable<TelegramConnectionStatus>.Failed(
                    "Не удалось получить статус входа в Telegram.");
            }
        }
    }

    /// <summary>
    /// Sends the normalized phone number: spaces, parentheses and dashes are removed, and the
    /// result must be in international format, digits after a plus.
    /// </summary>
    public async Task SubmitPhoneAsync()
    {
        // Example: "+7 (900) 123-45-67" becomes "+79001234567", a plus and 11 digits, which passes
        // the 7 to 15 digit check. The \z anchor rejects a trailing newline that $ would allow.
        string normalized = Format.Replacing(Phone.Trim(), "[\\s()-]", "", RegexOptions.None);
        if (!Format.Matches(normalized, "^\\+\\d{7,15}\\z", RegexOptions.None))
        {
            Error = "Введите номер в международном формате, например +7 900 123-45-67";
            return;
        }
        await SendAsync(new TelegramLoginStep.Start(normalized));
    }

    /// <summary>Sends the code as typed; incidental spaces and dashes are removed.</summary>
    public async Task SubmitCodeAsync()
    {
        string normalized = Format.Replacing(Code, "[\\s-]", "", RegexOptions.None);
        // Input made only of spaces and dashes also ends up empty here.
        if (normalized.Length == 0)
        {
            Error = "Введите код из Telegram";
            return;
        }
        await SendAsync(new TelegramLoginStep.Code(normalized));
    }

    /// <summary>
    /// Sends the second-step password and clears it: the password is not kept past the
    /// moment it is sent.
    /// </summary>
    public async Task SubmitPasswordAsync()
    {
        if (Password.Length == 0)
        {
            Error = "Введите пароль облачной защиты";
            return;
        }
        string value = Password;
        // Cleared before sending, so a failed step leaves no password behind and the person must
        // type it again.
        Password = "";
        await SendAsync(new TelegramLoginStep.Password(value));
    }

    /// <summary>Returns to entering the phone number without ending the login.</summary>
    public void Restart()
    {
        isEditingPhone = true;
        // The backing fields are written directly, and a single Changed call below announces the
        // change, since Stage reads isEditingPhone, which has no notifying property.
        error = null;
        Changed();
    }

    private async Task SendAsync(TelegramLoginStep step)
    {
        if (IsBlocked)
        {
            return;
        }
        // Error and isFloodError are reset per attempt, so a new failure is judged on its own.
        IsSubmitting = true;
        Error = null;
        isFloodError = false;
        try
        {
            TelegramConnectionStatus result = await context.Services.Integrations
                .TelegramLoginAsync(IntegrationId, step);
            isEditingPhone = false;
            // The reply may omit the account or the password hint; the earlier values are carried
            // over so the screen keeps showing them.
            Status = Loadable<TelegramConnectionStatus>.Loaded(result with
            {
                Account = result.Account ?? Status.Value?.Account,
                PasswordHint = result.PasswordHint ?? Status.Value?.PasswordHint
            });
            // Inputs are emptied after every accepted step so the next step starts blank.
            Code = "";
            Password = "";
            if (result.State is TelegramState.Active)
            {
                await FinishAsync();
            }
        }
        catch (Exception ex)
        {
            if (ServiceErrors.IsCancellation(ex)) return;
            // The error is turned into a failure carrying a code, a message and a wait, which
            // FailAsync turns into screen state.
            await FailAsync(TelegramLoginFailure.FromError(ex));
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    private async Task FailAsync(TelegramLoginFailure failure)
    {
        Error = failure.Message
                ?? "Не удалось выполнить шаг входа. Проверьте соединение и попробуйте ещё раз.";
        // Only a flood wait with a positive wait starts the countdown; a flood wait without one
        // leaves just the message.
        if (failure is { Code: "flood_wait", RetryAfter: > 0 and var seconds })
        {
            isFloodError = true;
            StartCountdown(seconds);
        }
        // The login is gone: start again from the phone-number step.
        if (failure.Code is "code_expired" or "login_not_started")
        {
            // Changed is raised after the refresh because the switch back to the phone step lives
            // in a field with no notifying property.
            isEditingPhone = true;
            await RefreshAsync();
            Changed();
        }
        // The connection is already active: pick its state up.
        if (failure.Code is "already_active")
        {
            // Only refreshes; the refreshed Active state then drives Stage, while verification and
            // the callback are not run on this path.
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Counts a reported wait down once per remaining second, cancelling any earlier countdown,
    /// so the person sees when sending becomes possible again.
    /// </summary>
    private void StartCountdown(int seconds)
    {
        // Remaining time is computed against this deadline rather than by counting ticks, so a
        // late wake-up still shows the true wait: 29.4 seconds left rounds up to 30.
        DateTimeOffset deadline = context.Now() + TimeSpan.FromSeconds(seconds);
        RetryIn = seconds;
        countdown?.Cancel();
        var cancellation = countdown = new CancellationTokenSource();
        Detached.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await context.Sleep(TimeSpan.FromSeconds(1), cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // Clamped at zero so a sleep that overruns the deadline never shows a negative
                // wait.
                int left = Math.Max(
                    0,
                    (int)Math.Ceiling((deadline - context.Now()).TotalSeconds));
                // Reaching zero here lifts IsBlocked and lets SendAsync run again.
                RetryIn = left;
                if (left <= 0)
                {
                    if (isFloodError)
                    {
                        // A wait is retryable on its own: show no stale error once it ends.
                        Error = null;
                    }
                    return;
                }
            }
        });
    }

    /// <summary>
    /// Verifies the newly active integration and reports the outcome as a notification; the account
    /// name is added only when the status carries one.
    /// </summary>
    private async Task FinishAsync()
    {
        try
        {
            IntegrationVerification outcome = await context.Services.Integrations
                .VerifyAsync(IntegrationId);
            if (outcome.IsConnected)
            {
                context.Notify(KitTone.Success, "Вход в Telegram выполнен, интеграция подключена",
                    Account is { } account ? "Аккаунт: " + account.DisplayName : null);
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
        // Runs after a success, a failed check or an exception alike, because the login itself is
        // already active at this point.
        onActive?.Invoke();
    }
}
