namespace Zenvivia.Core.Customization;

/// <summary>Расширение модели под окно о подключении: заголовки групп и группировка инструментов.</summary>
public static class ToolGroups
{
    /// <summary>
    /// Unknown and any other value get the generic title.
    /// </summary>
    public static string Title(this ToolGroup group) => group switch
    {
        ToolGroup.Interactive => "Интерактивные инструменты",
        ToolGroup.ReadOnly => "Только чтение",
        _ => "Инструменты",
    };

    /// <summary>Инструменты по группам: сначала интерактивные, затем только чтение, затем без пометки; пустые не показываются.</summary>
    public static IReadOnlyList<(ToolGroup Group, IReadOnlyList<IntegrationTool> Tools)> Grouped(IReadOnlyList<IntegrationTool> tools) =>
        new (ToolGroup, IReadOnlyList<IntegrationTool>)[]
        {
            (ToolGroup.Interactive, tools.Where(tool => tool.IsReadOnly == false).ToList()),
            (ToolGroup.ReadOnly, tools.Where(tool => tool.IsReadOnly == true).ToList()),
            // Сервер не сообщил, меняет ли инструмент данные: такие идут отдельной группой.
            (ToolGroup.Unknown, tools.Where(tool => tool.IsReadOnly == null).ToList()),
        }.Where(pair => pair.Item2.Count > 0).ToList();
}

/// <summary>Тексты для пользователя об ошибках создания и изменения подключений.</summary>
public static class IntegrationFormText
{
    /// <summary>
    /// Shown both for a 504 or pending 503 and when the window reports the write may have started;
    /// it asks for a retry with unchanged data, not a fresh attempt.
    /// </summary>
    public const string ResultUnknown = "Не удалось получить результат создания. Подключение могло сохраниться. Чтобы восстановить результат без дубликата, нажмите «Подключить» ещё раз в этом окне, не меняя данные. Закрытие окна или изменение данных начнут новую попытку. Перед ней проверьте список интеграций.";
    public const string PreflightUnavailable = "Не удалось проверить доступность сервиса подключений. Создание не запускалось. Повторите попытку позже.";
    public const string Unsupported = "Создание подключений пока недоступно. Попробуйте позже или обратитесь в поддержку.";

    /// <summary>
    /// Only status 400 yields a code; any other error gives null. detail.code is preferred;
    /// otherwise detail itself is read as the code.
    /// </summary>
    public static string? RejectionCode(this Exception error) =>
        ServiceErrors.ServerError(error) is { Status: 400 } rejection
            ? Json.Str(Json.At(Json.At(rejection.Body, "detail"), "code")) ?? Json.Str(Json.At(rejection.Body, "detail"))
            : null;


    /// <summary>Подключение создано, но встроенную проверку не прошло.</summary>
    public const string VerifyFailed = "Подключение создано, но проверка не прошла";

    /// <summary>Подключение создано, но проверить его сейчас не удалось.</summary>
    public const string VerifyUnavailable = "Подключение создано, но проверить его сейчас не удалось";

    public const string Saved = "Подключение сохранено в списке интеграций.";
    public const string AccountUnresolved = "Не удалось определить аккаунт Яндекса по токену. Получите токен заново.";
    public const string AllowWriteTitle = "Разрешить изменения в Директе";
    public const string AllowWriteDetail = "Ставки, бюджеты, остановка кампаний и ключевые слова. Без этого агент только читает данные Директа.";

    /// <summary>
    /// Ошибка, после которой неизвестно, создано ли подключение.
    /// </summary>
    public static bool IsCreationResultUnknown(this Exception error) =>
        ServiceErrors.ServerError(error) is { } server
            // 504 — ответа не дождались, 503 с кодом mcp_creation_pending — создание ещё
            // не завершилось. Подключение могло быть записано.
            ? server.Status == 504
                || (server.Status == 503
                    && Json.Str(Json.At(Json.At(server.Body, "detail"), "code")) == "mcp_creation_pending")
            // Транспортный сбой оставляет один явный случай: запрос дошёл, ответ потерян,
            // запись могла уже быть сделана.
            : error is ApiException { Connection: not null };

