/*
 * Backs a dialog that creates an integration connection: it holds the typed fields and secret-form
 * values, validates them in one or two steps, and sends a creation request. For products whose
 * secret form has an account field, it looks up the account email from the entered token and uses
 * it to suggest the connection name. Submitting builds a JSON payload and tags it with an
 * operation id that is kept while the payload stays the same, so a retry after an unknown result
 * can be matched to the earlier attempt. After creation it either hands off to a Google or
 * Telegram stage or verifies the connection, then runs the caller's callbacks.
 */
namespace Zenvivia.UI.Customization;

using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;
using System.Text.Json.Nodes;

internal sealed class IntegrationFormModel: Model {
    /// <summary>
    /// One creation attempt: the id sent as operation_id and the payload it was built from;
    /// IsResultUnknown is set when the server outcome could not be determined.
    /// </summary>
    private sealed class Operation {
        public Operation(string id, JsonObject payload) {
            Id = id;
            Payload = payload;
        }

        public string Id { get; }
        public JsonObject Payload { get; }
        public bool IsResultUnknown { get; set; }
    }

    private readonly CustomizationContext context;
    private readonly Action onCreated;
    private readonly Action onFinished;
    private string? selectedProductId;
    private string name = "";
    private string url = "";
    private string token = "";
    private string folderId = "";
    private string cloudId = "";
    private bool allowWrite;
    /// <summary>
    /// Secret-form text keyed by field key, seeded from each field's InitialText when the product
    /// changes.
    /// </summary>
    private Dictionary<string, string> secretText = [];
    private Dictionary<string, bool> secretFlags = [];
    private IntegrationFormStep step = IntegrationFormStep.Main;
    private IntegrationFormStage stage = new IntegrationFormStage.Form();
    /// <summary>
    /// Validation messages keyed by "product", "name", "url", "folder", "token" or the
    /// IntegrationFormField.Secret key of a secret field.
    /// </summary>
    private Dictionary<string, string> errors = [];
    private string? errorMessage;
    private bool isSubmitting;
    private string? accountEmail;
    private bool isNameEdited;
    /// <summary>
    /// Kept across submits while the payload is deeply equal, so repeated presses reuse the same
    /// operation id.
    /// </summary>
    private Operation? operation;
    /// <summary>
    /// Normalized token text for which accountEmail was last resolved; together they let
    /// ResolveAccountAsync skip a repeat lookup.
    /// </summary>
    private string? resolvedToken;

    public IntegrationFormModel(
        CustomizationContext context,
        IntegrationProduct? product,
        IReadOnlyList<IntegrationProduct> products,
        IReadOnlyList<Integration> installed,
        Action? onCreated = null,
        Action? onFinished = null
    ) {
        this.context = context;
        FixedProduct = product;
        Products = products;
        Installed = installed;
        // No-op defaults let every path invoke the callbacks without null checks.
        this.onCreated = onCreated ?? (static () => { });
        this.onFinished = onFinished ?? (static () => { });
        // Runs before any listener exists, so it writes fields directly and raises nothing.
        ResetForProduct();
    }

    public IntegrationProduct? FixedProduct { get; }
    public IReadOnlyList<IntegrationProduct> Products { get; }
    public IReadOnlyList<Integration> Installed { get; }

    public string? SelectedProductId {
        get => selectedProductId;
        set {
            if (selectedProductId == value) return;
            selectedProductId = value;
            ResetForProduct();
            Changed();
        }
    }

    public string Name {
        get => name;
        set {
            if (name == value) return;
            name = value;
            // Once the user types a name, FollowAccountName stops replacing it with generated
            // names.
            isNameEdited = true;
            errors.Remove("name");
            Raise(nameof(Name));
        }
    }

    public string Url {
        get => url;
        set {
            errors.Remove("url");
            // When Set returns false, Changed is called instead, so the removed field error still
            // reaches the view even if the text is unchanged.
            if (!Set(ref url, value, nameof(Url))) Changed();
        }
    }

    public string Token {
        get => token;
        set {
            errors.Remove("token");
            if (!Set(ref token, value, nameof(Token))) Changed();
        }
    }

