/*
 * Keeps the runner form's text as entered, so a rejected submission can refill the form unchanged.
 * Mode picks the check: SSH needs a port, name, host, user and the secret chosen by Auth. Address
 * mode needs a name, an http(s) URL, a token and an empty or PEM-like certificate. SshForm and
 * AddressForm then give trimmed values.
 */
using System.Globalization;

namespace Zenvivia.Core.Projects;

/// <summary>Что вводилось в форму; после отказа к форме отдается то же.</summary>
public sealed record RunnerDraft
{
    public RunnerDraftMode Mode { get; init; }
    public RunnerDraftAuth Auth { get; init; }
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    /// <summary>
    /// Kept as text; IsPortValid accepts only 1–5 ASCII digits in 1–65535, so " 22" fails, and
    /// SshForm falls back to 22 only when parsing fails.
    /// </summary>
    public string Port { get; init; } = "22";
    public string Username { get; init; } = "root";
    /// <summary>
    /// Checked after trimming but passed on untrimmed, so surrounding spaces stay part of the
    /// password.
    /// </summary>
    public string Password { get; init; } = "";
    public string PrivateKey { get; init; } = "";
    public string BaseUrl { get; init; } = "";
    public string Token { get; init; } = "";
    public string Certificate { get; init; } = "";

    /// <summary>Заполнена ли форма подключения по SSH.</summary>
    public bool IsSshValid => RunnerRules.IsPortValid(Port) && Name.Trim().Length > 0 && RunnerRules.IsHostValid(Host)
                              && Username.Trim().Length > 0 && (Auth == RunnerDraftAuth.Password ? Password : PrivateKey).Trim().Length > 0;

    /// <summary>Заполнена ли форма подключения по адресу.</summary>
    public bool IsAddressValid => Name.Trim().Length > 0 && RunnerRules.IsBaseUrlValid(BaseUrl)
                                  && RunnerRules.IsCertificatePlausible(Certificate) && Token.Trim().Length > 0;

    /// <summary>Проверка формы выбранного режима.</summary>
    public bool IsValid => Mode == RunnerDraftMode.Ssh ? IsSshValid : IsAddressValid;

    /// <summary>Данные для подключения по SSH.</summary>
    public RunnerSshForm SshForm => new(
        Name: Name.Trim(),
        Host: Host.Trim(),
        Port: int.TryParse(Port, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 22,
        Username: Username.Trim(),
        Password: Auth == RunnerDraftAuth.Password ? Password : "",
        PrivateKey: Auth == RunnerDraftAuth.Key ? PrivateKey.Trim() : "");

    /// <summary>Данные для подключения по адресу.</summary>
    public RunnerAddressForm AddressForm => new(
        Name: Name.Trim(),
        BaseUrl: BaseUrl.Trim(),
        Token: Token.Trim(),
        TlsCertificate: Certificate.Trim());

    public string InstallCommand => RunnerRules.InstallCommand(Token, RunnerRules.HostFromUrl(BaseUrl));
}
