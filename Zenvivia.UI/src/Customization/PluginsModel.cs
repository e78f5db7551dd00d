using System.Globalization;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

// The runtime loop's Plugins root. Owns the filterable inventory, the single open plugin card
// (and, for its owner, its Bindings), the upload section's modal, and the delete flow.
internal sealed class PluginsModel : Model
{
    private string query = "";
    private PluginsSheet? sheet;
    private string? openedId;
    private PluginBindingsModel? bindings;
    private Loadable<IReadOnlyList<Plugin>> plugins;
    private readonly HashSet<string> togglingIds = new();
    private bool isCheckingDependents;
    private bool isDeleting;

    public PluginsModel(CustomizationContext context)
    {
        Context = context;
    }

    public CustomizationContext Context { get; }

    public string Query
    {
        get => query;
        set => Set(ref query, value);
    }

    public PluginsSheet? Sheet
    {
        get => sheet;
        set => Set(ref sheet, value);
    }

    // The opened plugin is tracked by id, so a reloaded plugin supplies its fresh value, and a
    // delete that succeeds clears it and falls back to the inventory.
    public string? OpenedId
    {
        get => openedId;
        private set => Set(ref openedId, value);
    }

    public PluginBindingsModel? Bindings
    {
        get => bindings;
        private set => Set(ref bindings, value);
    }

    public Loadable<IReadOnlyList<Plugin>> Plugins { get => plugins; private set => Set(ref plugins, value); }

    /// <summary>
    /// Holds the ids with a toggle request in flight, so each row can show its own busy state and
    /// ignore repeat taps.
    /// </summary>
    public IReadOnlySet<string> TogglingIds => togglingIds;

    public bool IsCheckingDependents { get => isCheckingDependents; private set => Set(ref isCheckingDependents, value); }
    public bool IsDeleting { get => isDeleting; private set => Set(ref isDeleting, value); }

    /// <summary>
    /// Recomputed on every read. It is empty until the inventory has loaded.
    /// </summary>
    public IReadOnlyList<Plugin> FilteredPlugins =>
        (Plugins.Value ?? Array.Empty<Plugin>())
        .Where(plugin => Format.MatchesQuery(Query, plugin.Name, plugin.DisplayName, plugin.Description))
        .ToList();

    public string? EmptyHint
    {
        get
        {
            // No hint while nothing is loaded. This separates "no plugins at all" from "the query
            // hides them all".
            if (Plugins.Value is not { } all) return null;
            if (all.Count == 0) return "Пока нет плагинов. Загрузите zip-архив с манифестом plugin.json.";
            return FilteredPlugins.Count == 0 ? "Плагины не найдены" : null;
        }
    }

    // The opened plugin record, looked up fresh from `Plugins` so a reloaded inventory (after an
    // enable toggle) always supplies its fresh value.
    public Plugin? Opened => Plugins.Value?.FirstOrDefault(plugin => plugin.Id == OpenedId);

    // MARK: Row presentation

    public bool IsOwner(Plugin plugin) => plugin.IsOwner(Context.CurrentUserId);

    /// <summary>
    /// An empty version label is dropped, so a versionless plugin reads "Владелец: …" with no
    /// leading separator.
    /// </summary>
    public string Caption(Plugin plugin) => string.Join(" · ",
        new[] { plugin.VersionLabel, $"Владелец: {plugin.OwnerLabel(Context.CurrentUserId)}" }
        .Where(part => part.Length > 0));

    public IReadOnlyList<(string Title, string Value)> Facts(Plugin plugin)
    {
        var facts = new List<(string Title, string Value)>
        {
            ("Версия", plugin.VersionLabel.Length == 0 ? "—" : plugin.VersionLabel),
            ("Владелец", plugin.OwnerLabel(Context.CurrentUserId)),
        };
        if (plugin.Author.Length > 0) facts.Add(("Автор", plugin.Author));
        // Invariant culture keeps the count free of locale-specific formatting.
        facts.Add(("Файлов", plugin.FileCount.ToString(CultureInfo.InvariantCulture)));
        facts.Add(("Размер", Format.Size(plugin.SizeBytes)));
        return facts;
    }