    public string FolderId {
        get => folderId;
        set {
            errors.Remove("folder");
            if (!Set(ref folderId, value, nameof(FolderId))) Changed();
        }
    }

    public string CloudId {
        get => cloudId;
        set => Set(ref cloudId, value, nameof(CloudId));
    }

    public bool AllowWrite {
        get => allowWrite;
        set => Set(ref allowWrite, value, nameof(AllowWrite));
    }

    public IntegrationFormStep Step {
        get => step;
        private set => Set(ref step, value, nameof(Step));
    }

    public IntegrationFormStage Stage {
        get => stage;
        private set => Set(ref stage, value, nameof(Stage));
    }

    public string? ErrorMessage {
        get => errorMessage;
        private set => Set(ref errorMessage, value, nameof(ErrorMessage));
    }

    public bool IsSubmitting {
        get => isSubmitting;
        private set => Set(ref isSubmitting, value, nameof(IsSubmitting));
    }

    public string? AccountEmail {
        get => accountEmail;
        private set => Set(ref accountEmail, value, nameof(AccountEmail));
    }

    public string Title => FixedProduct == null ? "Добавить подключение" : "Подключить " + FixedProduct.Title;

    /// <summary>
    /// A fixed product always wins; otherwise the selection is looked up by id and is null when
    /// nothing matches.
    /// </summary>
    public IntegrationProduct? Product => FixedProduct ?? Products.FirstOrDefault(product => product.Id == SelectedProductId);

    public SecretForm? SecretForm => Product?.SecretForm;

    /// <summary>
    /// Without a secret form the comparison is against null and yields false.
    /// </summary>
    public bool HasServicesStep => SecretForm?.ServiceFields.Count > 0;

    public bool IsOnServicesStep => HasServicesStep && Step == IntegrationFormStep.Services;

    public string NamePlaceholder => Product?.DefaultConnectionName(Installed) ?? "Введите название";

    /// <summary>
    /// With no product chosen the URL is treated as required, as is an Instance input; Token inputs
    /// decide for themselves, and every other input needs none.
    /// </summary>
    public bool RequiresUrl => Product?.Input switch {
        null or ProductInput.Instance => true,
        ProductInput.Token input => input.RequiresUrl,
        _ => false
    };

    public string UrlLabel => Product?.IsStdio == true ? "Адрес " + Product.Title : "Адрес MCP-сервера";

    public string? UrlWarning {
        get {
            var value = Url.Trim();
            if (value.Length == 0) return null;

            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && uri.Scheme.Length > 0 && uri.Host.Length > 0
                ? (string?)null
                : "Url не соответствует формату";
        }
    }

    public bool IsFolderProduct => Product?.Input is ProductInput.Folder or ProductInput.CloudFolder;

    public bool IsCloudFolderProduct => Product?.Input is ProductInput.CloudFolder;

    public bool ShowsTokenField => SecretForm == null;

    public string TokenLabel {
        get {
            if (IsCloudFolderProduct) return "Авторизованный ключ сервисного аккаунта";
            if (IsFolderProduct) return "API-ключ";

            return Product?.IsStdio == true ? "Персональный токен" : "Токен";
        }
    }

    public HelpTopic? TokenHelp {
        get {
            var product = Product;
            if (product == null) return null;
            if (IsCloudFolderProduct) return IntegrationHelp.CloudKey;

            return IsFolderProduct
                ? IntegrationHelp.SearchApiKey
                : IntegrationHelp.CabinetToken(product.Kind, product.HelpUrl);
        }
    }

    public string StorageNote => SecretForm is { } form
        ? form.StorageNote
        : IsCloudFolderProduct
            ? "Доступ только на чтение. Ключ хранится в зашифрованном виде."
            : IsFolderProduct
                ? "API-ключ хранится в зашифрованном виде и виден только при создании."
                : "Токен хранится в зашифрованном виде и виден только при создании.";

    public string? Error(string field) => errors.GetValueOrDefault(field);

    public string Text(SecretField field) => secretText.GetValueOrDefault(field.Key, "");

    /// <summary>
    /// A field never toggled reports its InitialFlag.
    /// </summary>
    public bool Flag(SecretField field) => secretFlags.GetValueOrDefault(field.Key, field.InitialFlag);