    /// <summary>
    /// Сообщение об ошибке создания подключения.
    /// Окно передаёт <c>isResultUnknown</c>, когда запись могла начаться и подключение
    /// могли уже создать.
    /// </summary>
    public static string CreationMessage(Exception error, bool isResultUnknown)
    {
        // Checked first: a pending 503 must not fall through to ServiceUnavailable, and a 504 must
        // not read as a plain failure, since the connection may exist and a new attempt could
        // duplicate it.
        if (isResultUnknown || error.IsCreationResultUnknown())
        {
            return ResultUnknown;
        }
        // Errors without a server response, other than the lost-response case above, get the
        // generic text.
        if (ServiceErrors.ServerError(error) is not { } server)
        {
            return Failed;
        }
        var detail = ServiceErrors.ServerDetail(error);
        // An unrecognised 409 code, or mcp_creation_terminal with another reason, gives Failed.
        return server.Status switch
        {
            409 => Json.Str(Json.At(detail, "code")) switch
            {
                "mcp_integration_already_exists" => AlreadyExists,
                "mcp_registration_conflict" => RegistrationConflict,
                // Коннектор не запустился, подключение не создано.
                "mcp_creation_terminal" when Json.Str(Json.At(detail, "reason")) == "process_failed" => ProcessFailed,
                _ => Failed,
            },
            // Для известных кодов отказа — свой текст.
            400 => error.RejectionCode() is { } code && Rejections.TryGetValue(code, out var text) ? text : InvalidParameters,
            422 => InvalidParameters,
            502 or 503 => ServiceUnavailable,
            _ => Failed,
        };
    }

    public const string Failed = "Не удалось создать подключение. Попробуйте позже или обратитесь в поддержку.";
    public const string ProcessFailed = "Не удалось запустить коннектор, подключение не создано. Попробуйте позже или обратитесь в поддержку.";
    public const string InvalidParameters = "Не удалось создать подключение. Проверьте заполненные поля подключения.";
    public const string ServiceUnavailable = "Сервис подключения MCP сейчас недоступен или не смог завершить запрос. Попробуйте позже или обратитесь в поддержку.";
    public const string AlreadyExists = "У вас уже есть подключение к этому MCP-серверу с такими данными доступа. Проверьте список интеграций.";
    public const string RegistrationConflict = "Не удалось создать подключение из-за конфликта регистрации MCP. Попробуйте позже или обратитесь в поддержку.";
    /// <summary>
    /// Тексты для известных кодов отказа сервера.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Rejections { get; } = new Dictionary<string, string>
    {
        ["yandex_token_rejected"] = "Яндекс не принял токен. Получите новый токен по ссылке.",
        ["email_mismatch"] = "Токен выдан для другого аккаунта Яндекса. Получите токен заново.",
        ["telemost_token_rejected"] = "Яндекс не принял токен Телемоста. Получите новый токен по ссылке у этого поля.",
        ["telemost_account_mismatch"] = "Токен Телемоста выдан для другого аккаунта. Получите его тем же аккаунтом, что и основной токен.",
    };


    /// <summary>
    /// Сообщение об ошибке сохранения параметров подключения.
    /// </summary>
    public static string SecretUpdateMessage(Exception error)
    {
        // A non-server error gives a null status and lands in default.
        switch (ServiceErrors.ServerError(error)?.Status)
        {
            case 400:
                if (error.RejectionCode() is { } code)
                {
                    // Checked before Rejections, which holds the texts shared with creation; this
                    // code has its own update-specific text.
                    if (code == "account_mismatch")
                    {
                        return "Токен выдан для другого аккаунта Яндекса, чем подключён в этой интеграции. Получите токен тем же аккаунтом.";
                    }
                    if (Rejections.TryGetValue(code, out var text))
                    {
                        return text;
                    }
                }
                // A 400 without a code, or with an unknown code, asks to check the fields.
                return "Не удалось сохранить параметры. Проверьте заполненные поля.";
            case 404:
                return "Подключение не найдено. Удалите интеграцию и подключите её заново.";
            // Here 409 means the parameters cannot be changed now, not a duplicate as during
            // creation.
            case 409:
                return "Параметры этой интеграции сейчас изменить нельзя.";
            case 422:
                return "Не удалось сохранить параметры. Проверьте заполненные поля.";
            // Same text as for creation failures with these statuses.
            case 502 or 503:
                return ServiceUnavailable;
            default:
                // Ошибка не связана с введёнными данными: не просить проверить поля.
                return "Не удалось сохранить параметры. Попробуйте позже или обратитесь в поддержку.";
        }
    }

}
