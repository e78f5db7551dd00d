/*
 * Holds the state of the Integrations section: the installed list and the catalog, both loaded
 * through Context.Services.Integrations, plus a card per installed integration and the sign-in
 * status of native Telegram ones. ActivateAsync loads both lists once, and every installed load
 * also refreshes the cards and statuses of the integrations it returns. Toggling, renaming and
 * deleting patch Installed in place, while creating and editing secrets reload it in the
 * background. The open detail model gets each new list through Update. Sheet holds the open sheet,
 * and its child models get callbacks that close it or start a detached reload.
 * IntegrationRenameModel is the model behind the rename sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

// The Integrations section: the user's installed integrations and the catalog to add more.
internal sealed class IntegrationsModel : Model
{
    /// <summary>
    /// Chooses which list the section shows; FilteredProducts, IsLoading and EmptyHint only take
    /// the catalog into account while this is Available.
    /// </summary>
    private IntegrationCatalog catalog;
    private string query = "";
    private IntegrationsSheet sheet;
    private IntegrationDetailModel detail;

    public IntegrationsModel(CustomizationContext context)
    {
        Context = context;
    }

    public CustomizationContext Context { get; }

    public IntegrationCatalog Catalog
    {
        get => catalog;
        set => Set(ref catalog, value);
    }

    public string Query
    {
        get => query;
        set => Set(ref query, value);
    }

    public IntegrationsSheet Sheet
    {
        get => sheet;
        set => Set(ref sheet, value);
    }

    public IntegrationDetailModel Detail
    {
        get => detail;
        private set => Set(ref detail, value);
    }

    /// <summary>
    /// Null while no detail is open.
    /// </summary>
    public string DetailId => Detail?.Integration.Id;

    private Loadable<IReadOnlyList<Integration>> installed;

    public Loadable<IReadOnlyList<Integration>> Installed
    {
        get => installed;
        private set => Set(ref installed, value);
    }

    private Loadable<IReadOnlyList<IntegrationCatalogItem>> catalogItems;

    public Loadable<IReadOnlyList<IntegrationCatalogItem>> CatalogItems
    {
        get => catalogItems;
        private set => Set(ref catalogItems, value);
    }

    // The card per integration: the row menu shows only what the user can actually do.
    private readonly Dictionary<string, Loadable<IntegrationCard>> cards = new();

    public IReadOnlyDictionary<string, Loadable<IntegrationCard>> Cards => cards;

    // A Telegram integration is only usable once its session is signed in.
    private readonly Dictionary<string, TelegramConnectionStatus> telegramStatuses = new();

    public IReadOnlyDictionary<string, TelegramConnectionStatus> TelegramStatuses => telegramStatuses;

    /// <summary>
    /// Ids with an enable or disable request in flight, used by SetEnabledAsync to drop repeated
    /// toggles of the same integration.
    /// </summary>
    private readonly HashSet<string> togglingIds = [];

    public IReadOnlySet<string> TogglingIds => togglingIds;

    private bool isDeleting;

    /// <summary>
    /// A single flag for all deletes: while one runs, DeleteAsync returns at once for any
    /// integration.
    /// </summary>
    public bool IsDeleting
    {
        get => isDeleting;
        private set => Set(ref isDeleting, value);
    }

    // Connecting is a mcp_personal plan feature: without it the add action does nothing.
    public bool CanConnect => Context.IsFeatureAllowed("mcp_personal");

    /// <summary>
    /// Built from the catalog items, so it is empty until the catalog has loaded.
    /// </summary>
    public IReadOnlyList<IntegrationProduct> Products =>
        IntegrationProduct.Products(CatalogItems.Value ?? []);

    /// <summary>
    /// Catalog loading only counts while the Available catalog is shown, so the installed view
    /// never waits on it.
    /// </summary>
    public bool IsLoading => Installed.IsLoading || (Catalog == IntegrationCatalog.Available && CatalogItems.IsLoading);

    public IReadOnlyList<Integration> FilteredInstalled =>
        [.. (Installed.Value ?? []).Where(integration => Format.MatchesQuery(Query, integration.DisplayName))];

    // Catalog products matching the query that are not hidden by the installed ones;
    // empty outside the available catalog.
    public IReadOnlyList<IntegrationProduct> FilteredProducts
    {
        get
        {
            if (Catalog != IntegrationCatalog.Available)
            {
                return [];
            }

            // Whether a product is hidden depends on what is installed, so an unloaded installed
            // list is treated as empty.
            var installed = Installed.Value ?? [];
            return [.. Products.Where(product =>
                Format.MatchesQuery(Query, product.Title) && !product.IsHidden(installed)
            )];
        }
    }

    public string EmptyHint
    {
        get
        {
            // No hint while the installed list has no value yet, or while any installed
            // integration matches.
            if (Installed.Value is null || FilteredInstalled.Count > 0)
            {
                return null;
            }

            // In the Available catalog the hint also waits for catalog items and stays hidden
            // while any product matches, so it shows only when both filtered lists are empty.
            if (Catalog == IntegrationCatalog.Available
                && (CatalogItems.Value is null || FilteredProducts.Count > 0))
            {
                return null;
            }

            // A whitespace-only query counts as empty: "  " gives the no-integrations-yet text,
            // any other query the not-found text.
            return Query.Trim().Length == 0
                ? "Пока нет интеграций"
                : "Интеграции не найдены";
        }
    }

    public async Task ActivateAsync()
    {
        // A stale/failed cached value is still a loaded model value: never refetch on re-entry.
        if (!Installed.IsIdle || !CatalogItems.IsIdle)
        {
            return;
        }

        // Reached only when both lists are idle; if either has started, neither is loaded again.
        await ReloadAsync();
    }

    /// <summary>
    /// Both loads run concurrently, and each catches its own errors, so one failing leaves the
    /// other untouched.
    /// </summary>
    public Task ReloadAsync() => Task.WhenAll(LoadInstalledAsync(), LoadCatalogAsync());

    public async Task LoadInstalledAsync()
    {
        // Loading is set only on the first load; a refresh keeps the previous list on screen until
        // the new one arrives.
        if (Installed.Value is null)
        {
            Installed = Loadable<IReadOnlyList<Integration>>.Loading;
        }

        try
        {
            var list = await Context.Services.Integrations.ListAsync();
            Installed = Loadable<IReadOnlyList<Integration>>.Loaded(list);
            // Hands the fresh list to the open detail so it shows the same data as the list.
            Detail?.Update(list);
            // Awaited, so the installed load completes only after every card and status request
            // has finished.
            await LoadCardsAsync(list);
        }
        catch (Exception ex)
        {
            if (ServiceErrors.IsCancellation(ex))
            {
                // Cancellation returns without changing Installed.
                return;
            }

            // A failed refresh keeps the previous list without an error; Failed is set only when
            // there is nothing to show.
            if (Installed.Value is null)
            {
                Installed = Loadable<IReadOnlyList<Integration>>.Failed("Не удалось загрузить установленные интеграции.");
            }
        }
    }

    public async Task LoadCatalogAsync()
    {
        if (CatalogItems.Value is null)
        {
            // The catalog follows the same rule: Loading only on the first load, and a failure
            // after a success keeps the old items.
            CatalogItems = Loadable<IReadOnlyList<IntegrationCatalogItem>>.Loading;
        }

        try
        {
            var items = await Context.Services.Integrations.CatalogAsync();
            CatalogItems = Loadable<IReadOnlyList<IntegrationCatalogItem>>.Loaded(items);
        }
        catch (Exception ex)
        {
            if (ServiceErrors.IsCancellation(ex))
            {
                return;
            }

            if (CatalogItems.Value is null)
            {
                CatalogItems = Loadable<IReadOnlyList<IntegrationCatalogItem>>.Failed("Не удалось загрузить каталог интеграций.");
            }
        }
    }

    // One card request per installed integration, plus the sign-in status of native Telegram
    // ones; entries of integrations no longer listed are dropped.
    private async Task LoadCardsAsync(IReadOnlyList<Integration> list)
    {
        // Keys are copied with ToList before removal because a dictionary cannot change while it
        // is being enumerated.
        var ids = list.Select(integration => integration.Id).ToHashSet();
        foreach (var removed in cards.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            cards.Remove(removed);
        }
        foreach (var removed in telegramStatuses.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            telegramStatuses.Remove(removed);
        }

        var service = Context.Services.Integrations;
        var tasks = new List<Task>();
        foreach (var integration in list)
        {
            tasks.Add(LoadCardAsync(integration.Id));
            // Only this kind gets a status request, so telegramStatuses never holds other kinds.
            if (integration.Kind == "telegram_native")
            {
                tasks.Add(LoadTelegramStatusAsync(service, integration.Id));
            }
        }

        await Task.WhenAll(tasks);
        // Each card load already raises Changed, and this call also covers the Telegram status
        // writes, which raise none of their own.
        Changed();
    }

    private async Task LoadTelegramStatusAsync(IIntegrationsService service, string id)
    {
        try
        {
            telegramStatuses[id] = await service.TelegramStatusAsync(id);
        }
        catch (Exception)
        {
            // Any failure, cancellation included, drops the status, so StatusLabel and
            // TelegramLoginTitle fall back as if none were known.
            telegramStatuses.Remove(id);
        }
    }

    public async Task LoadCardAsync(string id)
    {
        // Loading replaces only a missing or valueless entry; refreshing a loaded card keeps it
        // visible.
        if (!cards.TryGetValue(id, out var existing) || existing.Value is null)
        {
            cards[id] = Loadable<IntegrationCard>.Loading;
        }

        try
        {
            cards[id] = Loadable<IntegrationCard>.Loaded(await Context.Services.Integrations.CardAsync(id));
        }
        catch (Exception ex)
        {
            if (ServiceErrors.IsCancellation(ex))
            {
                return;
            }

            // A failed refresh keeps an already loaded card; only a missing or valueless entry
            // becomes Failed.
            if (!cards.TryGetValue(id, out existing) || existing.Value is null)
            {
                cards[id] = Loadable<IntegrationCard>.Failed("Не удалось загрузить права интеграции");
            }
        }

        Changed();
    }

    /// <summary>
    /// Null when the card is absent, still loading or failed, so callers get no actions until a
    /// card has loaded.
    /// </summary>
    public IntegrationActions ActionsFor(Integration integration) =>
        cards.TryGetValue(integration.Id, out var entry) ? entry.Value?.Actions : null;

    /// <summary>
    /// Null when no card entry exists for the integration.
    /// </summary>
    public string CardError(Integration integration) =>
        cards.TryGetValue(integration.Id, out var entry) ? entry.Error : null;

    /// <summary>
    /// With sign-in required, the label is looked up under "needs_auth" in
    /// Integration.StatusLabels, falling back to the integration's own label when that key is
    /// absent.
    /// </summary>
    public string StatusLabel(Integration integration) =>
        telegramStatuses.TryGetValue(integration.Id, out var status) && status.IsAuthorizationRequired
            ? Integration.StatusLabels.GetValueOrDefault("needs_auth", integration.StatusLabel)
            : integration.StatusLabel;

    // A tile pinned to needs_auth offers the sign-in re-entry, worded after why it's needed.
    public string TelegramLoginTitle(Integration integration) =>
        telegramStatuses.TryGetValue(integration.Id, out var status) && status.IsAuthorizationRequired
            ? status.State == TelegramState.SessionInvalid ? "Войти заново" : "Войти в Telegram"
            : null;

    // The “Cabinet” shortcut opens the catalog help page of the integration's kind; kinds with
    // secret fields, Yandex OAuth or a Telegram bot show no shortcut.
    public Uri CabinetUrl(Integration integration)
    {
        var kind = integration.Kind;
        if (IntegrationKind.SecretFields.Contains(kind)
            || IntegrationKind.YandexOAuthStdio.Contains(kind)
            || kind == "telegram_bot")
        {
            return null;
        }

        // The first catalog item of the same kind supplies the help URL; with the catalog unloaded
        // or no item of that kind, there is no shortcut.
        var helpUrl = (CatalogItems.Value ?? []).FirstOrDefault(item => item.Kind == kind)?.HelpUrl;
        return helpUrl is null ? null : CreatedIntegration.WebUrl(helpUrl);
    }

    private void Replace(Integration integration)
    {
        // Does nothing while the list is unloaded or the id is absent, so Replace never adds
        // entries.
        if (Installed.Value is not { } list)
        {
            return;
        }

        // The list is copied and a new instance is published through the setter rather than
        // editing the old one.
        var updated = list.ToList();
        var index = updated.FindIndex(item => item.Id == integration.Id);
        if (index < 0)
        {
            return;
        }

        updated[index] = integration;
        Installed = Loadable<IReadOnlyList<Integration>>.Loaded(updated);
        Detail?.Update(updated);
    }

    public async Task SetEnabledAsync(Integration integration, bool isEnabled)
    {
        // HashSet.Add returns false for an id already present, so a second toggle during a pending
        // one is ignored.
        if (!togglingIds.Add(integration.Id))
        {
            return;
        }

        // Raised so the view can show the toggling state before the request starts.
        Changed();
        try
        {
            var updated = await Context.Services.Integrations.UpdateAsync(integration.Id, isEnabled: isEnabled);
            Replace(updated);
            // The card is refetched after the update so its actions follow the changed
            // integration.
            await LoadCardAsync(integration.Id);
        }
        catch (Exception ex)
        {
            if (ServiceErrors.IsCancellation(ex))
            {
                // Returning here still runs finally, so the id leaves togglingIds on cancellation
                // too.
                return;
            }

            Context.Notify(KitTone.Danger, "Не удалось изменить состояние интеграции", ServiceErrors.UserMessage(ex));
        }
        finally
        {
            togglingIds.Remove(integration.Id);
            Changed();
        }
    }

    public void StartAdd() => StartConnect(null);

    // A catalog tile's "+ Add" opens the create form for that connector; without a product
    // the form starts with no connector chosen.
    public void StartConnect(IntegrationProduct product)
    {
        // Without the feature no sheet opens and nothing is reported.
        if (!CanConnect)
        {
            return;
        }

        // The form gets the products and the installed list; its first callback runs
        // LoadInstalledAsync detached, its second clears Sheet.
        Sheet = new IntegrationsSheet.Form(
            new IntegrationFormModel(Context, product, Products, Installed.Value ?? [], () =>
            {
                Detached.Run(LoadInstalledAsync);
            }, () => Sheet = null));
    }

    public void StartRename(Integration integration)
    {
        // A successful rename patches the list through Replace with no reload, then closes the
        // sheet.
        Sheet = new IntegrationsSheet.Rename(new IntegrationRenameModel(
            integration,
            Context,
            updated =>
            {
                Replace(updated);
                Sheet = null;
            }));
    }

    // Only the secret fields the integration's card allows to edit open.
    public void StartSecretEdit(Integration integration)
    {
        // Returns without opening a sheet while the card is unloaded or lists no editable secret
        // fields.
        if (ActionsFor(integration)?.EditableSecretFields is not { } fields)
        {
            return;
        }

        // The matching catalog entry is null when the catalog has not loaded or has no item of
        // that kind.
        var entry = (CatalogItems.Value ?? []).FirstOrDefault(entry => entry.Kind == integration.Kind);
        Sheet = new IntegrationsSheet.Secret(new SecretEditModel(
            integration,
            fields,
            entry,
            Context,
            () =>
            {
                Sheet = null;
                // After saving secrets the sheet closes first and the list reloads in the
                // background without being awaited.
                Detached.Run(LoadInstalledAsync);
            }));
    }

    public void StartDelete(Integration integration)
    {
        // Only opens the confirmation sheet; DeleteAsync performs the removal.
        Sheet = new IntegrationsSheet.Delete(integration);
    }

    public async Task DeleteAsync(Integration integration)
    {
        if (IsDeleting)
        {
            return;
        }

        IsDeleting = true;
        try
        {
            await Context.Services.Integrations.DeleteAsync(integration.Id);
            // The integration is removed locally instead of refetched, and its card and status go
            // too, so no entry outlives it.
            if (Installed.Value is { } list)
            {
                Installed = Loadable<IReadOnlyList<Integration>>.Loaded(
                    [.. list.Where(item => item.Id != integration.Id)]);
            }

            cards.Remove(integration.Id);
            telegramStatuses.Remove(integration.Id);

            if (Detail?.Integration.Id == integration.Id)
            {
                Detail = null;
            }

            Sheet = null;
            Context.Notify(KitTone.Success, $"Интеграция «{integration.DisplayName}» удалена", null);
        }
        catch (Exception ex)
        {
            if (ServiceErrors.IsCancellation(ex))
            {
                return;
            }

            // On failure the sheet still closes and the error is reported through Context.Notify.
            Sheet = null;
            Context.Notify(KitTone.Danger, "Не удалось удалить интеграцию", ServiceErrors.UserMessage(ex));
        }
        finally
        {
            // Runs on cancellation too, so the flag never stays set.
            IsDeleting = false;
        }
    }

    public void Open(Integration integration)
    {
        // Replaces any detail already open.
        Detail = new IntegrationDetailModel(integration, this);
    }

    public void CloseDetail()
    {
        // The old detail is stopped before it is dropped.
        Detail?.Stop();
        Detail = null;
    }
}

// Rename sheet: updates only the integration's display name.
internal sealed class IntegrationRenameModel : Model
{
    private readonly CustomizationContext context;
    private readonly Action<Integration> onRenamed;
    private string title;
    private string error;
    private bool isSaving;

    public IntegrationRenameModel(Integration integration, CustomizationContext context, Action<Integration> onRenamed)
    {
        this.context = context;
        this.onRenamed = onRenamed;
        // The title starts as the current display name, so CanSubmit is false until it is edited.
        title = integration.DisplayName;
        Integration = integration;
    }

    public Integration Integration { get; }

    public string Title
    {
        get => title;
        set => Set(ref title, value);
    }

    public string Error
    {
        get => error;
        private set => Set(ref error, value);
    }

    public bool IsSaving
    {
        get => isSaving;
        private set => Set(ref isSaving, value);
    }

    public bool CanSubmit
    {
        get
        {
            // Trimming decides both checks: with the name "Mail", a title of "Mail " trims to
            // "Mail" and cannot be submitted.
            var trimmed = Title.Trim();
            return trimmed.Length > 0 && trimmed != Integration.DisplayName && !IsSaving;
        }
    }

    public async Task SubmitAsync()
    {
        if (!CanSubmit)
        {
            return;
        }

        IsSaving = true;
        Error = null;
        try
        {
            // Only the display name is sent, trimmed.
            var updated = await context.Services.Integrations.UpdateAsync(Integration.Id, displayName: Title.Trim());
            // The caller receives the integration returned by the service, not a locally edited
            // copy.
            onRenamed(updated);
        }
        catch (Exception ex)
        {
            if (ServiceErrors.IsCancellation(ex))
            {
                // Cancellation leaves Error cleared and shows no message.
                return;
            }

            Error = "Не удалось переименовать. Попробуйте ещё раз.";
        }
        finally
        {
            // Runs on every path, so the form is editable again after success, failure or
            // cancellation.
            IsSaving = false;
        }
    }
}
