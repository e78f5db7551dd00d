using System.Text.Json.Nodes;
using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// <summary>Access to one agent: its grants and whether the organization can open it.
/// Both only the owner may change.
///
/// The saved state (<see cref="State"/> and <see cref="Candidates"/>) is the server's, and a
/// save puts back the difference from it. The draft state is only what has not been saved yet -
/// the fields the user is working on, separate from those, so that a save failure can keep what
/// was typed in them.</summary>
internal sealed class AccessEditor(AgentSettingsModel owner)
{
	private readonly AgentsContext root = owner.Root;
	private readonly string agentId = owner.AgentId;

	// What the server has.

	private Loadable<AgentAccess> _state;

	public Loadable<AgentAccess> State
	{
		get => _state;
		// Every setter in this class calls root.Touch, including for an assignment of the same
		// value.
		private set { _state = value; root.Touch(); }
	}

	private Loadable<IReadOnlyList<AccessCandidate>> candidates;

	/// <summary>People and teams who may be granted use of this agent - what the picker offers.</summary>
	public Loadable<IReadOnlyList<AccessCandidate>> Candidates
	{
		get => candidates;
		private set { candidates = value; root.Touch(); }
	}

	// What the user is editing. Empty `null` means "still what was saved".

	private IReadOnlyList<GrantDraft>? grantsDraft;

	/// <summary>The grants as they will be saved - an empty <c>null</c> means the ones the server
	/// has.</summary>
	public IReadOnlyList<GrantDraft>? GrantsDraft
	{
		get => grantsDraft;
		private set { grantsDraft = value; root.Touch(); }
	}

	private bool? organizationWideDraft;

	/// <summary>Whether the organization may open it - an empty <c>null</c> means the way the server
	/// opens it.</summary>
	public bool? OrganizationWideDraft
	{
		get => organizationWideDraft;
		private set { organizationWideDraft = value; root.Touch(); }
	}

	// The outcome of the last attempt.

	private AccessIssue? issue;

	/// <summary>What the server or the network last refused, as <see cref="AccessRules.Issue"/> made
	/// of it for the drafts it was sent for. Any edit clears it.</summary>
	public AccessIssue? Issue
	{
		get => issue;
		private set { issue = value; root.Touch(); }
	}

	private bool isSaving;

	/// <summary>Set only while a save is going to the server.</summary>
	public bool IsSaving
	{
		get => isSaving;
		private set { isSaving = value; root.Touch(); }
	}

	// Publishing.

	private Loadable<IReadOnlyList<AgentVersion>> versions;

	/// <summary>Every version the agent has published - empty before the first one.</summary>
	public Loadable<IReadOnlyList<AgentVersion>> Versions
	{
		get => versions;
		private set { versions = value; root.Touch(); }
	}

	private string publishSummary = "";

	/// <summary>What the new version says about itself - blank when nothing has been written.</summary>
	public string PublishSummary
	{
		get => publishSummary;
		set { publishSummary = value; root.Touch(); }
	}

	private string? publishError;

	/// <summary>Why the last publish failed. The sheet stays open over it, with what was typed in it.</summary>
	public string? PublishError
	{
		get => publishError;
		private set { publishError = value; root.Touch(); }
	}

	private bool isPublishing;

	public bool IsPublishing
	{
		get => isPublishing;
		private set { isPublishing = value; root.Touch(); }
	}

	/// <summary>Why publishing was refused for want of toolsets - shown on that field's panel as
	/// well.</summary>
	private string? toolsetsRefusal;

	public string? ToolsetsRefusal
	{
		get => toolsetsRefusal;
		private set { toolsetsRefusal = value; root.Touch(); }
	}

	// Archiving, undone by restoring.

	private bool isArchiving;

	public bool IsArchiving
	{
		get => isArchiving;
		private set { isArchiving = value; root.Touch(); }
	}

	private bool isRestoring;

	public bool IsRestoring
	{
		get => isRestoring;
		private set { isRestoring = value; root.Touch(); }
	}

	// Derived.

	/// <summary>The grants as they stand, drafted or saved, captioned from the candidates.</summary>
	public IReadOnlyList<GrantDraft> Grants =>
		AccessRules.WithCaptions(GrantsDraft ?? Saved, Candidates.Value ?? []);

	private IReadOnlyList<GrantDraft> Saved => AccessRules.Drafts(View);

	/// <summary>Whether the organization may open it, counting what the user has not saved - and
	/// <c>false</c> before anything is known.</summary>
	public bool OrganizationWide => OrganizationWideDraft ?? SavedOrganizationWide;

	private bool SavedOrganizationWide => View?.Scope == AgentScope.Organization;

