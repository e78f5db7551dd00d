namespace Zenvivia.Core;

/// <summary>Проверка лицензии против одного сервера: обращение к нему, разбор ответа и память между запусками.</summary>
/// <remarks>После перезапуска состояние видно сразу по памяти, а живая проверка его обновляет.</remarks>
/// <param name="server">К какому серверу обращаться.</param>
/// <param name="check">Разбор того, что ответила страница описания актива.</param>
/// <param name="fetcher">Обращение к странице описания актива.</param>
/// <param name="store">Память между запусками.</param>
public sealed class LicenseRuntime(ServerAddress server, LicenseCheck check, ILicenseFetcher fetcher, ILicenseMemoryStore store)
{
    /// <summary>Для какого сервера живет эта проверка: имя узла в нижнем регистре, без пути.</summary>
    public string Server { get; } = server.Origin.Host.ToLowerInvariant();

    /// <summary>Есть ли что проверять. Без открытых ключей в приложении состояние не существует.</summary>
    public bool IsRequired => check.Verifier.Keys.Count > 0;

    /// <summary>Условия, по которым состояние переходит по времени.</summary>
    public LicenseTerms Terms => check.Terms;

    /// <summary>Состояние по памяти — то, с чего экран начинает до первого обращения.</summary>
    /// <param name="now">Текущее время.</param>
    public LicenseStatus Remembered(DateTimeOffset now) => check.Evaluate(new LicenseAnswer.Unavailable(), Server, store.Load(), now).Status;

    /// <summary>Спрашивает страницу описания актива, разбирает ответ и запоминает итог.</summary>
    /// <param name="now">Текущее время; берется после получения ответа.</param>
    /// <param name="cancellation">Действие вызывающего: его отмена останавливает обращение.</param>
    public async Task<LicenseStatus> RefreshAsync(Func<DateTimeOffset> now, CancellationToken cancellation = default)
    {
        // Without keys no request is sent and memory is left as it was.
        if (!IsRequired)
        {
            return new LicenseStatus.NotRequired();
        }

        var answer = await fetcher.FetchAsync(cancellation).ConfigureAwait(false);
        // The clock is read only after the answer arrives, so time spent waiting counts.
        var (status, memory) = check.Evaluate(answer, Server, store.Load(), now());
        // Memory is saved after every answer, including Unavailable, so the highest time seen is
        // kept; Remembered never saves.
        store.Save(memory);
        return status;
    }
}
