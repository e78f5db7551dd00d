/*
 * Keeps an editable draft of one plugin's server bindings next to a saved baseline, and offers
 * each server a choice among loaded personal integrations and, when the feature is allowed,
 * corporate connections. LoadAsync fills the two connection lists, and OptionsFor and
 * SelectedLabel build each server's choices from those lists and the draft. SetBinding edits the
 * draft. SaveAsync sends the draft, then sets the draft, the baseline and Plugin from the plugin
 * the service returns. IsDirty compares the draft with the baseline, so CanSave is false until the
 * user makes a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>Привязка серверов плагина к подключениям рабочей области.</summary>
internal sealed class PluginBindingsModel(Plugin plugin, CustomizationContext context, Action<Plugin>? onSaved = null) : Model
{
    Plugin plugin = plugin;
    readonly CustomizationContext context = context;
    /// <summary>
    /// A missing callback becomes a no-op, so SaveAsync can call onSaved without a null check.
    /// </summary>
    readonly Action<Plugin> onSaved = onSaved ?? (static _ => { });

    ValueMap<PluginBinding> draft = BindingsOf(plugin);
    /// <summary>
    /// Built from the same plugin as the draft; this is the baseline that IsDirty compares against.
    /// </summary>
    ValueMap<PluginBinding> saved = BindingsOf(plugin);

    IReadOnlyList<CorporateConnection> corporate = [];
    IReadOnlyList<Integration> personal = [];

    bool isLoading;
    string? loadError;
    string? error;
    bool isSaving;

    /// <summary>
    /// Servers with no Binding get no entry, keyed by server name, which is why an unbound server
    /// reads as null.
    /// </summary>
    static ValueMap<PluginBinding> BindingsOf(Plugin plugin) => ValueMaps.ToValueMap(
        plugin.Servers.Where(server => server.Binding is not null).Select(server => new KeyValuePair<string, PluginBinding>(server.Name, server.Binding!)));

    public Plugin Plugin
    {
        get => plugin;
        private set => Set(ref plugin, value);
    }

    /// <summary>Черновая привязка по имени сервера.</summary>
    public IReadOnlyDictionary<string, PluginBinding> Draft => draft;

    public IReadOnlyList<CorporateConnection> Corporate => corporate;
    public IReadOnlyList<Integration> Personal => personal;

    public bool IsLoading { get => isLoading; private set => Set(ref isLoading, value); }
    public string? LoadError { get => loadError; private set => Set(ref loadError, value); }
    public string? Error { get => error; private set => Set(ref error, value); }
    public bool IsSaving { get => isSaving; private set => Set(ref isSaving, value); }

    public IReadOnlyList<PluginServer> Servers => Plugin.Servers;

    public bool IsDirty => !draft.Equals(saved);
    public bool CanSave => IsDirty && !IsSaving;
    public bool HasPersonalBinding => draft.Values.Any(binding => binding.IsPersonal);

    /// <summary>Привязка сервера в черновике; null для неподключённого. Только чтение.</summary>
    public PluginBinding? BindingFor(PluginServer server) => draft.Get(server.Name);

    public void SetBinding(PluginBinding? binding, PluginServer server)
    {
        // The error field is written directly, bypassing Set, so the single Changed call below
        // reports both the new draft and the cleared error.
        draft = draft.With(server.Name, binding);
        error = null;
        Changed();
    }

    /// <summary>Варианты привязки сервера; неработоспособные подключения не предлагаются, но текущая привязка остаётся видимой.</summary>
    public IReadOnlyList<PluginBindingOption> OptionsFor(PluginServer server)
    {
        // The unbound entry always comes first. Corporate connections are filtered by IsAvailable,
        // but personal integrations are not. A personal entry whose DisplayName is empty is
        // labelled with its Kind.
        var options = new List<PluginBindingOption> { new(null, "Не привязан") };
        options.AddRange(corporate.Where(connection => connection.IsAvailable)
            .Select(connection => new PluginBindingOption(new PluginBinding.Corporate(connection.Key), $"Корпоративное: {connection.Name}")));
        options.AddRange(personal.Select(integration => new PluginBindingOption(new PluginBinding.Personal(integration.Id), $"Личное: {(integration.DisplayName.Length == 0 ? integration.Kind : integration.DisplayName)}")));

        var current = draft.Get(server.Name);
        // A draft binding that matches no offered option, such as an unavailable connection or a
        // list not yet loaded, is appended so it can still be shown and kept.
        if (current is not null && options.All(option => option.Binding != current))
        {
            options.Add(new PluginBindingOption(current, server.Label ?? server.MissingBindingLabel));
        }

        return options;
    }

    public string SelectedLabel(PluginServer server)
    {
        var current = draft.Get(server.Name);
        // Options are rebuilt on every call. When the draft has no binding, the first unbound
        // option matches.
        return OptionsFor(server).FirstOrDefault(option => option.Binding == current)?.Label ?? "Не привязан";
    }

    /// <summary>Список личных подключений; корпоративные запрашиваются, только если эта функция разрешена.</summary>
    public async Task LoadAsync()
    {
        // A second call made while a load is running returns at once without waiting for that
        // load.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        LoadError = null;
        try
        {
            var integrations = context.Services.Integrations;
            // Both requests start before either is awaited, so they run concurrently. Quiet turns
            // a failure into null.
            var loadingPersonal = Quiet(() => integrations.ListAsync());
            // When the feature is not allowed, the result is an already completed empty list
            // rather than null, so LoadError is not set.
            var loadingCorporate = context.IsFeatureAllowed("mcp_corporate")
                ? Quiet(() => integrations.CorporateConnectionsAsync(ownCatalog: false))
                : Task.FromResult<IReadOnlyList<CorporateConnection>?>([]);
            var loadedPersonal = await loadingPersonal;
            var loadedCorporate = await loadingCorporate;
            // A failed list becomes empty while the other list is still kept. One message covers
            // either failure.
            personal = loadedPersonal ?? [];
            corporate = loadedCorporate ?? [];
            if (loadedPersonal is null || loadedCorporate is null)
            {
                LoadError = "Не удалось загрузить список подключений";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Every exception is swallowed, cancellation included. The class constraint lets null mark a
    /// failure.
    /// </summary>
    static async Task<T?> Quiet<T>(Func<Task<T>> request) where T : class
    {
        try
        {
            return await request();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task SaveAsync()
    {
        if (!CanSave)
        {
            return;
        }

        IsSaving = true;
        Error = null;
        try
        {
            // This local saved shadows the field, and the field is reached as this.saved.
            var saved = await context.Services.Plugins.SaveBindingsAsync(Plugin.Id, draft);
            this.saved = BindingsOf(saved);
            // The draft and the baseline share one map built from the returned plugin, so IsDirty
            // becomes false before Plugin's setter raises its notification.
            draft = this.saved;
            Plugin = saved;
            context.Notify(KitTone.Success, "Привязки MCP-серверов сохранены");
            onSaved(saved);
        }
        catch (Exception exception)
        {
            // A cancelled save shows no error, and the finally block still clears IsSaving.
            if (ServiceErrors.IsCancellation(exception))
            {
                return;
            }

            Error = PluginUpload.PluginMessage(exception, "Не удалось сохранить привязки MCP-серверов");
        }
        finally
        {
            IsSaving = false;
        }
    }
}