	/// <summary>Every candidate not granted yet - what the picker offers.</summary>
	public IReadOnlyList<AccessCandidate> Options =>
		AccessRules.Ungranted(Candidates.Value ?? [], Grants);

	/// <summary>
	/// View stays null until the first successful load. Every check built on it then reads as
	/// false.
	/// </summary>
	public AgentAccess? View => State.Value;

	/// <summary>Whether the loaded state says the agent is archived.</summary>
	public bool IsArchived => View?.Status == AgentStatus.Archived;

	/// <summary>Whether opening it to the organization is out of reach: the owner may not open it
	/// there and it is not open already.</summary>
	public bool IsScopeLocked =>
		View?.CanOpenToOrganization != true && View?.Scope != AgentScope.Organization;

	/// <summary>Whether the viewer may change access - <c>false</c> until the state is loaded.</summary>
	public bool IsManageable => View?.CanManage == true;

	/// <summary>What a save would send right now - <c>null</c> when nothing differs.</summary>
	private JsonObject? Form =>
		AccessRules.Form(Saved, GrantsDraft ?? Saved, SavedOrganizationWide, OrganizationWide);

	/// <summary>Whether the draft differs from what is saved - what decides whether the screen is
	/// walked away from.</summary>
	public bool IsDirty => Form is not null;

	/// <summary>Whether a grant is new - not among the saved ones.</summary>
	public bool IsAdded(GrantDraft grant) =>
		Saved.All(item => item.Id != grant.Id);

	// Moving it.

	/// <summary>Loads the agent's access and then, for one who may manage a live agent, the picker's
	/// candidates. A failed reload keeps what is shown.</summary>
	public async Task LoadAsync(bool force = false)
	{
		// A forced reload passes through even when something is loaded; an unforced call does
		// nothing once the access has loaded.
		if (!force && State.Value is not null)
			return;

		// Loading carries no Value, so it is set only when nothing is shown yet. Setting it on a
		// forced reload would blank the screen until the answer came.
		if (State.Value is null)
			State = Loadable<AgentAccess>.Loading;

		try
		{
			var value = await root.Services.Agents.AccessAsync(agentId);
			State = Loadable<AgentAccess>.Loaded(value);
		}
		catch (Exception)
		{
			// A refresh in the background keeps what it has.
			if (State.Value is null)
				State = Loadable<AgentAccess>.Failed("Не удалось загрузить доступ к агенту");
			// A failed load never goes on to the candidates, whatever was already shown.
			return;
		}

		// Only one who may change access needs the candidates.
		if (IsManageable && !IsArchived)
			await LoadCandidatesAsync();
	}

	/// <summary>Loads the picker's candidates once. A failure is shown by the picker itself.</summary>
	public async Task LoadCandidatesAsync()
	{
		// The candidates are fetched once. After Seed they are never fetched, because Seed stores
		// an empty list, not null.
		if (Candidates.Value is not null)
			return;

		// While this is loading, Candidates.Value is null, so Options is empty and Grants go
		// without captions.
		Candidates = Loadable<IReadOnlyList<AccessCandidate>>.Loading;

		try
		{
			var value = await root.Services.Directory.AccessCandidatesAsync(agentId);
			Candidates = Loadable<IReadOnlyList<AccessCandidate>>.Loaded(value);
		}
		catch (Exception)
		{
			Candidates = Loadable<IReadOnlyList<AccessCandidate>>
				.Failed("Не удалось загрузить сотрудников и команды");
		}
	}

	/// <summary>Loads the published versions; a failed reload keeps the ones shown.</summary>
	public async Task LoadVersionsAsync(bool force = false)
	{
		if (!force && Versions.Value is not null)
			return;

		if (Versions.Value is null)
			Versions = Loadable<IReadOnlyList<AgentVersion>>.Loading;

		try
		{
			var value = await root.Services.Agents.VersionsAsync(agentId);
			Versions = Loadable<IReadOnlyList<AgentVersion>>.Loaded(value);
		}
		catch (Exception)
		{
			// A refresh in the background keeps what it has.
			if (Versions.Value is null)
				Versions = Loadable<IReadOnlyList<AgentVersion>>.Failed(
					"Не удалось загрузить историю версий");
		}
	}

	/// <summary>Applies one recipe to the grants and forgets whatever the server last said about a
	/// mistake in one - editing it is the answer to the problem it reported.</summary>
	private void Update(Func<IReadOnlyList<GrantDraft>, IReadOnlyList<GrantDraft>> recipe)
	{
		Issue = null;
		// The first edit starts from a copy of the saved grants. From then on the draft is the
		// only list edited.
		GrantsDraft = recipe(GrantsDraft ?? Saved);
	}

