using Zenvivia.Core;
using Zenvivia.Core.Agents;
using Zenvivia.Core.Chat;
using Zenvivia.Core.Customization;
using Zenvivia.Core.Knowledge;
using Zenvivia.Core.Projects;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Agents;
using Zenvivia.UI.Customization;
using Zenvivia.UI.Knowledge;
using Zenvivia.UI.Projects;
using Zenvivia.UI.Search;
using Zenvivia.UI.Shell;
using Zenvivia.UI.Transcriber;

namespace Zenvivia.UI.App;

/// <summary>
/// Wires the left-rail section pages to the shell: registers their screens,
/// collects per-section search sources, and routes section searches back into
/// the page's detail view.
/// </summary>
internal sealed class SectionHub
{
    private readonly SectionsController sections;
    private readonly AppServices services;
    private readonly ChatController chats;
    private readonly LocalWorkHost local;
    /// <summary>
    /// Models are built on first use and kept for the hub's lifetime, so a section's state survives
    /// leaving and reopening it.
    /// </summary>
    private CustomizationModel? customization;
    private AgentsModel? agents;
    private TranscriberModel? transcriber;
    private ProjectsModel? projects;

    public SectionHub(SectionsController sections, AppServices services, ChatController chats, LocalWorkHost local)
    {
        this.sections = sections;
        this.services = services;
        this.chats = chats;
        this.local = local;
        // Factories run only when a section is first shown. The controller caches the returned
        // screen, so each model is bound to one pair of views.
        sections.Register(AppSection.Agents, () =>
        {
            AgentsModel model = Agents();
            return new SectionScreen(new AgentsSidebarView { DataContext = model }, new AgentsSectionView { DataContext = model },
                () => model.ActivateAsync());
        });
        sections.Register(AppSection.Projects, () =>
        {
            ProjectsModel model = Projects();
            ProjectsSidebarView sidebar = new() { DataContext = model };
            // The sidebar marks the chat that the Projects host currently shows. The screen's last
            // callback removes this handler, so a disposed screen stops listening.
            void sync() => sidebar.OpenChatId = sections.SectionChatId;
            sections.SectionChatChanged += sync;
            return new SectionScreen(sidebar, new ProjectsSectionView { DataContext = model },
                () => model.ActivateAsync(), () => sections.SectionChatChanged -= sync);
        });
        sections.Register(AppSection.Transcriber, () =>
        {
            TranscriberModel model = Transcriber();
            return new SectionScreen(new TranscriberSidebarView { DataContext = model },
                new TranscriberSectionView { DataContext = model }, () => model.ActivateAsync());
        });
        // Knowledge keeps no model field here. Its model lives only inside the one cached screen,
        // and search and shortcuts cannot reach it.
        sections.Register(AppSection.Knowledge, () => new KnowledgeScreen(new KnowledgeModel(KnowledgeServices.Over(services.Api))));
        sections.Register(AppSection.Customization, () =>
        {
            CustomizationModel model = Customization();
            return new SectionScreen(new CustomizationSidebarView(model), new CustomizationSectionView(model), () => model.ActivateAsync());
        });
        // The method itself is passed, not a list, so availability is checked again each time
        // search asks for its sources.
        chats.SectionSearchSources = SearchSources;
        chats.SectionEntryOpened += Open;
    }

    private AgentsModel Agents()
    {
        // Chat callbacks are set once. They only act while Agents is the open section, because the
        // controller ignores hosting requests for any other section.
        agents ??= new AgentsModel(AgentsServices.Over(services.Api))
        {
            OnOpenChat = id => sections.StartAgentChat(id, AppSection.Agents),
            OnOpenExistingChat = chatId => sections.OpenChat(chatId, AppSection.Agents),
            OnStartChat = (id, prompt) => sections.StartAgentChat(id, AppSection.Agents, prompt)
        };
        // The workflow and integration shortcuts follow the gates that apply
        // right now; both can change in Settings.
        bool customizationAvailable = sections.IsAvailable(AppSection.Customization);
        agents.OnOpenWorkflow = customizationAvailable
            ? scenarioId => ShowCustomization(model => model.OpenScenario(scenarioId))
            : null;
        agents.OnAddIntegration = customizationAvailable
            ? () => ShowCustomization(model => model.Select(CustomizationTab.Integrations))
            : null;
        return agents;
    }

    private ProjectsModel Projects()
    {
        // Projects has no gated shortcuts, so its callbacks are fixed at creation. The runner id
        // is passed as a getter and read each time it is needed.
        return projects ??= new ProjectsModel(ProjectsServices.Over(services.Api))
        {
            OnOpenChat = chatId => sections.OpenChat(chatId, AppSection.Projects),
            OnNewChat = target => sections.StartProjectChat(target.ProjectId, target.WorkspaceId, AppSection.Projects),
            DeviceFolders = new DeviceFolders(() => local.RunnerId, local.HasFolder, local.ChooseFolderAsync, local.BindFolderAsync)
        };
    }

    private TranscriberModel Transcriber()
    {
        transcriber ??= new TranscriberModel(TranscriberServices.Over(services.Api));
        // Offer the integrations shortcut only while Customization is reachable.
        transcriber.OnOpenIntegrations = sections.IsAvailable(AppSection.Customization)
            ? () => ShowCustomization(model => model.Select(CustomizationTab.Integrations))
            : null;
        return transcriber;
    }

    /// <summary>
    /// Prepares the customization model — a caller may have just changed its
    /// gates in Settings — and shows it only if the section is still visible.
    /// </summary>
    private void ShowCustomization(Action<CustomizationModel> prepare)
    {
        // Checked first so that prepare never changes the model of a hidden section. Open would
        // also refuse, but only after the change.
        if (!sections.IsAvailable(AppSection.Customization)) return;
        // The model is prepared before Open, whose Show activates the screen, so activation sees
        // the requested tab or scenario.
        prepare(Customization());
        sections.Open(AppSection.Customization.Id);
    }

