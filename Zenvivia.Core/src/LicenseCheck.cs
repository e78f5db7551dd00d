namespace Zenvivia.Core;

/// <summary>Разбор того, что ответила страница описания актива, в состояние и в память.</summary>
public sealed class LicenseCheck
{
    /// <summary>Как проверять и каким условиям следовать.</summary>
    public LicenseCheck(LicenseVerifier verifier, LicenseTerms? terms = null)
    {
        Verifier = verifier;
        Terms = terms ?? LicenseTerms.Standard;
    }

    /// <summary>Проверка ключа открытым ключом, вшитым в приложение.</summary>
    public LicenseVerifier Verifier { get; }

    /// <summary>Условия, по которым состояние переходит по времени.</summary>
    public LicenseTerms Terms { get; }

    /// <summary>Решает состояние по ответу страницы описания актива: по свежему ключу, а если его нет — по последнему запомненному.</summary>
    /// <remarks>Время не убывает относительно последнего увиденного: откат часов не возвращает состояние назад.
    /// Запомненный ключ берется только для того же сервера; из свежего и запомненного ключа берется тот, что действует
    /// дольше.</remarks>
    /// <param name="answer">Что ответила страница описания актива.</param>
    /// <param name="server">Для чего спрашивали, в нормальном виде.</param>
    /// <param name="memory">Что запомнено раньше.</param>
    /// <param name="now">Текущее время.</param>
    public Outcome Evaluate(LicenseAnswer answer, string server, LicenseMemory memory, DateTimeOffset now)
    {
        // With no embedded keys nothing can be verified, so memory is returned untouched and no
        // time is recorded.
        if (Verifier.Keys.Count == 0)
        {
            return new Outcome(new LicenseStatus.NotRequired(), memory);
        }

        // The latest time never moves back: if the stored time is 10:00 and the clock says 09:00,
        // 10:00 is used.
        var latest = memory.LatestTime is { } lastSeen && lastSeen > now ? lastSeen : now;

        LicenseToken? remembered = null;
        // A key remembered for another server is ignored even if it verifies, and so is one whose
        // claims no longer cover this server.
        if (memory.Server == server && memory.Text is { } rememberedText)
        {
            var verdict = Verifier.Check(rememberedText).Token;
            if (verdict is not null && verdict.Claims.Covers(server))
            {
                remembered = verdict;
            }
        }

        LicenseToken? fresh = null;
        LicenseStatus base_;
        switch (answer)
        {
            case LicenseAnswer.Issued issued:
                var (token, rejection) = Verifier.Check(issued.Text);
                if (token is null)
                {
                    // This is only the fallback state: a valid remembered key still decides the
                    // status below.
                    base_ = new LicenseStatus.Rejected(rejection.GetValueOrDefault());
                }
                else if (token.Claims.Covers(server))
                {
                    fresh = token;
                    // Missing shows only if no token survives; a covering fresh token always
                    // decides the status below.
                    base_ = new LicenseStatus.Missing();
                }
                else
                {
                    base_ = new LicenseStatus.Rejected(LicenseError.WrongServer);
                }

                break;

            case LicenseAnswer.None:
                base_ = new LicenseStatus.Missing();
                break;

            // Unavailable, or any other answer, leaves the outcome to the remembered key.
            default:
                base_ = new LicenseStatus.Unverified();
                break;
        }

        // Of two tokens the one expiring later wins; on equal expiry the fresh one is kept.
        var final = fresh is null || remembered is null
            ? fresh ?? remembered
            : remembered.Claims.ExpiresAt > fresh.Claims.ExpiresAt ? remembered : fresh;
        if (final is null)
        {
            // With no verified key, text and server stay as they were and only the latest time
            // advances.
            return new Outcome(base_, memory with { LatestTime = latest });
        }

        // An issue time ahead of the clock moves the latest time forward, so a clock set back
        // cannot reach a state from before issuance.
        if (final.Claims.IssuedAt > latest)
        {
            latest = final.Claims.IssuedAt;
        }

        // Memory takes the winning token's text, so a longer-lived remembered key is never
        // replaced by a shorter fresh one.
        return new Outcome(StatusOf(final.Claims, latest), new LicenseMemory { Text = final.Text, Server = server, LatestTime = latest });
    }

    internal LicenseStatus StatusOf(LicenseClaims claims, DateTimeOffset time)
    {
        var expires = claims.ExpiresAt;
        // Example: expiry on day 30, warning 7 days, grace 5 days gives Valid before day 23,
        // Expiring from 23, Grace from 30 and Expired from 35; each boundary belongs to the later
        // state.
        if (time < expires - Terms.Warning)
        {
            return new LicenseStatus.Valid(claims);
        }

        if (time < expires)
        {
            return new LicenseStatus.Expiring(claims);
        }

        var stopsAt = expires + Terms.Grace;
        return time < stopsAt ? new LicenseStatus.Grace(claims, stopsAt) : new LicenseStatus.Expired(claims);
    }

    /// <summary>Состояние и то, что запомнить после разбора этого ответа.</summary>
    public sealed record Outcome(LicenseStatus Status, LicenseMemory Memory);
}