	/// <summary>Grants a candidate - at the weakest level, so a sentence is never broader than
	/// meant. A candidate already granted stays where it is, so every shortcut to the picker is
	/// safe to take.</summary>
	public void Add(AccessCandidate candidate)
	{
		Update(current =>
		{
			// Matching is by Id, so adding a candidate twice leaves a single grant.
			if (current.Any(grant => grant.Id == candidate.Id))
				return current;

			return [.. current,
				new GrantDraft(candidate.SubjectType, candidate.SubjectId,
					candidate.Label, "use", candidate.Caption)];
		});
	}

	/// <summary>
	/// An unknown key leaves the list as it was, but still clears Issue and turns the saved grants
	/// into a draft.
	/// </summary>
	public void SetLevel(string key, string level)
	{
		Update(current =>
			[.. current.Select(grant => grant.Id == key ? grant with { Level = level } : grant)]);
	}

	public void Remove(string key)
	{
		Update(current => [.. current.Where(grant => grant.Id != key)]);
	}

	/// <summary>Opens it to the organization or closes it again, until saved.</summary>
	public void SetOrganizationWide(bool open)
	{
		Issue = null;
		OrganizationWideDraft = open;
	}

	/// <summary>Throws away what has not been saved - the screen putting back what is shown.</summary>
	public void Reset()
	{
		GrantsDraft = null;
		OrganizationWideDraft = null;
		Issue = null;
	}

	/// <summary>Puts the difference from what is saved on the agent, and reports back what the server
	/// answers. An answer that changes what the server holds replaces it - the owner's view is a
	/// snapshot, and showing the old state after a save would say the opposite of what happened -
	/// while one that says something is wrong leaves it alone.</summary>
	public async Task SaveAsync()
	{
		// A null Form means nothing differs, so no request is sent and the saving state is not
		// touched.
		if (Form is not { } form)
			return;

		// What the request is composed from, kept for the issue should the server refuse it.
		var sentSaved = Saved;
		// Read before the await: the user may edit, or a background reload may replace State,
		// while the request is under way. The issue must describe what was actually sent.
		var sentDraft = GrantsDraft ?? Saved;
		IsSaving = true;

		try
		{
			var value = await root.Services.Agents.ChangeAccessAsync(agentId, form);
			// State is replaced before Reset. Once the drafts are cleared, Grants fall back to the
			// saved list, which should already be the server's answer.
			State = Loadable<AgentAccess>.Loaded(value);
			Reset();
			// The detail shows the access as well, so it is reloaded too.
			await owner.ReloadDetailAsync();
		}
		catch (Exception error)
		{
			Issue = AccessRules.Issue(
				ServerRefusal.From(error), sentSaved, sentDraft);
			// The caller sees the failure too. Reset was never reached, so the drafts and
			// everything typed stay in place.
			throw;
		}
		finally
		{
			// Cleared on success and failure alike, so the save controls cannot stay locked.
			IsSaving = false;
		}
	}

	/// <summary>Asks what to do with unsaved edits first, then opens the publishing sheet.</summary>
	public void StartPublishing()
	{
		owner.AskAboutDraft(DraftQuestion.Publish, () =>
		{
			PublishError = null;
			// Each time the sheet opens, the summary starts blank.
			PublishSummary = "";
			owner.Sheet = new SettingsSheet(SettingsSheetKind.Publish, DraftQuestion.Leave);
		});
	}

	/// <summary>Publishes a new version with the summary typed on the sheet, then reloads what the
	/// screen shows. A refusal for missing toolsets goes to that field; any other stays on the
	/// sheet.</summary>
	public async Task PublishAsync()
	{
		// A second press while a publish is under way is ignored, so the same version is not sent
		// twice.
		if (IsPublishing)
			return;

		IsPublishing = true;
		PublishError = null;

		try
		{
			var version = await root.Services.Agents.PublishAsync(
				agentId, AgentText.Prefix(PublishSummary.Trim(), AgentLimits.VersionSummary));
			// A successful publish drops any earlier toolsets refusal.
			ToolsetsRefusal = null;
			owner.Sheet = null;
			root.Notify($"Версия опубликована: v{version.Version}", AgentTone.Success);
			// Everything shown about the agent is now out of date.
			await RefreshAfterPublicationAsync();
		}
		catch (Exception error)
		{
			var refusal = ServerRefusal.From(error);
			var message = AccessRules.ErrorText(refusal, "Не удалось опубликовать версию.");

			// Only this server code is routed to the toolsets field. Every other refusal stays on
			// the sheet as PublishError.
			if (refusal?.Code == "agent_toolsets_required")
			{
				// The field's panel shows it, and the sheet closes.
				ToolsetsRefusal = message;
				owner.SetFieldError(AgentField.Toolsets, message);
				owner.Sheet = null;
			}
			else PublishError = message;
		}
		finally
		{
			IsPublishing = false;
		}
	}