    public void SetText(string value, SecretField field) {
        // A missing key reads as null, so even an empty first value is stored.
        if (secretText.GetValueOrDefault(field.Key) == value) return;

        secretText[field.Key] = value;
        errors.Remove(IntegrationFormField.Secret(field.Key));
        // Editing the field the account is derived from invalidates the resolved email, forcing
        // ResolveAccountAsync to look it up again.
        if (field.Key == SecretForm?.AccountField?.AccountOfField) {
            accountEmail = null;
            resolvedToken = null;
        }
        // FollowAccountName writes the name field without raising Name, so the Changed call below
        // is what surfaces it.
        FollowAccountName();
        Changed();
    }

    public void SetFlag(bool value, SecretField field) {
        secretFlags[field.Key] = value;
        Changed();
    }

    /// <summary>
    /// Products without option lists fall back to an empty map.
    /// </summary>
    public IReadOnlyList<SecretOption> Options(SecretField field) =>
        field.Options((Product?.SecretFieldOptions) ?? ValueMap<IReadOnlyList<string>>.Empty);

    public (string Title, Uri Href)? Link(SecretField field) =>
        Product is { } product ? field.ResolvedLink(product) : null;

    public void Open(Uri link) {
        if (!context.OpenUrl(link)) context.Notify(KitTone.Danger, "Не удалось открыть ссылку в браузере", null);
    }

    /// <summary>
    /// Clears everything tied to the previous product, including a pending operation, so a retry
    /// after a product switch gets a new id.
    /// </summary>
    private void ResetForProduct() {
        secretText = [];
        secretFlags = [];
        foreach (var field in SecretForm?.Fields ?? []) {
            if (field.InitialText is {} text) secretText[field.Key] = text;
        }
        errors = [];
        errorMessage = null;
        step = IntegrationFormStep.Main;
        operation = null;
        accountEmail = null;
        resolvedToken = null;
        allowWrite = false;
    }

    private Dictionary<string, string> SecretValues {
        get {
            var result = new Dictionary<string, string>(secretText);
            // The account field is not typed by the user; its value is the resolved email, or
            // empty until resolved.
            if (SecretForm?.AccountField is {} account) result[account.Key] = accountEmail ?? "";
            return result;
        }
    }

    private void FollowAccountName() {
        if (Product is not {} product || SecretForm is not {} form || isNameEdited) return;
        var generated = form.DefaultDisplayName(product.Title, SecretValues);
        if (generated == null) return;

        // A generated name equal to the product title is stored as empty so the placeholder shows
        // instead.
        name = generated == product.Title ? "" : generated;
        // Keeps the name marked as generated, so a later account change can replace it again.
        isNameEdited = false;
    }

    private bool ValidateMain() {
        var fresh = new Dictionary<string, string>();

        if (Product == null) fresh["product"] = "Выберите интеграцию";
        // Uses the Name property, not the trimmed display name used in the payload.
        if (Product is {} selectedProduct && selectedProduct.IsConnectionNameTaken(Name, Installed)) fresh["name"] = "Подключение с таким названием уже есть";
        if (RequiresUrl && Url.Trim().Length == 0) fresh["url"] = "Введите адрес";
        if (IsFolderProduct && FolderId.Trim().Length == 0) fresh["folder"] = "Введите ID каталога";
        if (ShowsTokenField) {
            if (Token.Trim().Length == 0) fresh["token"] = IsCloudFolderProduct ? "Вставьте авторизованный ключ сервисного аккаунта" : IsFolderProduct ? "Введите API-ключ" : "Введите токен";
            else if (IsCloudFolderProduct && !IntegrationHelp.IsCloudAuthorizedKey(Token)) fresh["token"] = "Вставьте содержимое JSON-файла авторизованного ключа с полями id, service_account_id и private_key";
        }

        foreach (var field in SecretForm?.MainFields ?? []) {
            var error = field.ValidationError(Text(field), Options(field), null);
            if (error != null) fresh[IntegrationFormField.Secret(field.Key)] = error;
        }

        // Main-step errors are all recomputed; only errors belonging to service fields survive.
        // For example errors {url, service secret} plus fresh {name} become {service secret,
        // name}.
        var kept = errors
            .Where(pair => pair.Key.StartsWith("secret.", StringComparison.Ordinal)
                && IsServiceField(pair.Key));
        errors = Merged(kept, fresh);
        Changed();

        // Only main-step problems decide the result; retained service errors do not block moving
        // on.
        return fresh.Count == 0;
    }

