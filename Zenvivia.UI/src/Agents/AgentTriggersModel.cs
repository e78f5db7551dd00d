/*
 * Holds one agent's trigger list and the editing state around it: loading, enabling, run-now, the
 * open trigger form and the draft of the daily run limit. Every settable state property calls
 * Root.Touch() after storing its value. The toggle, run and budget actions call
 * Root.Services.Agents, then reload the triggers or the owner's detail so the shown data follows
 * the server, and report failures through Root.Notify. TogglingId, RunningId and IsSavingBudget
 * each drop a second request of their kind while one is in flight.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>
/// The agent's proactive launch rules and its per-day run budget.
///
/// <para>
/// Captures the agent loaded with, so a reload of the open agent cannot turn the request
/// under way into an edit of a different one.
/// </para>
/// </summary>
internal sealed class AgentTriggersModel
{
    public AgentTriggersModel(AgentSettingsModel owner)
    {
        Owner = owner;
        Root = owner.Root;
        AgentId = owner.AgentId;
        Workflows = owner.Workflows;
    }

    public AgentSettingsModel Owner { get; }
    public AgentsContext Root { get; }
    public string AgentId { get; }

    public WorkflowsEditor Workflows { get; }

    /// <summary>
    /// Falls back to 48 while the owner has no agent loaded.
    /// </summary>
    public int SavedBudget => Owner.Agent?.MaxRunsPerDay ?? 48;

    public string BudgetText => BudgetDraft ?? SavedBudget.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool IsBudgetValid => TriggerFormRules.IsRunLimitValid(BudgetText);

    /// <summary>
    /// Dirty only when a draft exists and its parsed number differs from the saved one: a draft of
    /// "48" against a saved 48 is not dirty, so retyping the same value offers no save.
    /// </summary>
    public bool IsBudgetDirty => BudgetDraft is { } text && TriggerFormRules.WholeNumber(text) != SavedBudget;

    public Loadable<IReadOnlyList<AgentTrigger>> State
    {
        get;
        private set { field = value; Root.Touch(); }
    }

    public string? TogglingId
    {
        get;
        private set { field = value; Root.Touch(); }
    }

    public string? RunningId
    {
        get;
        private set { field = value; Root.Touch(); }
    }

    /// The open form - null when nothing is open.
    public TriggerFormModel? Form
    {
        get;
        private set { field = value; Root.Touch(); }
    }

    public string? BudgetDraft
    {
        get;
        set { field = value; Root.Touch(); }
    }

    public bool IsSavingBudget
    {
        get;
        private set { field = value; Root.Touch(); }
    }

    public IReadOnlyList<AgentTrigger> List => State.Value ?? [];

    public bool CanAdd => TriggerRules.DefaultPair(List, Root.IsAvailable) is not null;

    public bool HasTimed => TriggerRules.TimedCount(List) > 0;

    /// The server reports proactive launches as switched off.
    public bool IsProactiveOff => Root.Capabilities is { Proactive: false };

    public async Task LoadAsync(bool force = false)
    {
        // Without force, a list that is already loaded is reused and no request goes out.
        if (!force && State.Value is not null)
        {
            return;
        }
        // Loading is set only when there is no list yet, so a forced reload keeps the current list
        // visible until the new one arrives.
        if (State.Value is null)
        {
            State = Loadable<IReadOnlyList<AgentTrigger>>.Loading;
        }
        try
        {
            var value = await Root.Services.Agents.TriggersAsync(AgentId);
            State = Loadable<IReadOnlyList<AgentTrigger>>.Loaded(value);
        }
        catch (Exception)
        {
            // A failed refresh keeps the old list; Failed appears only when there was nothing to
            // show.
            if (State.Value is null)
            {
                State = Loadable<IReadOnlyList<AgentTrigger>>.Failed("Не удалось загрузить триггеры агента.");
            }
        }
    }

    public string? WorkflowName(AgentTrigger trigger) => trigger.ScenarioId is { } id ? Workflows.NameOf(id) : null;

    public string? RunBlock(AgentTrigger trigger)
    {
        if (IsProactiveOff)
        {
            return "Запуски по времени выключены на сервере";
        }
        // Only the trigger that is running is exempt, so every other trigger is blocked while one
        // runs.
        return RunningId is { } id && id != trigger.Id ? "Агент уже выполняет запуск" : null;
    }

    public async Task ToggleAsync(AgentTrigger trigger, bool enabled)
    {
        // Only one toggle runs at a time across all triggers; a call made while one is pending is
        // dropped, not queued.
        if (TogglingId is not null)
        {
            return;
        }
        TogglingId = trigger.Id;
        try
        {
            var changes = new JsonObject { ["enabled"] = enabled };
            await Root.Services.Agents.UpdateTriggerAsync(AgentId, trigger.Id, changes);
            await LoadAsync(force: true);
        }
        catch (Exception ex)
        {
            Root.Notify(AgentFormat.Message(ex, "Не удалось изменить состояние триггера"), AgentTone.Danger);
        }
        finally
        {
            // Cleared in finally so that a failed request cannot leave toggling locked.
            TogglingId = null;
        }
    }

    public async Task RunNowAsync(AgentTrigger trigger)
    {
        if (RunningId is not null)
        {
            return;
        }
        RunningId = trigger.Id;
        try
        {
            var result = await Root.Services.Agents.RunTriggerAsync(AgentId, trigger.Id);
            // The run result becomes a message and tone before the list is refreshed.
            var feedback = TriggerRules.RunFeedback(result);
            Root.Notify(feedback.Text, feedback.Tone);
            await LoadAsync(force: true);
        }
        catch (Exception ex)
        {
            Root.Notify(AgentFormat.Message(ex, "Не удалось запустить триггер"), AgentTone.Danger);
        }
        finally
        {
            RunningId = null;
        }
    }

    public void StartCreating() => Open(new TriggerFormModel(this));

    public void Configure(AgentTrigger trigger) => Open(new TriggerFormModel(this, trigger));

    private void Open(TriggerFormModel form)
    {
        // The previous form is stopped before it is replaced; the new form's load starts without
        // being awaited, so Open returns at once.
        Form?.Stop();
        Form = form;
        _ = form.LoadAsync();
    }

    /// <summary>
    /// Unlike Open, this neither stops the current form nor starts a load.
    /// </summary>
    public void Present(TriggerFormModel form) => Form = form;

    public void CloseForm()
    {
        Form?.Stop();
        Form = null;
    }

    /// <summary>
    /// Both reloads run concurrently, and the returned task completes when both have finished.
    /// </summary>
    public Task ChannelsChangedAsync() => Task.WhenAll(LoadAsync(force: true), Owner.ReloadDetailAsync());

    public async Task SaveBudgetAsync()
    {
        // Nothing is sent for an invalid, unchanged or unparsable draft, or while a save is
        // pending.
        if (!IsBudgetValid || !IsBudgetDirty || IsSavingBudget || TriggerFormRules.WholeNumber(BudgetText) is not { } limit)
        {
            return;
        }
        IsSavingBudget = true;
        try
        {
            // The change is sent as {"budget":{"max_runs_per_day":limit}}.
            var changes = new JsonObject { ["budget"] = new JsonObject { ["max_runs_per_day"] = limit } };
            await Root.Services.Agents.UpdateAsync(AgentId, changes);
            await Owner.ReloadDetailAsync();
            // The draft is cleared only after the owner has reloaded, so BudgetText then reads the
            // new saved limit; on failure the draft stays for correction.
            BudgetDraft = null;
            Root.Notify("Лимит запусков сохранён", AgentTone.Success);
        }
        catch (Exception ex)
        {
            Root.Notify(AgentFormat.Message(ex, "Не удалось сохранить лимит запусков"), AgentTone.Danger);
        }
        finally
        {
            IsSavingBudget = false;
        }
    }

    /// Opens with the agent's triggers already loaded when the overview had them.
    public void Seed(IReadOnlyList<AgentTrigger> triggers) =>
        State = Loadable<IReadOnlyList<AgentTrigger>>.Loaded(triggers);
}