	/// <summary>Whether <see cref="ToolsetsRefusal"/> still applies: the agent has neither toolsets
	/// nor integrations.</summary>
	public bool ShowsToolsetsRefusal =>
		ToolsetsRefusal is not null &&
		owner.Agent is { Toolsets.Count: 0, Integrations.Count: 0 };

	/// <summary>Whether archiving takes the agent out of the viewer's sight - a foreign viewer of an
	/// agent not scoped to the organization - so the screen must leave it.</summary>
	public bool LosesAgentOnArchive =>
		owner.Detail is { Viewer.IsForeign: true, Agent.Scope: not AgentScope.Organization };

	/// <summary>Confirmed on the sheet - the server answer decides whether the agent is archived at all.</summary>
	public async Task ArchiveAsync()
	{
		if (IsArchiving)
			return;

		IsArchiving = true;

		try
		{
			await root.Services.Agents.ArchiveAsync(agentId);
			owner.Sheet = null;
			root.Notify("Агент отправлен в архив", AgentTone.Success);

			// This is read before any reload, so it sees the detail as it was before archiving.
			if (LosesAgentOnArchive)
			{
				owner.AgentBecameUnavailable();
				// The refresh is skipped because the agent has left the viewer's sight.
				return;
			}

			// After archiving, IsArchived becomes true on reload, so LoadAsync does not fetch
			// candidates for it.
			await RefreshAfterPublicationAsync();
		}
		catch (Exception error)
		{
			root.Notify(AccessRules.ErrorText(
				ServerRefusal.From(error), "Не удалось отправить агента в архив."), AgentTone.Warning);
		}
		finally
		{
			IsArchiving = false;
		}
	}

	/// <summary>Restores the archived agent and reloads everything the page shows from it, staying
	/// on the screen.</summary>
	public async Task RestoreAsync()
	{
		if (IsRestoring)
			return;

		IsRestoring = true;

		try
		{
			await root.Services.Agents.RestoreAsync(agentId);
			root.Notify("Агент возвращён из архива", AgentTone.Success);
			await RefreshAfterPublicationAsync();
		}
		catch (Exception error)
		{
			root.Notify(AccessRules.ErrorText(
				ServerRefusal.From(error), "Не удалось вернуть агента из архива."), AgentTone.Warning);
		}
		finally
		{
			IsRestoring = false;
		}
	}

	/// <summary>Reloads the detail, its access and its versions from the server after a change
	/// there.</summary>
	private Task RefreshAfterPublicationAsync()
	{
		// Every task is started before any is awaited, so the three round trips run in parallel.
		return Task.WhenAll(owner.ReloadDetailAsync(), LoadAsync(force: true),
			LoadVersionsAsync(force: true));
	}

	/// <summary>Puts loaded data in place directly, as if it had come from the server.</summary>
	public void Seed(AgentAccess access,
		IReadOnlyList<AccessCandidate>? candidates = null,
		IReadOnlyList<AgentVersion>? versions = null)
	{
		// No request is made. Missing lists become empty loaded ones, so a later
		// LoadCandidatesAsync returns at once.
		State = Loadable<AgentAccess>.Loaded(access);
		Candidates = Loadable<IReadOnlyList<AccessCandidate>>.Loaded(
			candidates ?? []);
		Versions = Loadable<IReadOnlyList<AgentVersion>>.Loaded(versions ?? []);
	}
}

/// <summary>How far a load has got - kept apart from the content, so a reload has nothing older to show.</summary>
internal readonly record struct Loadable<T>(LoadKind Kind, T? Value = null, string? Error = null)
	where T : class
{
	public static Loadable<T> Idle => new(LoadKind.Idle);
	/// <summary>
	/// Loading has no Value. Assigning it over a loaded state drops what was shown, which is why
	/// the loaders set it only when Value is null.
	/// </summary>
	public static Loadable<T> Loading => new(LoadKind.Loading);
	public static Loadable<T> Loaded(T value) => new(LoadKind.Loaded, value);
	public static Loadable<T> Failed(string message) => new(LoadKind.Failed, Error: message);

	public bool IsLoading => Kind == LoadKind.Loading;

	/// <summary>Nothing to show yet: not started or under way.</summary>
	public bool IsPending => Kind is LoadKind.Idle or LoadKind.Loading;
}