    // MARK: Operations

    public async Task ActivateAsync()
    {
        // Fetches only from the idle state, so reactivating a screen that has already started
        // loading does not refetch here.
        if (Plugins.IsIdle) await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        // Only the first load shows the loading state; a refresh keeps the current inventory
        // on screen until the new one lands.
        if (Plugins.Value is null) Plugins = Loadable<IReadOnlyList<Plugin>>.Loading;
        try
        {
            var loaded = await Context.Services.Plugins.ListAsync();
            Plugins = Loadable<IReadOnlyList<Plugin>>.Loaded(loaded);
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error)) return;
            // A failed refresh keeps the inventory already on screen. Only a failed first load
            // replaces it with an error.
            if (Plugins.Value is null)
                Plugins = Loadable<IReadOnlyList<Plugin>>.Failed("Не удалось загрузить плагины.");
        }
    }

    // Swaps one plugin in place in the loaded inventory.
    private void Replace(Plugin plugin)
    {
        // Does nothing if the inventory is not loaded or no longer holds this id.
        if (Plugins.Value is not { } list) return;
        var updated = list.ToList();
        int index = updated.FindIndex(item => item.Id == plugin.Id);
        if (index < 0) return;
        updated[index] = plugin;
        Plugins = Loadable<IReadOnlyList<Plugin>>.Loaded(updated);
    }

    public void Open(Plugin plugin)
    {
        // The bindings editor is offered only to the owner of a plugin that declares servers.
        bindings = IsOwner(plugin) && plugin.Servers.Count > 0
            ? new PluginBindingsModel(plugin, Context, updated =>
            {
                // Shows the saved record at once, then refreshes the whole inventory in the
                // background.
                Replace(updated);
                Detached.Run(ReloadAsync);
            })
            : null;
        OpenedId = plugin.Id;
        Changed();
    }

    public void CloseCard()
    {
        bindings = null;
        OpenedId = null;
        Changed();
    }

    public async Task SetEnabledAsync(Plugin plugin, bool isEnabled)
    {
        // `Add` returns false while this plugin is already toggling, so a second request is
        // dropped. Observers are notified so the busy state appears.
        if (!togglingIds.Add(plugin.Id)) return;
        Changed();
        try
        {
            var updated = await Context.Services.Plugins.SetEnabledAsync(plugin.Id, isEnabled);
            // The returned record updates the row immediately. The reload that follows picks up
            // anything else the switch changed server-side.
            Replace(updated);
            await ReloadAsync();
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error)) return;
            Context.Notify(KitTone.Danger, PluginUpload.PluginMessage(error, "Не удалось изменить состояние плагина"));
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a plugin never stays stuck in
            // the toggling state.
            togglingIds.Remove(plugin.Id);
            Changed();
        }
    }

    // MARK: Upload

    public void StartUpload()
    {
        Sheet = new PluginsSheet.Upload(new PluginUploadModel(Context, () =>
        {
            Sheet = null;
            Detached.Run(ReloadAsync);
        }));
    }

    // MARK: Delete

    // The delete affordance runs a dependents check before confirming; any dependents found make
    // the confirmation a forced one.
    public async Task RequestDeleteAsync(Plugin plugin)
    {
        // Ignores repeat delete requests while a dependents check is already running.
        if (IsCheckingDependents) return;
        IsCheckingDependents = true;
        try
        {
            var dependents = await Context.Services.Plugins.DependentsAsync(plugin.Id);
            // Any dependent at all turns the confirmation into a forced delete.
            Sheet = new PluginsSheet.Delete(new PluginDeleteTarget(plugin, dependents, !dependents.IsEmpty));
        }
        catch (Exception error)
        {
            if (ServiceErrors.IsCancellation(error)) return;
            Context.Notify(KitTone.Danger, PluginUpload.PluginMessage(error, "Не удалось проверить, где используется плагин"));
        }
        finally
        {
            IsCheckingDependents = false;
        }
    }

    public async Task ConfirmDeleteAsync(PluginDeleteTarget target)
    {
        if (IsDeleting) return;
        IsDeleting = true;
        try
        {
            await Context.Services.Plugins.DeleteAsync(target.Plugin.Id, target.IsForced);
            // Drop the deleted plugin from the loaded inventory without a reload.
            if (Plugins.Value is { } loaded)
                Plugins = Loadable<IReadOnlyList<Plugin>>.Loaded(
                    loaded.Where(plugin => plugin.Id != target.Plugin.Id).ToList());
            // Closes the card only when it shows the deleted plugin. Other open cards stay as they
            // are.
            if (OpenedId == target.Plugin.Id) CloseCard();
            Sheet = null;
            Context.Notify(KitTone.Success, "Плагин «" + target.Plugin.Title + "» удалён");
        }
        catch (Exception error)
        {
            // On cancellation the sheet stays open and no message is shown.
            if (ServiceErrors.IsCancellation(error)) return;
            // The dependents may have changed since the sheet last showed them: a conflict carrying
            // the current dependents swaps the sheet straight to the forced confirmation.
            if (PluginDependents.FromConflict(error) is { } current)
                Sheet = new PluginsSheet.Delete(new PluginDeleteTarget(target.Plugin, current, true));
            else
                Context.Notify(KitTone.Danger, PluginUpload.PluginMessage(error, "Не удалось удалить плагин"));
        }
        finally
        {
            IsDeleting = false;
        }
    }
}

