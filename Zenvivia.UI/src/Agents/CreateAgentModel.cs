/*
 * Drives the create-agent sheet: it holds the name, slug and description the user edits and
 * reports every change through root.Touch. Typing a name schedules a debounced slug suggestion.
 * Typing a slug schedules a debounced availability check. Both share one debouncer and drop
 * replies that no longer match the current input. SubmitAsync validates the name, creates the
 * agent, reloads the catalog, and maps server refusals to field or general errors.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

sealed class CreateAgentModel
{
    /// <summary>
    /// Wait applied both before asking for a suggestion from the name and before checking a typed
    /// slug.
    /// </summary>
    public static readonly TimeSpan SlugDelay = TimeSpan.FromMilliseconds(400);

    AgentsContext root;
    readonly Debouncer debouncer;

    Dictionary<AgentField, string> fieldErrors = new();
    string name = "";
    string? typedSlug;
    string description = "";
    string suggestion = "";
    SlugCheckState slugState = SlugCheckState.Idle;
    string? error;
    bool saving;

    public CreateAgentModel(AgentsContext root)
    {
        this.root = root;
        debouncer = new Debouncer();
    }

    /// <summary>
    /// Each setter calls root.Touch after storing, so the bound views refresh on every change.
    /// </summary>
    public string Name { get => name; private set { name = value; root.Touch(); } }
    public string? TypedSlug { get => typedSlug; private set { typedSlug = value; root.Touch(); } }
    public string Description { get => description; set { description = value; root.Touch(); } }
    public string Suggestion { get => suggestion; private set { suggestion = value; root.Touch(); } }
    public SlugCheckState SlugState { get => slugState; private set { slugState = value; root.Touch(); } }
    public string? Error { get => error; private set { error = value; root.Touch(); } }
    public bool IsSaving { get => saving; private set { saving = value; root.Touch(); } }
    public IReadOnlyDictionary<AgentField, string> FieldErrors => fieldErrors;
    public string? FieldError(AgentField field) => fieldErrors.GetValueOrDefault(field);
    public bool IsSystem => root.IsPlatformAdmin;
    public string Title => IsSystem ? "Новый системный агент" : "Новый агент";
    /// <summary>
    /// A typed slug, including an empty one, overrides the suggestion. After the first SetSlug
    /// call, the name no longer drives the slug.
    /// </summary>
    public string? Slug => TypedSlug ?? Suggestion;
    /// <summary>
    /// A server refusal takes priority. A stored slug field error is hidden while a check runs or
    /// after the slug is found available.
    /// </summary>
    public string? SlugError => SlugState.Refusal ?? (SlugState.Kind is SlugCheckKind.Checking or SlugCheckKind.Available ? null : FieldError(AgentField.Slug));
    public bool CanSubmit => !IsSaving && SlugState.Refusal is null && SlugState.Kind is not SlugCheckKind.Checking;

    void SetFieldErrors(Dictionary<AgentField, string> errors)
    {
        fieldErrors = errors;
        root.Touch();
    }

    public void SetSlug(string value)
    {
        // The slug is lowercased and then cut to AgentLimits.Slug characters before any check.
        TypedSlug = AgentText.Prefix(value.ToLowerInvariant(), AgentLimits.Slug);
        fieldErrors.Remove(AgentField.Slug);
        var candidate = AgentFormRules.NormalizedSlug(Slug);
        // When nothing remains after normalization, the pending work is cancelled and the state
        // returns to Idle, so no check is sent for an empty slug.
        if (candidate.Length == 0)
        {
            debouncer.Cancel();
            SlugState = SlugCheckState.Idle;
            return;
        }
        SlugState = SlugCheckState.Checking;
        // The candidate is captured now. CheckAsync compares it against the slug at the time the
        // reply arrives.
        debouncer.Schedule(SlugDelay, root.Sleep, () => CheckAsync(candidate));
    }

    public void SetName(string value)
    {
        fieldErrors.Remove(AgentField.Name);
        Name = AgentText.Prefix(value, AgentLimits.Name);
        if (TypedSlug is not null) return;
        var candidate = Name.Trim();
        if (candidate.Length == 0)
        {
            debouncer.Cancel();
            Suggestion = "";
            return;
        }
        debouncer.Schedule(SlugDelay, root.Sleep, () => SuggestAsync(candidate));
    }

    async Task SuggestAsync(string name)
    {
        SlugCheck? check = null;
        try { check = await root.Services.Agents.SlugCheckAsync(null, name); } catch (Exception) { }
        // A reply is stale if the user typed a slug or changed the name meanwhile. For example, if
        // a request is made for "Lawyer" and the name is then edited to "Lawyer 2", the first
        // reply is dropped. A failed request leaves check null, which clears the suggestion.
        if (TypedSlug is not null || Name.Trim() != name) return;
        Suggestion = check?.Suggestion ?? "";
    }

    async Task CheckAsync(string candidate)
    {
        SlugCheck? result = null;
        try { result = await root.Services.Agents.SlugCheckAsync(candidate); } catch (Exception) { }
        // Ignores replies for a slug that has since changed. A thrown error leaves result null and
        // becomes the Failed state.
        if (AgentFormRules.NormalizedSlug(Slug) != candidate) return;
        SlugState = result is null ? SlugCheckState.Failed : SlugCheckState.From(result);
    }

    public void UseSuggestion()
    {
        // Routes the offer through SetSlug, so it becomes the typed slug and is checked again.
        if (SlugState.Offer is { } offer) SetSlug(offer);
    }

    public async Task SubmitAsync()
    {
        if (!CanSubmit) return;
        Error = null;
        // A blank name is rejected locally without calling the server.
        if (Name.Trim().Length == 0)
        {
            SetFieldErrors(new Dictionary<AgentField, string> { [AgentField.Name] = "Укажите имя агента." });
            return;
        }
        SetFieldErrors(new Dictionary<AgentField, string>());
        IsSaving = true;
        try
        {
            var form = AgentFormRules.CreateForm(Name, Slug, Description, AgentFormRules.DefaultModel(root.Models), IsSystem);
            var agent = await root.Services.Agents.CreateAsync(form);
            // The catalog is reloaded before Created is called, so the new agent is already listed
            // when creation is reported.
            await root.ReloadCatalog();
            root.Created(agent);
        }
        catch (Exception failure)
        {
            var issue = ServerRefusal.From(failure) is { } refusal ? AgentErrors.Issue(refusal) : null;
            var message = issue?.Message is { Length: > 0 } issueMessage ? issueMessage : AgentFormat.Message(failure, "Не удалось создать агента");
            // Only name, slug and description refusals appear under their fields. Other refusals,
            // and failures with no refusal, go to Error.
            if (issue?.Field is AgentField field and (AgentField.Name or AgentField.Slug or AgentField.Description))
            {
                SetFieldErrors(new Dictionary<AgentField, string> { [field] = message });
            }
            else
            {
                Error = message;
            }
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Assigns state directly, with no debounce or server check. A given slug becomes the typed
    /// slug.
    /// </summary>
    public void Seed(string name, string? slug, string description, SlugCheckState slugState)
    {
        Name = name;
        TypedSlug = slug;
        Description = description;
        SlugState = slugState;
    }
}
