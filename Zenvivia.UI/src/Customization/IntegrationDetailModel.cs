/*
 * Backs the detail page for one installed integration. It holds the integration summary, the
 * selected tab, the loaded tool list and a verification flag, and builds the status label and
 * connection rows from them. The owning IntegrationsModel supplies the shared context, catalog
 * cards, cabinet URL and status text, and reloads the installed list. Its fresh records come back
 * through Update, which reloads tools when the connection state flips. Google and Telegram
 * sub-models exist only for their matching kinds. LoadAsync starts the tool, Google and Telegram
 * loads in parallel.
 */
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

internal static class IntegrationDetailTabs
{
    /// <summary>
    /// Any tab value not listed falls back to the Settings title, which matches the default tab.
    /// </summary>
    public static string Title(this IntegrationDetailTab tab) => tab switch
    {
        IntegrationDetailTab.Settings => "Настройки",
        IntegrationDetailTab.Skills => "Скиллы",
        IntegrationDetailTab.Agents => "Агенты",
        _ => "Настройки"
    };
}

internal sealed class IntegrationDetailModel : Model
{
    /// <summary>
    /// Maps raw record status codes to display labels. ConnectionRows shows the raw code for any
    /// status that is not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> RecordStatusLabels = new()
    {
        ["configured"] = "не проверена",
        ["connected"] = "подключена",
        ["error"] = "ошибка подключения",
        ["needs_auth"] = "нужна авторизация"
    };

    private readonly IntegrationsModel owner;
    public IntegrationsModel Owner => owner;

    private Integration integration;
    private IntegrationDetailTab tab = IntegrationDetailTab.Settings;

    public IntegrationDetailModel(Integration integration, IntegrationsModel owner)
    {
        this.integration = integration;
        this.owner = owner;
        var context = owner.Context; var integrationId = integration.Id;
        // Only the matching integration kind gets a sub-model, and other kinds leave it null so
        // LoadAsync and Stop skip it. The callback runs the owner's installed-list reload through
        // Detached.Run without awaiting it.
        Google = integration.Kind == "google_native" ? new GoogleConnectionModel(integrationId, context, () => Detached.Run(owner.LoadInstalledAsync)) : null;
        Telegram = integration.Kind == "telegram_native" ? new TelegramLoginModel(integrationId, context, () => Detached.Run(owner.LoadInstalledAsync)) : null;
    }

    /// Актуальная сводка из общего перечня; страница живёт дольше запроса детальной карточки.
    public Integration Integration { get => integration; private set => Set(ref integration, value); }

    public IntegrationDetailTab Tab { get => tab; set => Set(ref tab, value); }

    private Loadable<IReadOnlyList<IntegrationTool>> tools;
    public Loadable<IReadOnlyList<IntegrationTool>> Tools { get => tools; private set => Set(ref tools, value); }

    private bool isVerifying;
    public bool IsVerifying { get => isVerifying; private set => Set(ref isVerifying, value); }

    public GoogleConnectionModel? Google { get; }

    public TelegramLoginModel? Telegram { get; }

    private CustomizationContext Context => owner.Context;

    /// Карточка из каталога, если она уже загружена.
    public Loadable<IntegrationCard> Card => owner.Cards.TryGetValue(Integration.Id, out var card) ? card : Loadable<IntegrationCard>.Loading;

    public Uri? CabinetUrl => owner.CabinetUrl(Integration);

    public string StatusLabel => owner.StatusLabel(Integration);

    /// <summary>
    /// Tools.Value is null until tools load. The Google status is null for non-Google kinds and
    /// until the Google model has a value.
    /// </summary>
    public IntegrationCapabilities Capabilities =>
        IntegrationCapabilities.For(Integration.Kind, Integration.DisplayName, Tools.Value, Google?.Status.Value);