    private bool ValidateServices() {
        var fresh = new Dictionary<string, string>();
        foreach (var field in SecretForm?.ServiceFields ?? []) {
            var error = field.ValidationError(Text(field), Options(field), null);
            if (error != null) fresh[IntegrationFormField.Secret(field.Key)] = error;
        }

        // The mirror of ValidateMain: service errors are recomputed and everything else is kept.
        var kept = errors.Where(pair => !IsServiceField(pair.Key));
        errors = Merged(kept, fresh);
        Changed();

        return fresh.Count == 0;
    }

    private static Dictionary<string, string> Merged(
        IEnumerable<KeyValuePair<string, string>> kept,
        Dictionary<string, string> found
    ) {
        var result = new Dictionary<string, string>(kept);
        // On a duplicate key the newly found error replaces the kept one.
        foreach (var (field, error) in found) result[field] = error;
        return result;
    }

    private bool IsServiceField(string errorKey) =>
        (SecretForm?.ServiceFields ?? []).Any(field => IntegrationFormField.Secret(field.Key) == errorKey);

    private async Task<bool> ResolveAccountAsync() {
        // Products without an account field, or whose account source field is absent, need no
        // lookup and pass.
        if (SecretForm is not { } form || form.AccountField is not {} account) return true;
        if (form.Fields.FirstOrDefault(field => field.Key == account.AccountOfField) is not {} tokenField) return true;

        var current = tokenField.Normalized(Text(tokenField));
        // Same normalized token with an email already known means the earlier lookup still holds.
        if (resolvedToken == current && accountEmail != null) return true;

        string? email = null;
        try {
            // Any failure of the lookup leaves email null, which is reported below as an
            // unresolvable account.
            email = account.Normalized(await context.Services.Yandex.EmailAsync(current));
        } catch (Exception) {
        }

        // The text may have changed during the await; the stale result is discarded and false
        // returned without adding an error.
        if (tokenField.Normalized(Text(tokenField)) != current) return false;
        if (string.IsNullOrEmpty(email) || !account.IsValid(email)) {
            errors[IntegrationFormField.Secret(tokenField.Key)] = "Не удалось определить аккаунт Яндекса по токену. Получите токен заново.";
            Changed();
            return false;
        }

        resolvedToken = current;
        AccountEmail = email;
        // A newly known email may yield a new generated name.
        FollowAccountName();
        Changed();
        return true;
    }

    public async Task GoToServicesAsync() {
        // IsSubmitting blocks re-entry while a validation or lookup is in flight, and the finally
        // block always releases it.
        if (IsSubmitting || !HasServicesStep) return;

        IsSubmitting = true;
        try {
            if (!ValidateMain() || !await ResolveAccountAsync()) return;
            // Один и тот же неизвестный результат рекомендуем попробовать
            // вернуться на первый шаг и восстановить его вторым нажатием в том
            // же окне. Для такой отмены ошибка остаётся видимой: это не шаг назад
            // внутри обычного заполнения.
            if (operation?.IsResultUnknown != true) ErrorMessage = null;
            Step = IntegrationFormStep.Services;
        } finally {
            IsSubmitting = false;
        }
    }

    public void BackToMain() {
        if (IsSubmitting) return;
        // An unknown-result message stays visible when moving between steps, so the user still
        // sees how to recover.
        if (operation?.IsResultUnknown != true) ErrorMessage = null;
        Step = IntegrationFormStep.Main;
    }