    /// <summary>
    /// Opens the agent's settings in the Agents section, if it is still visible.
    /// </summary>
    private void ShowAgentSettings(string agentId)
    {
        // The same order as ShowCustomization: check first, then select the agent, then open and
        // activate.
        if (!sections.IsAvailable(AppSection.Agents)) return;
        Agents().ShowAgentSettings(agentId);
        sections.Open(AppSection.Agents.Id);
    }

    /// <summary>
    /// Created on first use; its shortcuts, gates and current user are
    /// refreshed on every call.
    /// </summary>
    private CustomizationModel Customization()
    {
        customization ??= new CustomizationModel(new CustomizationServices(services.Api));
        // Offer the agent-trigger shortcut only while Agents is reachable.
        customization.OnOpenAgentTrigger = sections.IsAvailable(AppSection.Agents)
            ? (agentId, _) => ShowAgentSettings(agentId) : null;
        // Read live on every visit: both change while the app is running.
        customization.Access = sections.Access;
        customization.Flags = sections.Flags;
        // A skill is called in the chat by writing «скилл <название>»: adding one to the chat puts that in the draft.
        customization.OnAddSkillToChat = skill => sections.ShowChats($"скилл {skill.Title} ");
        // Null while the library has no user loaded.
        customization.CurrentUserId = chats.Library.User?.Id;
        return customization;
    }

    /// <summary>
    /// One search source for each section the user can reach: agents,
    /// workflows, skills, projects and meetings.
    /// </summary>
    private IReadOnlyList<SearchSource> SearchSources()
    {
        // A section the user cannot reach adds no source at all, rather than an empty one.
        List<SearchSource> sources = [];
        if (sections.IsAvailable(AppSection.Agents))
            sources.Add(new SearchSource(SearchKind.Agents, _ =>
                Task.FromResult<IReadOnlyList<SearchEntry>>(chats.Library.Agents
                    .Select(agent => new SearchEntry(SearchKind.Agents, agent.Id, agent.Name, agent.Description)).ToList())));
        // Workflows and skills come from the customization services.
        if (sections.IsAvailable(AppSection.Customization))
        {
            // Service objects are created once per call and shared by every query run through this
            // set of sources.
            CustomizationServices api = new(services.Api);
            sources.Add(new SearchSource(SearchKind.Workflows, async cancellation =>
            {
                List<SearchEntry> entries = [];
                entries.AddRange((await api.WorkflowSearchItemsAsync(cancellation)).Select(item => Entry(item, SearchKind.Workflows)));
                return entries;
            }));
            sources.Add(new SearchSource(SearchKind.Skills, async cancellation =>
            {
                List<SearchEntry> entries = [];
                entries.AddRange((await api.SkillSearchItemsAsync(cancellation)).Select(item => Entry(item, SearchKind.Skills)));
                return entries;
            }));
        }
        if (sections.IsAvailable(AppSection.Projects))
        {
            ProjectsServices projectsApi = ProjectsServices.Over(services.Api);
            sources.Add(new SearchSource(SearchKind.Projects, async cancellation =>
            {
                List<SearchEntry> entries = [];
                entries.AddRange((await ProjectsModel.SearchItemsAsync(projectsApi, cancellation)).Select(item => Entry(item, SearchKind.Projects)));
                return entries;
            }));
        }
        // Meetings the user owns.
        if (sections.IsAvailable(AppSection.Transcriber))
        {
            IMeetingsService meetings = TranscriberServices.Over(services.Api).Meetings;
            sources.Add(new SearchSource(SearchKind.Records, async cancellation =>
            {
                List<SearchEntry> entries = [];
                IReadOnlyList<Meeting> items = await meetings.ListAsync(MeetingScope.Owned, cancellation);
                // Meetings carry no description, so an empty one is passed.
                entries.AddRange(items.Select(meeting => new SearchEntry(
                    SearchKind.Records, meeting.Id, meeting.Title, "", meeting.UpdatedAt)));
                return entries;
            }));
        }
        return sources;
    }

    private static SearchEntry Entry(SearchItem item, SearchKind kind) =>
        new(kind, item.Id, item.Title, item.Description, item.UpdatedAt);

    private void Open(SearchEntry entry)
    {
        // A kind whose section has become unavailable since the search ran matches no case and is
        // ignored.
        switch (entry.Kind)
        {
            case SearchKind.Projects when sections.IsAvailable(AppSection.Projects):
                // The item is selected before the section opens, so the screen is already showing
                // it when activated.
                Projects().ShowProject(entry.ItemId);
                sections.Open(AppSection.Projects.Id);
                break;
            case SearchKind.Records when sections.IsAvailable(AppSection.Transcriber):
                Transcriber().OpenMeeting(entry.ItemId, false);
                sections.Open(AppSection.Transcriber.Id);
                break;
            case SearchKind.Agents when sections.IsAvailable(AppSection.Agents):
                Agents().ShowAgent(entry.ItemId);
                sections.Open(AppSection.Agents.Id);
                break;
            // Workflows and skills both open in the Customization section.
            case SearchKind.Workflows when sections.IsAvailable(AppSection.Customization):
                Customization().OpenScenario(entry.ItemId);
                sections.Open(AppSection.Customization.Id);
                break;
            case SearchKind.Skills when sections.IsAvailable(AppSection.Customization):
                Customization().OpenSkill(entry.ItemId);
                sections.Open(AppSection.Customization.Id);
                break;
        }
    }
}