    public IReadOnlyList<(string Label, string Value)> ConnectionRows
    {
        get
        {
            var rows = new List<(string Label, string Value)>
            {
                ("Тип", Integration.KindLabels.GetValueOrDefault(Integration.Kind, Integration.Kind)),
                ("Транспорт", Integration.Transport),
                ("Включена", Integration.IsEnabled ? "да" : "нет"),
                ("Статус", RecordStatusLabels.GetValueOrDefault(Integration.Status, Integration.Status))
            };
            // The reason row appears only for a disconnected integration with a non-empty detail.
            // For example, status "error" with detail "timeout" adds ("Причина", "timeout").
            if (!Integration.IsConnected && Integration.StatusDetail.Length > 0) rows.Add(("Причина", Integration.StatusDetail));
            if (Integration.CreatedAt is { } created) rows.Add(("Добавлена", Format.DayAndTime(created)));
            if (Integration.UpdatedAt is { } updated) rows.Add(("Изменена", Format.DayAndTime(updated)));
            // The categories row appears only once the catalog card is loaded with a category
            // list. An empty list shows as "Не указаны" rather than a blank value.
            if (Card.Value?.ToolCategories is { } categories) rows.Add(("Категории типа", categories.Count == 0 ? "Не указаны" : string.Join(", ", categories)));
            return rows;
        }
    }

    /// Связанные данные раздела недоступны со своей причиной, а не «ничего не найдено».
    public static string UnavailableText(string? reason) =>
        string.IsNullOrEmpty(reason) ? "Данные раздела пока недоступны."
        : reason == "skill_cannot_declare_integration" ? "Связанные скиллы для этой интеграции пока недоступны."
        : reason;

    /// Инструменты подключения, состояние Google и живой вход для Telegram.
    public Task LoadAsync() => Task.WhenAll(LoadToolsAsync(), Google?.LoadAsync() ?? Task.CompletedTask,
        Telegram?.LoadAsync() ?? Task.CompletedTask);

    public async Task LoadToolsAsync()
    {
        // A disconnected integration has no tools to list, so the state resets to default instead
        // of sending a request.
        if (!Integration.IsConnected) { Tools = default; return; }
        // The loading placeholder is set only when nothing is loaded yet, so a refresh keeps
        // showing the previous tools.
        if (Tools.Value == null) Tools = Loadable<IReadOnlyList<IntegrationTool>>.Loading;
        try
        {
            var loaded = await Context.Services.Integrations.ToolsAsync(Integration.Id);
            Tools = Loadable<IReadOnlyList<IntegrationTool>>.Loaded(loaded);
        }
        catch (Exception exception)
        {
            // Cancellation leaves the current tool state as it was.
            if (ServiceErrors.IsCancellation(exception)) return;
            // A failed refresh keeps the tools that were already loaded. Only an empty state turns
            // into the failure message.
            if (Tools.Value == null) Tools = Loadable<IReadOnlyList<IntegrationTool>>.Failed("Не удалось загрузить инструменты.");
        }
    }

    public async Task VerifyAsync()
    {
        // Prevents overlapping checks: a second call while one is running returns at once.
        if (IsVerifying) return;
        IsVerifying = true;
        try
        {
            var result = await Context.Services.Integrations.VerifyAsync(Integration.Id);
            if (result.IsConnected)
            {
                // A connected result carries its own tool list, which replaces Tools without a
                // separate request.
                Tools = Loadable<IReadOnlyList<IntegrationTool>>.Loaded(result.Tools);
                Context.Notify(KitTone.Success, "Подключение проверено");
            }
            else Context.Notify(KitTone.Warning, "Проверка не прошла", result.Detail.Length == 0 ? null : result.Detail);
            // Reloads the owner's installed list so the new status record reaches this model
            // through Update.
            await owner.LoadInstalledAsync();
        }
        catch (Exception exception)
        {
            if (ServiceErrors.IsCancellation(exception)) return;
            Context.Notify(KitTone.Danger, "Не удалось проверить подключение", ServiceErrors.UserMessage(exception));
        }
        finally { IsVerifying = false; }
    }

    public void OpenCabinet()
    {
        if (CabinetUrl is not { } url) return;
        if (!Context.OpenUrl(url)) Context.Notify(KitTone.Danger, "Не удалось открыть ссылку в браузере");
    }

    /// Обновляет данные из актуального перечня.
    public void Update(IReadOnlyList<Integration> list)
    {
        var updated = list.FirstOrDefault(item => item.Id == Integration.Id);
        // Stops when the id is missing from the list, or when the found record compares equal to
        // the one already held.
        if (updated == null || updated == integration) return;
        var wasConnected = integration.IsConnected;
        Integration = updated;
        // Tools reload only when connectivity flips. For example, connected to disconnected clears
        // them through the early return in LoadToolsAsync.
        if (updated.IsConnected != wasConnected) Detached.Run(LoadToolsAsync);
    }

    /// <summary>
    /// Ends the Google model's pending wait. Telegram has nothing to stop here.
    /// </summary>
    public void Stop() => Google?.StopWaiting();
}
