using System.Collections.Frozen;
using System.Net;

namespace Zenvivia.Core;

/// <summary>Пускает лишь чтение, когда лицензия не действует.</summary>
/// <remarks>Чтением считаются все GET-обращения и короткий закрытый список POST-обращений; отказ оформляется так же,
/// как отказ сервера.</remarks>
public sealed class LicenseGate
{
    /// <summary>Код отказа, по которому поверхность всегда находит свой текст.</summary>
    public const string RefusalCode = "license_inactive";

    /// <summary>Текст отказа.</summary>
    public const string RefusalMessage = "Лицензия приложения не действует: доступен только просмотр данных.";

    /// <summary>Код ответа на отказ.</summary>
    public const int RefusalStatus = (int)HttpStatusCode.UnavailableForLegalReasons;

    /// <summary>
    /// POST paths that only read, matched exactly and case-sensitively against the request path.
    /// </summary>
    private static readonly FrozenSet<string> ReadingPosts = new HashSet<string> { "/api/v1/rag/search" }.ToFrozenSet();

    /// <summary>
    /// Starts true, so requests pass until the licence is reported inactive; volatile so a value
    /// set on another thread is seen at once.
    /// </summary>
    private volatile bool allowsWork = true;

    /// <summary>Действует ли лицензия сейчас.</summary>
    public bool AllowsWork
    {
        get => allowsWork;
        set => allowsWork = value;
    }

    /// <summary>Пускал ли бы этот разбор обращение сейчас: чтение — всегда, остальное только при действующей лицензии.</summary>
    public bool Permits(ApiRequest request) => allowsWork || request.Method == HttpMethod.Get || request.Method == HttpMethod.Post && ReadingPosts.Contains(request.Path);

    /// <summary>Пускает обращение в работу или возбуждает штатный отказ: тот же случай, что и от сервера, страница
    /// разбирает его обычным разбором кода.</summary>
    internal void Check(ApiRequest request)
    {
        if (!Permits(request))
        {
            // The refusal is raised as a 451 server error, so callers handle it the same way as a
            // refusal from the server.
            throw new ApiException(new ServerError(RefusalStatus, RefusalMessage, RefusalCode));
        }
    }
}
