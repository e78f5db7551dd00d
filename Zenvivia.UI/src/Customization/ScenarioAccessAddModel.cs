/*
 * Backs a form that adds one access grant to a scenario. The grant is either an operator (a user
 * or team picked from the candidates, at a chosen level) or an agent (always Reader, and only once
 * the workflow is published). Changing Audience clears the chosen subject and any error.
 * SubmitAsync validates the current selection, builds an AccessChange and hands it to the caller's
 * onAdd callback. Failures other than cancellation become a message in Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

sealed class ScenarioAccessAddModel : Model
{
    private readonly Func<AccessChange, Task> onAdd;
    private AccessAddKind kind;
    private AccessAddAudience audience;
    private string? subjectId;
    private string? agentId;
    private AccessLevel level;
    private string? error;
    private bool isAdding;

    public ScenarioAccessAddModel(
        AccessAddKind kind, bool isPublished, AccessCandidates candidates,
        IReadOnlyList<ResourceOption> agents, Func<AccessChange, Task> onAdd)
    {
        this.onAdd = onAdd;
        this.kind = kind;
        // New operator grants start at Reader until the user picks another level.
        level = AccessLevel.Reader;
        IsPublished = isPublished;
        Candidates = candidates;
        Agents = agents;
        GrantedOperators = new HashSet<string>();
        GrantedAgents = new HashSet<string>();
    }

    public AccessAddKind Kind
    {
        get => kind;
        set
        {
            // Error is cleared on every assignment, even when Set leaves the value unchanged.
            Set(ref kind, value);
            Error = null;
        }
    }

    public AccessAddAudience Audience
    {
        get => audience;
        set
        {
            // When Set reports no change, the current subject and error are kept.
            if (!Set(ref audience, value))
            {
                return;
            }
            // A subject id from the team list is meaningless in the user list and vice versa, so
            // it is dropped.
            SubjectId = null;
            Error = null;
        }
    }

    public string? SubjectId { get => subjectId; set => Set(ref subjectId, value); }

    public string? AgentId { get => agentId; set => Set(ref agentId, value); }

    public AccessLevel Level { get => level; set => Set(ref level, value); }

    public string? Error { get => error; private set => Set(ref error, value); }

    public bool IsAdding { get => isAdding; private set => Set(ref isAdding, value); }

    public bool IsPublished { get; }

    public AccessCandidates Candidates { get; }

    public IReadOnlyList<ResourceOption> Agents { get; }

    /// <summary>
    /// Entries are compared as the raw subject kind, a colon and the candidate id, as built in
    /// SubjectOptions.
    /// </summary>
    public IReadOnlySet<string> GrantedOperators { get; init; }

    public IReadOnlySet<string> GrantedAgents { get; init; }

    /// <summary>
    /// Teams are granted as Company subjects; every other audience is granted as a User.
    /// </summary>
    private AccessSubjectKind SubjectKind => Audience == AccessAddAudience.Teams
        ? AccessSubjectKind.Company
        : AccessSubjectKind.User;

    /// <summary>
    /// Rebuilt on each read from the list that matches the current Audience.
    /// </summary>
    public IReadOnlyList<(string Id, string Label, bool Granted)> SubjectOptions
    {
        get
        {
            var label = SubjectKind.Raw();
            IEnumerable<AccessCandidate> candidates =
                Audience == AccessAddAudience.Teams ? Candidates.Teams : Candidates.Users;
            var options = candidates.Select(candidate =>
            {
                // Teams read as the name plus " · Команда". Users read as the name, plus " · " and
                // the email when one is present.
                var text = Audience == AccessAddAudience.Teams
                    ? candidate.Name + " · Команда"
                    : candidate.Email is null
                        ? candidate.Name
                        : candidate.Name + " · " + candidate.Email;
                // Granted only flags an existing grant; such options stay selectable.
                return (candidate.Id, text, GrantedOperators.Contains(label + ":" + candidate.Id));
            }).ToList();
            return options.AsReadOnly();
        }
    }

    /// <summary>
    /// Null when no subject is chosen or the chosen id is not among the current options.
    /// </summary>
    public string? SelectedSubjectLabel =>
        SubjectOptions.Where(option => option.Id == SubjectId).Select(option => option.Label)
            .FirstOrDefault();

    public string? SelectedAgentLabel =>
        Agents.FirstOrDefault(agent => agent.Value == AgentId)?.Label;

    public async Task SubmitAsync()
    {
        // Ignores a second submit while an earlier onAdd call is still pending.
        if (IsAdding)
        {
            return;
        }
        Error = null;
        AccessChange change;
        if (Kind == AccessAddKind.Operator)
        {
            var subject = SubjectId;
            // The id must also appear in the current audience's options, not merely be non-null.
            if (subject is null || SubjectOptions.All(option => option.Id != subject))
            {
                Error = Audience == AccessAddAudience.Teams
                    ? "Выберите команду организации."
                    : "Выберите пользователя организации.";
                return;
            }
            change = new AccessChange(SubjectKind, subject, Level);
        }
        else
        {
            var agent = AgentId;
            if (agent is null || Agents.All(option => option.Value != agent))
            {
                Error = "Выберите агента.";
                return;
            }
            // Publication is checked after the agent choice, so a missing agent is reported first.
            if (!IsPublished)
            {
                Error = "Сначала опубликуйте версию Workflow.";
                return;
            }
            change = new AccessChange(AccessSubjectKind.Agent, agent, AccessLevel.Reader);
        }

        // Set only after validation passes, so a rejected form never shows as busy.
        IsAdding = true;
        try
        {
            await onAdd(change);
        }
        catch (Exception error) when (!ServiceErrors.IsCancellation(error))
        {
            Error = ScenarioAccessModel.Message(error);
        }
        finally
        {
            IsAdding = false;
        }
    }
}
