namespace Zenvivia.Core;

/// <summary>Как приложение проверяет лицензию: какими ключами, где она запомнена и какими условиями.</summary>
/// <param name="Verifier">Открытые ключи проверки.</param>
/// <param name="Store">Где запоминать виденное.</param>
/// <param name="Terms">Условия по времени; <see langword="null"/> — общеприменимые.</param>
/// <param name="Fetcher">Обращение к серверу; без него берется обращение к странице описания актива сервера.</param>
public sealed record LicenseSetup(LicenseVerifier Verifier, ILicenseMemoryStore Store, LicenseTerms? Terms = null, ILicenseFetcher? Fetcher = null)
{
    /// <summary>Настройка без открытых ключей: лицензия не требуется.</summary>
    public static LicenseSetup NotRequired { get; } = new(new LicenseVerifier(Array.Empty<LicensePublicKey>()), new MemoryLicenseStore());

    /// <summary>Настройка с вшитыми ключами и переданной памятью.</summary>
    public static LicenseSetup Standard(ILicenseMemoryStore store) => new(LicenseKeys.Verifier, store);

    /// <summary>Вводит всё то же в действие против этого сервера этим мостом.</summary>
    public LicenseRuntime Runtime(ServerAddress server, IHttpTransport transport) =>
        new(server, new LicenseCheck(Verifier, Terms), Fetcher ?? new LicenseService(server, transport), Store);
}