    public async Task SubmitAsync() {
        if (IsSubmitting || Stage is not IntegrationFormStage.Form) return;

        IsSubmitting = true;
        try {
            // Main-step failures, including an unresolved account, send the user back to the main
            // step where those errors are shown.
            if (!ValidateMain() || !await ResolveAccountAsync()) {
                Step = IntegrationFormStep.Main;
                return;
            }

            if (!ValidateServices()) return;
            var product = Product;
            if (product == null) return;
            var payload = Payload(product);
            // A new GUID is made only when no attempt exists or the payload differs; an identical
            // payload, display name included, reuses the old id so the server can match a retry.
            if (operation == null || !JsonNode.DeepEquals(operation.Payload, payload))
                operation = new(Guid.NewGuid().ToString().ToLowerInvariant(), payload);
            var attempt = operation;
            ErrorMessage = null;

            try {
                // Checked before creating; a false answer stops with a message and nothing is
                // sent.
                if (!await context.Services.Integrations.IsDurableCreationSupportedAsync()) {
                    ErrorMessage = "Создание подключений пока недоступно. Попробуйте позже или обратитесь в поддержку.";
                    return;
                }
            } catch (Exception x) {
                // If an earlier attempt already ended with an unknown result, the recovery
                // instructions are repeated; otherwise a 404 means creation is unavailable and
                // anything else means the check itself failed.
                ErrorMessage = attempt.IsResultUnknown
                    ? "Не удалось получить результат создания. Подключение могло сохраниться. Чтобы восстановить результат без дубликата, нажмите «Подключить» ещё раз в этом окне, не меняя данные. Закрытие окна или изменение данных начнут новую попытку. Перед ней проверьте список интеграций."
                    : ServiceErrors.ServerError(x)?.Status == 404
                        ? "Создание подключений пока недоступно. Попробуйте позже или обратитесь в поддержку."
                        : "Не удалось проверить доступность сервиса подключений. Создание не запускалось. Повторите попытку позже.";
                return;
            }

            CreatedIntegration created;
            try {
                created = await context.Services.Integrations.CreateAsync(JsonSupport.Setting(payload, "operation_id", attempt.Id));
            } catch (Exception error) {
                // A cancelled request ends silently, leaving no message.
                if (ServiceErrors.IsCancellation(error)) return;
                var code = Json.Str(Json.At(ServiceErrors.ServerDetail(error), "code"));
                if (IntegrationFormText.IsCreationResultUnknown(error)) attempt.IsResultUnknown = true;
                if (ServiceErrors.ServerError(error)?.Status == 409
                    && code == "mcp_creation_terminal") operation = null;
                ErrorMessage = IntegrationFormText.CreationMessage(error, operation?.IsResultUnknown == true);
                // When the integration may exist (unknown result or already exists), onCreated
                // still runs.
                if (IntegrationFormText.IsCreationResultUnknown(error) || code == "mcp_integration_already_exists") onCreated();
                return;
            }

            onCreated();
            // onCreated has already run here; FinishAsync decides what follows creation.
            await FinishAsync(created, product);
        } finally {
            IsSubmitting = false;
        }
    }

    private async Task FinishAsync(CreatedIntegration created, IntegrationProduct product) {
        var id = created.Integration.Id;

        // A returned authorization URL switches the dialog to the Google stage, which is started
        // immediately and finishes through Done.
        if (created.AuthorizeUrl is {} authorizeUrl) {
            var model = new GoogleConnectionModel(id, context, Done);
            Stage = new IntegrationFormStage.Google(model);
            model.Begin(authorizeUrl);
            return;
        }
        // Telegram-native connections continue in a login stage that also finishes through Done.
        if (product.Kind == "telegram_native") {
            Stage = new IntegrationFormStage.Telegram(new TelegramLoginModel(id, context, Done));
            return;
        }

        try {
            var issue = await context.Services.Integrations.VerifyAsync(id);
            // A successful check may add a success note about a field that verification did not
            // cover; a failed check shows its detail or a default text.
            if (issue.IsConnected) NotifyUncheckedField();
            else {
                context.Notify(
                    KitTone.Warning,
                    "Подключение создано, но проверка не прошла",
                    issue.Detail.Length == 0 ? "Подключение сохранено в списке интеграций." : issue.Detail
                );
            }
        } catch (Exception) {
            context.Notify(KitTone.Warning, "Подключение создано, но проверить его сейчас не удалось", "Подключение сохранено в списке интеграций.");
        }
        // Reached after a verification result or a verification error; Done runs onCreated and
        // then onFinished.
        Done();
    }

