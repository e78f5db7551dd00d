/*
 * Backs the API-key section of one agent: lists its keys and, where gateway keys are supported,
 * the service accounts a key can act for, and creates and revokes keys. The root context and agent
 * id come from the owning TriggerFormModel, and results are shown by writing owner.Sheet and
 * sending notifications through root. Every setter calls root.Touch. UsesGateway switches the
 * whole model between two modes: gateway keys need a chosen service account and use the gateway
 * address and example, while static keys use the turns address and an optional name.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>Owned by <see cref="TriggerFormModel"/>: the page shares one Create form.</summary>
internal sealed class ApiKeysModel
{
    readonly TriggerFormModel owner;
    readonly AgentsContext root;
    readonly string agentId;

    public ApiKeysModel(TriggerFormModel form)
    {
        owner = form;
        root = owner.Root;
        agentId = owner.AgentId;
    }

    Loadable<IReadOnlyList<AgentApiKey>> keys;
    public Loadable<IReadOnlyList<AgentApiKey>> Keys
    {
        get => keys;
        private set { keys = value; root.Touch(); }
    }

    Loadable<IReadOnlyList<ServiceAccount>> accounts;
    public Loadable<IReadOnlyList<ServiceAccount>> Accounts
    {
        get => accounts;
        private set { accounts = value; root.Touch(); }
    }

    string name = "";
    public string Name
    {
        get => name;
        set { name = value; root.Touch(); }
    }

    GatewayKeyForm gateway = new();
    public GatewayKeyForm Gateway
    {
        get => gateway;
        // Picking a service account clears the issue CreateAsync sets when none was chosen.
        set { gateway = value; if (value.ServiceAccountId != null) AccountIssue = null; root.Touch(); }
    }

    string? accountIssue;
    public string? AccountIssue
    {
        get => accountIssue;
        private set { accountIssue = value; root.Touch(); }
    }

    string? error;
    public string? Error
    {
        get => error;
        private set { error = value; root.Touch(); }
    }

    bool isCreating;
    public bool IsCreating
    {
        get => isCreating;
        private set { isCreating = value; root.Touch(); }
    }

    bool isRevoking;
    public bool IsRevoking
    {
        get => isRevoking;
        private set { isRevoking = value; root.Touch(); }
    }

    /// <summary>Some installations mint only static keys: no gateway section then.</summary>
    public bool UsesGateway => root.Capabilities?.ApiGatewayKeys == true;

    /// <summary>
    /// Comes from the owning form; when false, neither keys nor accounts are loaded.
    /// </summary>
    public bool KeysAllowed => owner.ApiKeysAllowed;

    /// <summary>Only active accounts can be picked for a new key.</summary>
    public IReadOnlyList<ServiceAccount> ActiveAccounts =>
        (Accounts.Value ?? Array.Empty<ServiceAccount>()).Where(a => a.IsActive).ToArray();

    /// <summary>
    /// Static mode builds the turns address from the server origin and agent id; gateway mode
    /// builds it from the capability's gateway URL, which may be null, and the agent's slug, empty
    /// if no agent is loaded.
    /// </summary>
    public string Endpoint =>
        !UsesGateway
            ? ApiRules.TurnsUrl(root.Services.ServerOrigin, agentId)
            : ApiRules.GatewayUrl(root.Capabilities?.ApiGatewayUrl, owner.Agent?.Slug ?? "");

    public string Example(string? secret = null) =>
        !UsesGateway ? ApiRules.Curl(Endpoint, secret) : ApiRules.GatewayExample(Endpoint, secret);

    /// <summary>"According to server capability": a gateway address otherwise follows this
    /// installation's own, which deployments behind a re-proxy get wrong.</summary>
    public string EndpointHint =>
        !UsesGateway
            ? KeysAllowed
                ? "Внешнее приложение отправляет агенту сообщения по этому адресу. Ходы через API выполняются от вашего имени и списывают ваши кредиты — выдавайте ключи только приложениям, которым доверяете."
                : "Внешнее приложение отправляет агенту сообщения по этому адресу. Ходы через API выполняются от имени владельца агента и списывают его кредиты."
            : root.Capabilities?.ApiGatewayUrl != null
                ? "Внешняя система обращается к агенту по его кодовому имени через API-шлюз Jalnezoа."
                : "Внешняя система обращается к агенту по его кодовому имени через API-шлюз Jalnezoа. Адрес указан относительно адреса шлюза вашей установки — того же, на который идут запросы с ключами компании.";

    /// <summary>
    /// Keys and accounts load concurrently, each deciding on its own whether to skip.
    /// </summary>
    public Task LoadAsync(bool force = false) =>
        Task.WhenAll(LoadKeysAsync(force), LoadAccountsAsync(force));

    async Task LoadKeysAsync(bool force)
    {
        // Without force, an already loaded list is kept; create and revoke pass force to reread
        // it. Loading is shown only when nothing is loaded, and a failed reread keeps the old
        // list.
        if (!KeysAllowed || (!force && Keys.Value != null)) return;
        if (Keys.Value == null) Keys = Loadable<IReadOnlyList<AgentApiKey>>.Loading;
        try
        {
            var loaded = await root.Services.Agents.ApiKeysAsync(agentId);
            Keys = Loadable<IReadOnlyList<AgentApiKey>>.Loaded(loaded);
        }
        catch (Exception x)
        {
            if (Keys.Value == null)
                Keys = Loadable<IReadOnlyList<AgentApiKey>>.Failed(
                    ApiRules.Refusal(x, "Не удалось загрузить ключи"));
        }
    }

    async Task LoadAccountsAsync(bool force)
    {
        if (!UsesGateway || !KeysAllowed || (!force && Accounts.Value != null)) return;
        // Unlike keys, accounts always pass through Loading, and a failure replaces any previous
        // list with Failed.
        Accounts = Loadable<IReadOnlyList<ServiceAccount>>.Loading;
        try
        {
            var loaded = await root.Services.Directory.ServiceAccountsAsync();
            Accounts = Loadable<IReadOnlyList<ServiceAccount>>.Loaded(loaded);
        }
        catch (Exception x)
        {
            Accounts = Loadable<IReadOnlyList<ServiceAccount>>.Failed(
                ApiRules.Refusal(x, "Не удалось загрузить сервисные аккаунты."));
        }
    }

    public async Task CopyAsync(string text)
    {
        await root.Desktop.CopyAsync(text);
        root.Notify("Скопировано");
    }

    public async Task CreateAsync()
    {
        // A second call while a create is pending does nothing.
        if (IsCreating) return;
        Error = null;
        // In gateway mode a missing account stops here with a message, before IsCreating is set
        // and before any request.
        if (UsesGateway && Gateway.ServiceAccountId == null)
        {
            AccountIssue = "Выберите сервисный аккаунт: от его имени идут запросы по ключу.";
            return;
        }
        IsCreating = true;
        // In static mode a name that trims to empty sends an empty JSON object, so the key gets no
        // name.
        var keyName = AgentText.TrimmedSpaces(Name);
        try
        {
            // The gateway form is built from the Gateway fields and the current time from
            // root.Now.
            var form = UsesGateway
                ? ApiRules.GatewayForm(Gateway, root.Now())
                : keyName.Length == 0 ? new JsonObject() : new JsonObject { ["name"] = keyName };
            var created = await root.Services.Agents.CreateApiKeyAsync(agentId, form);
            // Inputs are cleared only after the server accepted the key; of the gateway fields,
            // only the name is reset.
            Name = "";
            Gateway = Gateway with { Name = "" };
            // The forced reload lists the new key before the notice sheet shows what the server
            // returned.
            await LoadKeysAsync(true);
            owner.Sheet = new TriggerSheet(TriggerSheetKind.KeyNotice, null, created);
        }
        catch (Exception x)
        {
            Error = ApiRules.Refusal(x, "Не удалось создать ключ");
        }
        finally
        {
            IsCreating = false;
        }
    }

    public async Task RevokeAsync(AgentApiKey key)
    {
        if (IsRevoking) return;
        IsRevoking = true;
        try
        {
            await root.Services.Agents.RevokeApiKeyAsync(agentId, key.Id);
            // The sheet closes whether the revoke succeeds or fails; a failure is shown as a
            // danger notification.
            owner.Sheet = null;
            root.Notify("Ключ отозван");
            await LoadKeysAsync(true);
        }
        catch (Exception x)
        {
            owner.Sheet = null;
            root.Notify(ApiRules.Refusal(x, "Не удалось отозвать ключ"), AgentTone.Danger);
        }
        finally
        {
            IsRevoking = false;
        }
    }

    public void Seed(IReadOnlyList<AgentApiKey> keys, IReadOnlyList<ServiceAccount>? accounts = null)
    {
        Keys = Loadable<IReadOnlyList<AgentApiKey>>.Loaded(keys);
        // No accounts given seeds an empty loaded list, not an unloaded one.
        Accounts = Loadable<IReadOnlyList<ServiceAccount>>.Loaded(accounts ?? Array.Empty<ServiceAccount>());
    }
}