// The upload section's ZIP selection: validates the chosen archive and uploads it.
internal sealed class PluginUploadModel : Model
{
    private readonly CustomizationContext context;
    private readonly Action onUploaded;
    private string? fileName;
    private string? error;
    private bool isUploading;
    private byte[]? data;

    public PluginUploadModel(CustomizationContext context, Action onUploaded)
    {
        this.context = context;
        this.onUploaded = onUploaded;
    }

    public string? FileName { get => fileName; private set => Set(ref fileName, value); }
    public string? Error { get => error; private set => Set(ref error, value); }
    public bool IsUploading { get => isUploading; private set => Set(ref isUploading, value); }
    /// <summary>
    /// False after an invalid or unreadable selection, because those clear the held archive.
    /// </summary>
    public bool CanSubmit => data is not null && !IsUploading;

    public void Select(string name, byte[] content)
    {
        // A rejected file also drops any previously accepted archive, so a stale selection cannot
        // be submitted.
        string? fault = PluginUpload.Validate(name, content.Length);
        if (fault is null) { data = content; FileName = name; }
        else { data = null; FileName = null; }
        Error = fault;
        Changed();
    }

    public void SelectionFailed()
    {
        data = null;
        FileName = null;
        Error = "Не удалось прочитать файл.";
        Changed();
    }

    public void DismissError() => Error = null;

    public async Task SubmitAsync()
    {
        // Needs both a name and data, and ignores a submit while one is already uploading.
        if (FileName is not { } name || data is not { } content || IsUploading) return;
        IsUploading = true;
        // Clears the previous failure so it does not linger during the new attempt.
        Error = null;
        try
        {
            await context.Services.Plugins.UploadAsync(name, content);
            context.Notify(KitTone.Success, "Плагин загружен");
            // The owner's callback closes the sheet and reloads the inventory.
            onUploaded();
        }
        catch (Exception caught)
        {
            // A cancelled upload sets no error. `finally` still re-enables submitting.
            if (ServiceErrors.IsCancellation(caught)) return;
            Error = PluginUpload.PluginMessage(caught, "Не удалось загрузить плагин. Проверьте архив и попробуйте ещё раз.");
        }
        finally
        {
            IsUploading = false;
        }
    }
}

// `Binding` is server-shaped and carries no display info, so this pairs one with its resolved
// title.
internal sealed record PluginBindingOption(PluginBinding Binding, string Label)
{
    // Matches the server identity (`corporate:<key>` / `personal:<integrationId>`), not array
    // position.
    public string Id => Binding switch
    {
        PluginBinding.Corporate corporate => "corporate:" + corporate.Key,
        PluginBinding.Personal personal => "personal:" + personal.IntegrationId,
        _ => "",
    };
}
