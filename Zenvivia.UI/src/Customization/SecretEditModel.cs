/*
 * Edit form for replacing an integration's stored secret parameters. Values are never prefilled,
 * and only non-empty normalized entries are sent. The constructor picks the requested text fields
 * from the kind's SecretForm. It drops address-format fields and catalog-gated fields that the
 * catalog item does not list. SetText records input and clears that field's error. SubmitAsync
 * validates every field, sends Patch through the integrations service, shows a notification and
 * calls onSaved.
 */
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;
internal sealed class SecretEditModel : Model
{
    public const string Note = "Сохранённые значения не показываются. Заполните только те поля, которые хотите заменить.";
    public const string Placeholder = "Оставьте пустым, чтобы не менять";
    private readonly IntegrationCatalogItem? catalogItem;
    private readonly CustomizationContext context;
    private readonly Action onSaved;
    public SecretEditModel(Integration integration, IReadOnlyList<string> fieldKeys,
        IntegrationCatalogItem? catalogItem, CustomizationContext context, Action? onSaved = null)
    {
        Integration = integration;
        this.catalogItem = catalogItem;
        this.context = context;
        // A no-op default lets SubmitAsync call onSaved without a null check.
        this.onSaved = onSaved ?? (() => { });
        var form = SecretForm.Forms.GetValueOrDefault(integration.Kind);
        // A kind with no form yields no fields. A field marked OnlyIfCatalogLists stays only if
        // the catalog item's SecretFields contains its key, so a missing catalog item excludes it.
        var available = (form?.Fields ?? [])
            .Where(f => f.Control.IsText && f.Format != SecretFormat.Address && (!f.OnlyIfCatalogLists || (catalogItem?.SecretFields?.Contains(f.Key) ?? false)))
            .ToList();
        var editable = new List<SecretField>();
        // Order follows fieldKeys. A key with no matching available field gives null, which OfType
        // drops.
        editable.AddRange(fieldKeys.Select(key => available.FirstOrDefault(field => field.Key == key)).OfType<SecretField>());
        Fields = new SnapshotCollection<SecretField>(editable);
    }
    public Integration Integration { get; }
    public IReadOnlyList<SecretField> Fields { get; }
    private string? errorMessage;
    public string? ErrorMessage { get => errorMessage; private set => Set(ref errorMessage, value); }
    private bool isSaving;
    public bool IsSaving { get => isSaving; private set => Set(ref isSaving, value); }
    private readonly Dictionary<string, string> values = [];
    private Dictionary<string, string> errors = [];
    public string Title => "Изменить параметры: " + Integration.DisplayName;
    /// <summary>
    /// Rebuilt on every access from the current input. Each field's text is normalized, and empty
    /// results are left out so untouched fields keep their stored values. With two fields and only
    /// one filled, Patch holds one key.
    /// </summary>
    public IReadOnlyDictionary<string, string> Patch => Fields.Select(item => (item.Key, Normalized: item.Normalized(values.GetValueOrDefault(item.Key, "")))).Where(pair => pair.Normalized.Length > 0).ToDictionary(pair => pair.Key, pair => pair.Normalized);
    /// <summary>
    /// Submitting needs at least one field to change and no save in progress.
    /// </summary>
    public bool CanSubmit => Patch.Count > 0 && !IsSaving;
    public string Text(SecretField field) => values.GetValueOrDefault(field.Key, "");
    public void SetText(string value, SecretField field)
    {
        values[field.Key] = value;
        errors.Remove(field.Key);
        Changed();
    }
    public string? Error(SecretField field) => errors.GetValueOrDefault(field.Key);
    public (string Label, Uri Url)? Link(SecretField field) => field.ResolvedLink(catalogItem?.SecretFieldLinks ?? ValueMap<string>.Empty, catalogItem?.HelpUrl);
    public void Open(Uri url) { if (!context.OpenUrl(url)) context.Notify(KitTone.Danger, "Не удалось открыть ссылку в браузере"); }
    public async Task SubmitAsync()
    {
        if (!CanSubmit) return;
        var nextErrors = new Dictionary<string, string>();
        foreach (var field in Fields)
        {
            // isRequired is false, so empty fields pass. The new error set replaces the previous
            // one entirely.
            var message = field.ValidationError(Text(field), isRequired: false);
            if (message != null) nextErrors[field.Key] = message;
        }
        errors = nextErrors;
        Changed();
        // Any validation error stops before the service call.
        if (nextErrors.Count > 0) return;
        IsSaving = true; ErrorMessage = null;
        try
        {
            // Cancellation exits without a message. Any other failure sets ErrorMessage and skips
            // the notification and onSaved.
            var result = await context.Services.Integrations.UpdateSecretAsync(Integration.Id, Patch);
            // A "pending" calendar state gives a warning that the password was saved but not yet
            // accepted, instead of plain success.
            if (result.CalendarState == "pending") context.Notify(KitTone.Warning, "Параметры сохранены", "Пароль приложения сохранён, но Календарь пока его не принял. Новый пароль может заработать через 2–3 часа.");
            else context.Notify(KitTone.Success, "Параметры сохранены");
            onSaved();
        }
        catch (Exception exception) when (!ServiceErrors.IsCancellation(exception)) { ErrorMessage = IntegrationFormText.SecretUpdateMessage(exception); }
        finally { IsSaving = false; }
    }
}