    private void NotifyUncheckedField() {
        var step = SecretForm?.ServicesStep;
        // Nothing is shown unless the services step names such a field and its text is non-blank.
        if (step == null || secretText.GetValueOrDefault(step.UncheckedFieldKey, "").Trim().Length == 0) return;

        context.Notify(KitTone.Success, step.UncheckedTitle, step.UncheckedText);
    }

    private string DisplayName(IntegrationProduct product) {
        var typed = Name.Trim();
        // A typed name always wins; otherwise a generated name is used unless it just equals the
        // product title, in which case the product's default name for the installed list is used.
        if (typed.Length > 0) return typed;

        var generated = SecretForm?.DefaultDisplayName(product.Title, SecretValues);
        return generated is { } value && value != product.Title
            ? value
            : product.DefaultConnectionName(Installed);
    }

    public JsonObject Payload(IntegrationProduct product) {
        // The token is trimmed; in the Instance and Token cases the URL is sent as typed.
        JsonObject TokenSecret() => new() { ["token"] = Token.Trim() };
        var payload = new JsonObject {
            ["transport"] = product.Transport,
            ["kind"] = product.Kind,
            ["display_name"] = DisplayName(product)
        };
        if (product.IsStdio) payload["enabled_tools"] = product.EnabledTools.ToJson();
        // Each input kind contributes its own env_shared, url or secret entries; an input kind not
        // listed here leaves only the base fields.
        switch (product.Input) {
            case ProductInput.Instance input:
                payload["env_shared"] = new JsonObject { [input.EnvKey] = Url };
                payload["secret"] = TokenSecret();
                break;
            case ProductInput.Folder input:
                payload["env_shared"] = new JsonObject { [input.EnvKey] = FolderId.Trim() };
                payload["secret"] = TokenSecret();
                break;
            case ProductInput.CloudFolder input:
                var environment = new JsonObject { [input.EnvKey] = FolderId.Trim() };
                // The cloud id is optional and only added when non-blank.
                if (CloudId.Trim().Length > 0) environment[input.CloudEnvKey] = CloudId.Trim();
                payload["env_shared"] = environment;
                payload["secret"] = TokenSecret();
                break;
            case ProductInput.Token input:
                if (input.RequiresUrl) payload["url"] = Url;
                payload["secret"] = TokenSecret();
                break;
            case ProductInput.Secret input:
                // Stdio products get a token plus a few env entries; other secret-form products
                // send the whole form as the secret object.
                if (product.IsStdio) StdioSecret(input.Form, product, payload);
                else payload["secret"] = NativeSecret(input.Form);
                break;
        }
        return payload;
    }

    private void StdioSecret(SecretForm form, IntegrationProduct product, JsonObject body) {
        // Values are normalized by their form field; a key with no field in the form yields an
        // empty string.
        string Value(string key) => form.Fields.FirstOrDefault(field => field.Key == key)
            ?.Normalized(secretText.GetValueOrDefault(key, "")) ?? "";

        body["secret"] = new JsonObject { ["token"] = Value("token") };
        // This kind sends the login in env_shared; the write flag is not consulted for it.
        if (product.Kind == "consultant_plus") {
            body["env_shared"] = new JsonObject { ["CONSULTANT_LOGIN"] = Value("login") };
        }
        else if (product.WriteEnvKey is {} write && AllowWrite) {
            body["env_shared"] = new JsonObject { [write] = "true" };
        }
    }

    private JsonObject NativeSecret(SecretForm form) {
        var data = SecretValues;
        var result = new JsonObject();
        foreach (var field in form.Fields) {
            // Flags are always written as booleans, using the initial flag when untouched.
            if (field.Format == SecretFormat.Flag) {
                result[field.Key] = Flag(field);
                continue;
            }
            var value = field.Normalized(data.GetValueOrDefault(field.Key) ?? field.InitialText ?? "");
            // An optional field left blank is omitted, while a blank required field is sent as an
            // empty string; the account field carries the resolved email from SecretValues.
            if (field.IsRequired || value.Length > 0) result[field.Key] = value;
        }
        return result;
    }

    /// <summary>
    /// Passed to the Google and Telegram stage models as their completion callback and also called
    /// directly after verification.
    /// </summary>
    private void Done() {
        onCreated();
        onFinished();
    }
}
