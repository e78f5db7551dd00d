using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvivia.Core.Screen;

/// <summary>The reason a screen interaction is closed off before policy is asked. A reason, never a host.</summary>
public enum ClosedReason
{
    /// <summary>The owner's own application and its control UI.</summary>
    OwnApplication,

    /// <summary>One of the operating system's own settings, administration and sign-in applications.</summary>
    SystemSettings,

    /// <summary>One of the operating system's own security applications.</summary>
    SystemSecurity,

    /// <summary>A password manager.</summary>
    PasswordManager,

    /// <summary>A banking application or financial service.</summary>
    Banking,

    /// <summary>A command-line environment.</summary>
    CommandLine,

    /// <summary>A page host the owner added.</summary>
    ClosedSite,
}

/// <summary>
/// The applications the assistant refuses to observe at all. The owner's own application keeps its
/// own controls. Settings, security products, password managers, banking applications and command-line
/// environments are closed by their identifiers, by their page hosts and — because not every one of
/// them can be identified before it is open — by words in what they show.
///
/// A page host is closed together with everything beneath it, so that the subdomains of a financial
/// website and of a password manager are closed as well.
///
/// This is fixed knowledge, not calibrated — there is no mean or deviation behind it — so it reads as
/// a constant. It cannot be exhaustive: page hosts a specific owner refuses are theirs to add without
/// a code change.
/// </summary>
public static class ClosedApplications
{
    /// <summary>
    /// Identifiers are compared against the lowercased bundle identifier, so each must be written
    /// in lowercase. One ending in '.' matches as a prefix, whatever follows; any other must match
    /// exactly.
    /// </summary>
    private sealed record Entry(ClosedReason Reason, string[] Identifiers);

    /// <summary>
    /// Entries are read in order and the first match wins, so an identifier listed under two
    /// reasons reports the earlier one.
    /// </summary>
    private static readonly Entry[] Entries =
    {
        new(ClosedReason.SystemSettings,
        [
            "systemsettings.exe", "control.exe", "mmc.exe", "regedit.exe", "regedt32.exe",
            "msconfig.exe", "taskmgr.exe", "perfmon.exe", "resmon.exe", "eventvwr.exe",
            "computerdefaults.exe", "optionalfeatures.exe", "useraccountcontrolsettings.exe",
            "netplwiz.exe", "systempropertiesadvanced.exe", "systempropertiescomputername.exe",
            "systempropertieshardware.exe", "systempropertiesprotection.exe",
            "systempropertiesremote.exe", "systempropertiesperformance.exe",
            "systempropertiesdataexecutionprevention.exe",
        ]),

        new(ClosedReason.SystemSecurity,
        [
            "consent.exe", "logonui.exe", "winlogon.exe", "lockapp.exe",
            "credentialuibroker.exe", "lsass.exe", "securityhealthhost.exe",
            "securityhealthsystray.exe", "sechealthui.exe", "smartscreen.exe",
            "shellexperiencehost.exe", "startmenuexperiencehost.exe", "searchhost.exe",
            "searchapp.exe", "searchui.exe", "textinputhost.exe", "dwm.exe", "sihost.exe",
            "ctfmon.exe", "useroobebroker.exe", "pickerhost.exe",
            "windows.cloudexperiencehost.exe", "systemsettingsadminflows.exe",
        ]),

        new(ClosedReason.PasswordManager,
        [
            "1password.", "bitwarden.", "lastpass.", "dashlane.", "keepass.", "keepassxc.",
            "keepassxc-proxy.", "kpscript.", "enpass.", "nordpass.", "keeper.",
            "keeperpasswordmanager.", "roboform.", "robotaskbaricon.", "kpm.",
            "protonpass.", "proton pass.", "stickypassword.", "passwordsafe.", "pwsafe.",
            "authy.", "authy desktop.", "winauth.", "credwiz.exe",
        ]),

        new(ClosedReason.Banking,
        [
            "sberbank.", "sberbankonline.", "sberbusiness.", "tinkoff.", "tbank.",
            "alfabank.", "vtb.", "vtbonline.", "raiffeisen.", "gazprombank.", "paypal.",
            "revolut.", "wise.", "binance.", "coinbase.", "ledger live.", "metamask.",
            "exodus.", "trezor suite.", "electrum.", "bitcoin-qt.",
        ]),

        new(ClosedReason.CommandLine,
        [
            "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe",
            "windowsterminal.exe", "wt.exe", "conhost.exe", "openconsole.exe", "wsl.exe",
            "wslhost.exe", "bash.exe", "sh.exe", "zsh.exe", "mintty.exe", "git-bash.exe",
            "alacritty.exe", "wezterm.exe", "wezterm-gui.exe", "hyper.exe", "tabby.exe",
            "kitty.exe", "warp.exe", "putty.exe", "kitty_portable.exe", "cmder.exe",
            "conemu.exe", "conemu64.exe", "conemuc.exe", "conemuc64.exe", "ubuntu.exe",
            "debian.exe", "wscript.exe", "cscript.exe", "mshta.exe",
        ]),
    };

