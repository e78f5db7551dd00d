/*
 * Turns a licence status into a notice for the user (tone, title and detail) and into a one-line
 * summary. Every date in both goes through Day, which converts it to the given zone, or to local
 * time when none is given, and formats it with the ru-RU culture. The licence model calls For with
 * no zone for its notice and refusal text. Because records compare by value, a dismissed reminder
 * stays hidden only while For keeps producing the same text. A changed expiry date makes a new
 * notice, which shows again.
 */
using System;
using System.Globalization;
using Zenvivia.Core;

namespace Zenvivia.UI.License;

/// <summary>
/// A word to the user about the server's licence: a reminder, a warning or a blocker.
/// </summary>
public sealed record LicenseNotice(LicenseTone Tone, string Title, string Detail)
{
    private const string ReadOnly =
        "Чаты и данные доступны для просмотра; отправка сообщений и запуск агентов отключены.";

    private const string AskAdministrator = "Сообщите администратору сервера: лицензию нужно обновить.";

    /// <summary>Dates are always written the same way, independent of the desktop's culture.</summary>
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Whether the notice may be dismissed (only a reminder may).</summary>
    public bool IsDismissable => Tone == LicenseTone.Reminder;

    /// <summary>Whether the product may no longer work with this server.</summary>
    public bool IsBlocking => Tone == LicenseTone.Blocking;

    /// <summary>Whether the licence still works and only reminds about the end.</summary>
    public bool IsReminder => Tone == LicenseTone.Reminder;

    /// <summary>The notice for a licence state; null for every state nothing needs to
    /// be said about.</summary>
    public static LicenseNotice? For(
        LicenseStatus status,
        LicenseTerms? terms = null,
        TimeZoneInfo? zone = null)
    {
        // At fixes the zone once, so every date in one notice is written in the same zone.
        string At(DateTimeOffset moment) => Day(moment, zone);
        // Null terms fall back to LicenseTerms.Standard. Only the Expiring case reads them, adding
        // the grace period to the expiry to name the last working moment.
        terms ??= LicenseTerms.Standard;

        switch (status)
        {
            // No notice means HasNotice is false and nothing is shown for these states.
            case LicenseStatus.NotRequired or LicenseStatus.Valid:
                return null;

            // This is the only Reminder, so it is the only notice DismissNotice accepts.
            case LicenseStatus.Expiring expiring:
                return new LicenseNotice(
                    LicenseTone.Reminder,
                    $"Лицензия действует до {At(expiring.Claims.ExpiresAt)}",
                    $"Её обновляет администратор сервера. Если этого не случится, приложение " +
                    $"проработает ещё до {At(expiring.Claims.ExpiresAt + terms.Grace)}, " +
                    $"затем останется только просмотр данных.");

            // Grace.Until comes from the status itself rather than being recomputed from the
            // terms, so it can differ from expiry plus terms.Grace.
            case LicenseStatus.Grace grace:
                return new LicenseNotice(
                    LicenseTone.Warning,
                    $"Срок лицензии истёк {At(grace.Claims.ExpiresAt)}",
                    $"Приложение работает до {At(grace.Until)}, затем останется только просмотр данных. " +
                    AskAdministrator);

            // Expired, Missing, Unverified and Rejected all get the Blocking tone, which is what
            // IsBlocking reports.
            case LicenseStatus.Expired:
                return new LicenseNotice(
                    LicenseTone.Blocking,
                    "Срок лицензии истёк",
                    ReadOnly + " " + AskAdministrator);

            case LicenseStatus.Missing:
                return new LicenseNotice(
                    LicenseTone.Blocking,
                    "На сервере нет лицензии для приложения",
                    ReadOnly + " Сообщите администратору сервера.");

            // The licence model hides this notice until the first answer arrives and refuses work
            // with its own "check in progress" text instead.
            case LicenseStatus.Unverified:
                return new LicenseNotice(
                    LicenseTone.Blocking,
                    "Не удалось проверить лицензию",
                    "Сервер недоступен. Проверка повторяется сама; до неё доступен только просмотр данных.");

            // UnknownKey and BadSignature share one reason, and any other error falls to the
            // generic unreadable text.
            case LicenseStatus.Rejected rejected:
                {
                    // signed, but not a licence for this app: name whatever is certain
                    var reason = rejected.Error switch
                    {
                        LicenseError.WrongServer => "Она выдана для другого сервера.",
                        LicenseError.UnknownKey or LicenseError.BadSignature => "Её подпись не принадлежит правообладателю.",
                        LicenseError.UnsupportedVersion => "Она выпущена для более новой версии приложения — обновите Нейроключ.",
                        _ => "Её не удалось прочитать.",
                    };

                    return new LicenseNotice(
                        LicenseTone.Blocking,
                        "Лицензия сервера не подходит приложению",
                        reason + " " + ReadOnly + " Сообщите администратору сервера.");
                }

            // Any status not listed here gives no notice, and the model then refuses with its own
            // fallback text.
            default:
                return null;
        }
    }

    /// <summary>One line that names the licence position.</summary>
    public static string Summary(LicenseStatus status, TimeZoneInfo? zone = null)
    {
        string At(DateTimeOffset moment) => Day(moment, zone);

        // Unlike For, this names every state, including NotRequired and Valid. Valid and Expiring
        // read the same, and the default branch covers Rejected and any other state.
        switch (status)
        {
            case LicenseStatus.NotRequired:
                return "Этой сборке не требуется";
            case LicenseStatus.Valid valid:
                return $"Действует до {At(valid.Claims.ExpiresAt)} · {valid.Claims.Licensee}";
            case LicenseStatus.Expiring expiring:
                return $"Действует до {At(expiring.Claims.ExpiresAt)} · {expiring.Claims.Licensee}";
            case LicenseStatus.Grace grace:
                return $"Истекла {At(grace.Claims.ExpiresAt)}; приложение работает до {At(grace.Until)}";
            case LicenseStatus.Expired expired:
                return $"Истекла {At(expired.Claims.ExpiresAt)} — только просмотр";
            case LicenseStatus.Missing:
                return "На сервере нет лицензии — только просмотр";
            case LicenseStatus.Unverified:
                return "Не проверена: сервер недоступен";
            default:
                return "Лицензия сервера не подходит — только просмотр";
        }
    }

    /// <summary>
    /// The format carries no year and uses a 24-hour clock. For example, 09:05 UTC shown in a UTC+3
    /// zone reads 12:05.
    /// </summary>
    internal static string Day(DateTimeOffset moment, TimeZoneInfo? zone) =>
        TimeZoneInfo.ConvertTime(moment, zone ?? TimeZoneInfo.Local).ToString("d MMMM, HH:mm", Russian);
}