    /// <summary>
    /// The name is checked against password words first, then bank words, then terminal words, so a
    /// name holding both password and bank words reports PasswordManager.
    /// </summary>
    private static readonly KeywordSet PasswordWords = new KeywordSet(
        ["password", "passwords", "1password", "bitwarden", "lastpass", "dashlane", "keepass",
            "keepassxc", "enpass", "nordpass", "keychain", "authenticator", "passkeys"],
        ["парол", "keepass"],
        ["связка ключей", "менеджер паролей", "диспетчер учетных данных", "credential manager"]);

    private static readonly KeywordSet BankWords = new KeywordSet(
        ["bank", "banking", "sber", "sberbank", "tinkoff", "paypal", "revolut", "wallet"],
        ["банк", "сбер", "тинькофф", "кошел"],
        ["т банк", "t bank", "альфа банк", "интернет банк"]);

    private static readonly KeywordSet TerminalWords = new KeywordSet(
        ["terminal", "powershell", "pwsh", "conemu", "cmder", "putty"],
        ["терминал"],
        ["командная строка", "command prompt"]);

    /// <summary>
    /// Each host closes its subdomains as well. Hosts compare against the lowercased host from
    /// PageAddress, so they must be lowercase. The first match wins.
    /// </summary>
    private static readonly (string Host, ClosedReason Reason)[] ClosedHostList =
    {
        ("sberbank.ru", ClosedReason.Banking), ("sberbank.com", ClosedReason.Banking),
        ("sber.ru", ClosedReason.Banking), ("tbank.ru", ClosedReason.Banking),
        ("tinkoff.ru", ClosedReason.Banking), ("alfabank.ru", ClosedReason.Banking),
        ("vtb.ru", ClosedReason.Banking), ("gazprombank.ru", ClosedReason.Banking),
        ("raiffeisen.ru", ClosedReason.Banking), ("open.ru", ClosedReason.Banking),
        ("psbank.ru", ClosedReason.Banking), ("rshb.ru", ClosedReason.Banking),
        ("sovcombank.ru", ClosedReason.Banking), ("pochtabank.ru", ClosedReason.Banking),
        ("mkb.ru", ClosedReason.Banking), ("rosbank.ru", ClosedReason.Banking),
        ("uralsib.ru", ClosedReason.Banking), ("akbars.ru", ClosedReason.Banking),
        ("bspb.ru", ClosedReason.Banking), ("mtsbank.ru", ClosedReason.Banking),
        ("ozonbank.ru", ClosedReason.Banking), ("yoomoney.ru", ClosedReason.Banking),
        ("qiwi.com", ClosedReason.Banking), ("paypal.com", ClosedReason.Banking),
        ("wise.com", ClosedReason.Banking), ("revolut.com", ClosedReason.Banking),
        ("binance.com", ClosedReason.Banking), ("coinbase.com", ClosedReason.Banking),
        ("1password.com", ClosedReason.PasswordManager), ("bitwarden.com", ClosedReason.PasswordManager),
        ("lastpass.com", ClosedReason.PasswordManager), ("dashlane.com", ClosedReason.PasswordManager),
        ("nordpass.com", ClosedReason.PasswordManager), ("keepersecurity.com", ClosedReason.PasswordManager),
        ("passwords.google.com", ClosedReason.PasswordManager), ("pass.proton.me", ClosedReason.PasswordManager),
    };

    /// <param name="isOwnProcess">
    /// Set by the platform shell, which can name its own process; an identifier cannot — a packaged
    /// application wears a different one for every install.
    /// </param>
    public static ClosedReason? Reason(string? bundleId, string? name, bool isOwnProcess = false)
    {
        // This is checked before anything else, so the owner's process is never reported under
        // another reason.
        if (isOwnProcess)
            return ClosedReason.OwnApplication;

        // A null or empty identifier skips the identifier checks, but the name is still read
        // below.
        var identifier = (bundleId ?? string.Empty).ToLowerInvariant();
        if (identifier.Length > 0)
        {
            // The owner's identifiers: exactly "zenvivia", or anything beneath the "zenvivia."
            // prefix.
            if (identifier.StartsWith("zenvivia.", StringComparison.Ordinal) || identifier == "zenvivia")
                return ClosedReason.OwnApplication;

            // "keepass." matches "keepass.exe" but not "keepassxc.exe", which needs its own
            // "keepassxc." entry.
            foreach (var entry in Entries)
                foreach (var closed in entry.Identifiers)
                    if (closed.EndsWith('.')
                        ? identifier.StartsWith(closed, StringComparison.Ordinal)
                        : identifier == closed)
                        return entry.Reason;
        }

        // What the process is called is read as well: a password manager may carry an opaque bundle
        // identifier, and a terminal a packaged one.
        var words = ScreenText.Words(name);
        if (PasswordWords.Matches(words)) return ClosedReason.PasswordManager;
        if (BankWords.Matches(words)) return ClosedReason.Banking;
        if (TerminalWords.Matches(words)) return ClosedReason.CommandLine;
        return null;
    }

    /// <summary>
    /// A page read by its address. A browser's bundle is closed by what the page is on,
    /// not by what the browser is.
    /// </summary>
    /// <param name="extraHosts">Page hosts the owner added. A host closes its subdomains together.</param>
    /// <returns>
    /// <see langword="null"/> when nothing here closes the address. An address that is not a web
    /// location is read only by the words it holds.
    /// </returns>
    public static ClosedReason? ReasonForPage(string? url, IReadOnlyList<string>? extraHosts = null)
    {
        // Addresses holding whitespace, quotes or angle brackets, or a bracketed host with no
        // closing ']', give null here rather than a reason.
        if (url is null || PageAddress.Parse(url.Trim()) is not { } parts)
            return null;

        var scheme = parts.Scheme;
        var lower = url.ToLowerInvariant();
        // An empty scheme counts as a web address. Without "//" it holds no host, so it ends at
        // the empty-host check below.
        var webAddress = scheme is "http" or "https" or "file" or "";
        if (!webAddress)
        {
            // Other schemes are read as text over the whole lowercased address. Password words are
            // checked before settings words.
            if (lower.Contains("password", StringComparison.Ordinal) ||
                lower.Contains("logins", StringComparison.Ordinal)) return ClosedReason.PasswordManager;
            if (lower.Contains("settings", StringComparison.Ordinal) ||
                lower.Contains("preferences", StringComparison.Ordinal)) return ClosedReason.SystemSettings;
            return null;
        }

        var host = parts.Host;
        // An address with no host closes nothing, as with a file address that names none.
        if (host.Length == 0) return null;

        foreach (var (closedHost, reason) in ClosedHostList)
            if (Matches(host, closedHost))
                return reason;

        // A null list is read as empty. The built-in hosts are checked first, so a host in both
        // lists reports its built-in reason rather than ClosedSite.
        foreach (var extra in extraHosts ?? [])
        {
            var closed = extra.Trim('\t', ' ').ToLowerInvariant();
            // Entries that trim to nothing are skipped; an empty entry would otherwise match every
            // host ending in a dot.
            if (closed.Length > 0 && Matches(host, closed)) return ClosedReason.ClosedSite;
        }

        // A label that is a bank, so that a host added by no one is still read by its name.
        var labels = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // A host made only of dots leaves no labels.
        if (labels.Length > 0)
        {
            // The last label must equal "bank", while any earlier label need only contain it:
            // "example.bank" and "online.mybank.com" both close as Banking.
            if (labels[^1] == "bank" ||
                labels[..^1].Any(label => label.Contains("bank", StringComparison.Ordinal)))
                return ClosedReason.Banking;
        }
        return null;
    }

    /// <summary>
    /// Sites are read by their address where the operating system will give one: a page's title holds a
    /// few words at most, which is no way to name a bank's website, a terminal's tab, or a password
    /// manager's vault page.
    /// </summary>
    public static ClosedReason? ReasonForWindowTitle(string? title)
    {
        // Only password and bank words are read from titles; terminal words are not.
        if (string.IsNullOrEmpty(title)) return null;

        // The title is split by the same word rule that Reason applies to process names.
        var words = ScreenText.Words(title);
        if (PasswordWords.Matches(words)) return ClosedReason.PasswordManager;
        if (BankWords.Matches(words)) return ClosedReason.Banking;
        return null;
    }

    /// <summary>The host itself, or a host of which it is a subdomain.</summary>
    private static bool Matches(string host, string closed) =>
        host == closed || host.EndsWith("." + closed, StringComparison.Ordinal);
}

/// <summary>Where a page lives, read by its address alone.</summary>
internal sealed record PageAddress(string Scheme, string Host)
{
    /// <summary>
    /// The scheme and the host, lowercased. Only the form that holds a host is asked of — an opaque
    /// address holds none.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> when what was given is not an address a page is on: an embedded quote or
    /// tag, or a host that never ends.
    /// </returns>
    public static PageAddress? Parse(string text)
    {
        // An empty address gives an empty scheme and host rather than null, which the caller then
        // reads as a web address with no host.
        if (text.Length == 0) return new PageAddress(string.Empty, string.Empty);
        if (text.Any(character => character is '\t' or '\n' or '\r' or ' ' or '"' or '<' or '>'))
            return null;

        var scheme = string.Empty;
        var rest = text;
        var colon = text.IndexOf(':');
        // A scheme needs a colon after at least one character, must begin with an ASCII letter,
        // and may hold only letters, digits, '+', '-' and '.'. Otherwise the whole text is read as
        // what follows the scheme.
        if (colon > 0 && char.IsAsciiLetter(text[0]) &&
            text[..colon].All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '+' or '-' or '.'))
        {
            scheme = text[..colon].ToLowerInvariant();
            rest = text[(colon + 1)..];
        }

        // Without "//" there is no authority: "mailto:x" gives scheme "mailto" and an empty host.
        if (!rest.StartsWith("//", StringComparison.Ordinal)) return new PageAddress(scheme, string.Empty);

        var authority = rest[2..];
        var end = authority.IndexOfAny(['/', '?', '#']);
        if (end >= 0) authority = authority[..end];

        var at = authority.LastIndexOf('@');
        if (at >= 0) authority = authority[(at + 1)..];

        // A bracketed literal's host is the text between the brackets; an unclosed bracket gives
        // null.
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            return close >= 0 ? new PageAddress(scheme, authority[1..close].ToLowerInvariant()) : null;
        }

        // The port is cut after the last colon: "host.example:8443" gives "host.example".
        var port = authority.LastIndexOf(':');
        if (port >= 0) authority = authority[..port];
        return new PageAddress(scheme, authority.ToLowerInvariant());
    }
}
