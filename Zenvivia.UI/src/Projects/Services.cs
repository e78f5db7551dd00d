/*
 * View models for sandbox workspace services: a log viewer for one workspace, that workspace's
 * service list with start and stop, a board covering every sandbox workspace, and a detail view
 * for one workspace or service. All four extend ProjectsObservable, publish state through private
 * setters that call Change, and point Root at the hub. Data comes from hub.Services.Code calls,
 * and failures other than OperationCanceledException become text via ProjectsFailures.FailureText.
 * Each WatchAsync loop waits on hub.Environment.Sleep and leaves quietly on cancellation.
 * ServiceDetailModel seeds a WorkspaceServicesModel, which owns a ServiceLogsModel for the same
 * workspace.
 */
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

public sealed class ServiceLogsModel:ProjectsObservable
{
    /// <summary>
    /// Logs poll faster than service state, but a tick only reads when IsAuto is on.
    /// </summary>
    public static readonly TimeSpan PollInterval=TimeSpan.FromSeconds(5);
    private readonly ProjectsHub hub;
    private string service="";
    /// <summary>
    /// Starts at 200; SelectTailAsync accepts any value, not just those in TailOptions.
    /// </summary>
    private int tail=200;
    private string search="";
    private bool auto;
    /// <summary>
    /// Null means nothing has loaded yet, which Placeholder shows as the loading text.
    /// </summary>
    private string? text;
    private bool loading;
    private string? error;

    public ServiceLogsModel(string workspaceId,ProjectsHub hub,string service="")
    {
        WorkspaceId=workspaceId;this.hub=hub;Root=hub;Service=service;
    }
    public string WorkspaceId{get;}
    public string Service{get=>service;private set=>Change(ref service,value);}
    public int Tail{get=>tail;private set=>Change(ref tail,value);}
    public static IReadOnlyList<int> TailOptions{get;}=[100,200,500,1000];
    public string Search{get=>search;set=>Change(ref search,value);}
    public bool IsAuto{get=>auto;set=>Change(ref auto,value);}
    public string? Text{get=>text;private set=>Change(ref text,value);}
    public bool IsLoading{get=>loading;private set=>Change(ref loading,value);}
    public string? Error{get=>error;private set=>Change(ref error,value);}
    public string VisibleText
    {
        // Folds the search and each line with ProjectsText.Folded and keeps lines that contain the
        // needle under ordinal comparison. With Text "x\ny" and a needle found only in "y", the
        // result is "y". An empty folded needle returns the text unchanged.
        get{
            var content=Text;if(content is null)return "";
            var needle=ProjectsText.Folded(Search);if(needle.Length==0)return content;
            return string.Join('\n',content.Split('\n').Where(line=>ProjectsText.Folded(line).Contains(needle,StringComparison.Ordinal)));
        }
    }
    /// <summary>
    /// Checked in order: an error gives null, unloaded text gives the loading message, any visible
    /// lines give null, a non-empty search gives "no matches", and otherwise the logs are empty.
    /// </summary>
    public string? Placeholder=>Error is not null?null:Text is null?"Загружаем…":VisibleText.Length>0?null:Search.Length>0?"Совпадений нет":"Логи пусты";
    /// <summary>
    /// An empty service gives "services.log"; service "api" gives "api.log".
    /// </summary>
    public string FileName=>(Service.Length==0?"services":Service)+".log";
    /// <summary>
    /// Text is cleared so the old service's lines are not shown under the new name while the read
    /// runs.
    /// </summary>
    public async Task SelectServiceAsync(string service){if(service==Service)return;Service=service;Text=null;await LoadAsync();}
    /// <summary>
    /// Unlike a service change, the current Text stays visible until the new tail arrives.
    /// </summary>
    public async Task SelectTailAsync(int tail){if(tail==Tail)return;Tail=tail;await LoadAsync();}
    public async Task LoadAsync()
    {
        // A call made while a read is running returns at once. That read repeats itself if the
        // service or tail changed while it ran.
        if(IsLoading)return;IsLoading=true;
        try{
            string requested;int requestedTail;string? loaded;
            // An empty service is sent as null. Example: a read for "api" is running and
            // SelectServiceAsync("db") sets Service; that call's LoadAsync returns at once, and
            // this loop sees "db" differ from "api" and reads again.
            do{requested=Service;requestedTail=Tail;loaded=await hub.Services.Code.ServiceLogsAsync(WorkspaceId,requested.Length==0?null:requested,requestedTail);}
            while(requested!=Service||requestedTail!=Tail);
            // Error clears only on success; a failed read keeps the previous Text.
            Text=loaded;Error=null;}
        catch(Exception error) when(error is not OperationCanceledException){Error=ProjectsFailures.FailureText(error,"Не удалось прочитать логи");}
        finally{IsLoading=false;}
    }
    /// <summary>
    /// Exception-free polling: a cancelled token lets the in-flight read finish before
    /// the task ends, so no OperationCanceledException escapes to a faulted background task.
    /// </summary>
    public async Task WatchAsync(CancellationToken cancellation)
    {
        while(!cancellation.IsCancellationRequested)
        {
            try{await hub.Environment.Sleep(PollInterval,cancellation);}catch(OperationCanceledException){break;}
            // IsAuto is read on every tick, so switching it takes effect without restarting the
            // loop.
            if(IsAuto)await LoadAsync();
        }
    }
    /// <summary>
    /// Sets state directly with no read; a null text with no error keeps the loading placeholder.
    /// </summary>
    public void Seed(string? text,string? error=null){Text=text;Error=error;}
}

public sealed class WorkspaceServicesModel:ProjectsObservable
{
    public static readonly TimeSpan PollInterval=TimeSpan.FromSeconds(20);
    private readonly ProjectsHub hub;
    /// <summary>
    /// Texts for the success notices; ServiceDetailModel passes project wording here.
    /// </summary>
    private readonly string startedText;
    private readonly string stoppedText;
    private IReadOnlyList<ProjectService> services=Array.Empty<ProjectService>();
    private bool hasLoaded;
    private bool loading;
    private string? error;
    private string composeFile="";
    private bool starting;
    private bool stopping;

    public WorkspaceServicesModel(string workspaceId,ProjectsHub hub,string service="",
        string startedText="Сервисы запущены",string stoppedText="Сервисы остановлены")
    {
        WorkspaceId=workspaceId;this.hub=hub;Root=hub;this.startedText=startedText;this.stoppedText=stoppedText;
        // The log model shares this workspace and starts on the given service.
        Logs=new ServiceLogsModel(workspaceId,hub,service);
    }
    public string WorkspaceId{get;}
    public IReadOnlyList<ProjectService> Services{get=>services;private set=>Change(ref services,value);}
    public bool HasLoaded{get=>hasLoaded;private set=>Change(ref hasLoaded,value);}
    public bool IsLoading{get=>loading;private set=>Change(ref loading,value);}
    public string? Error{get=>error;private set=>Change(ref error,value);}
    public string ComposeFile{get=>composeFile;set=>Change(ref composeFile,value);}
    public bool IsStarting{get=>starting;private set=>Change(ref starting,value);}
    public bool IsStopping{get=>stopping;private set=>Change(ref stopping,value);}
    public ServiceLogsModel Logs{get;}
    public bool IsBusy=>IsStarting||IsStopping;
    /// <summary>
    /// Compares State to "running" exactly.
    /// </summary>
    public bool IsAnyRunning=>Services.Any(service=>service.State=="running");
    public IReadOnlyList<string> ServiceNames
    {
        // Builds a new list on every read.
        get{var names=new List<string>();names.AddRange(Services.Select(service=>service.Service));return names;}
    }

    public async Task LoadAsync()
    {
        // An overlapping call is dropped, with no repeat as the log model does.
        if(IsLoading)return;IsLoading=true;
        try
        {
            var loaded=await hub.Services.Code.ServicesAsync(WorkspaceId);
            // HasLoaded is set only on success; a failure keeps the previous Services and sets
            // Error.
            Services=loaded;Error=null;HasLoaded=true;
        }
        catch(Exception failure) when(failure is not OperationCanceledException){Error=ProjectsFailures.FailureText(failure,"Не удалось получить состояние сервисов");}
        finally{IsLoading=false;}
    }
    /// <summary>
    /// Exception-free polling: see <see cref="ServiceLogsModel.WatchAsync"/>. A start or
    /// stop in flight owns the state, so the poll skips that tick instead of racing it.
    /// </summary>
    public async Task WatchAsync(CancellationToken cancellation)
    {
        while(!cancellation.IsCancellationRequested)
        {
            try{await hub.Environment.Sleep(PollInterval,cancellation);}catch(OperationCanceledException){break;}
            if(!IsBusy)await LoadAsync();
        }
    }
    public async Task StartAsync()
    {
        // IsBusy makes start and stop mutually exclusive; a call made while either runs returns
        // without doing anything.
        if(IsBusy)return;IsStarting=true;
        try
        {
            // A blank or whitespace-only compose file is sent as null.
            var file=ComposeFile.Trim();
            var loaded=await hub.Services.Code.StartServicesAsync(WorkspaceId,file.Length==0?null:file);
            Services=loaded;Error=null;HasLoaded=true;
            hub.Show(new Notice(startedText,StatusTone.Success));
        }
        catch(Exception failure) when(failure is not OperationCanceledException)
        {hub.Show(new Notice(ProjectsFailures.FailureText(failure,"Не удалось изменить состояние сервисов"),StatusTone.Danger));}
        // The reload runs after both success and failure, and IsStarting clears only after it, so
        // the watch loop skips ticks until the state is fresh. Start failures go to a notice, not
        // to Error.
        try{await ReloadAfterChangeAsync();}finally{IsStarting=false;}
    }
    public async Task StopAsync()
    {
        if(IsBusy)return;IsStopping=true;
        try
        {
            // Stopping returns no list, so the services shown come only from the reload below.
            await hub.Services.Code.StopServicesAsync(WorkspaceId);
            hub.Show(new Notice(stoppedText,StatusTone.Success));
        }
        catch(Exception failure) when(failure is not OperationCanceledException)
        {hub.Show(new Notice(ProjectsFailures.FailureText(failure,"Не удалось изменить состояние сервисов"),StatusTone.Danger));}
        try{await ReloadAfterChangeAsync();}finally{IsStopping=false;}
    }
    private async Task ReloadAfterChangeAsync()
    {
        // When the reload yields null, the current Services and Error are left as they are.
        var reloaded=await Attempt.OrNull(()=>hub.Services.Code.ServicesAsync(WorkspaceId));if(reloaded is null)return;
        Services=reloaded;Error=null;HasLoaded=true;
    }
    /// <summary>
    /// HasLoaded becomes true even when an error is seeded.
    /// </summary>
    public void Seed(IReadOnlyList<ProjectService> services,string? error=null)
    {Services=services;Error=error;HasLoaded=true;}
}

public sealed class ServicesBoardModel:ProjectsObservable
{
    public static readonly TimeSpan PollInterval=TimeSpan.FromSeconds(20);
    private IReadOnlyList<ServiceGroup> groups=Array.Empty<ServiceGroup>();
    private bool hasLoaded;
    private bool loading;
    private string? loadError;
    private ServiceFilter filter=ServiceFilter.All;
    private string query="";
    /// <summary>
    /// Null means no project filter; any value counts toward HasFilters.
    /// </summary>
    private string? projectKey;

    public ServicesBoardModel(ProjectsHub hub){Hub=hub;Root=hub;}
    public ProjectsHub Hub{get;}
    public IReadOnlyList<ServiceGroup> Groups{get=>groups;private set=>Change(ref groups,value);}
    public bool HasLoaded{get=>hasLoaded;private set=>Change(ref hasLoaded,value);}
    public bool IsLoading{get=>loading;private set=>Change(ref loading,value);}
    public string? LoadError{get=>loadError;private set=>Change(ref loadError,value);}
    public ServiceFilter Filter{get=>filter;set=>Change(ref filter,value);}
    public string Query{get=>query;set=>Change(ref query,value);}
    public string? ProjectKey{get=>projectKey;set=>Change(ref projectKey,value);}
    /// <summary>
    /// Recomputed through ServiceRules.Filter on every read.
    /// </summary>
    public IReadOnlyList<ServiceGroup> Filtered=>ServiceRules.Filter(Groups,Filter,Query,ProjectKey);
    /// <summary>
    /// A query of only spaces is not treated as a filter.
    /// </summary>
    public bool HasFilters=>Query.Trim().Length>0||Filter!=ServiceFilter.All||ProjectKey is not null;
    public int FailedCount=>Groups.Count(group=>group.Error is not null);
    /// <summary>
    /// True only during the first load, so later refreshes keep the groups on screen.
    /// </summary>
    public bool IsPending=>IsLoading&&!HasLoaded;
    public void ResetFilters(){Query="";Filter=ServiceFilter.All;ProjectKey=null;}
    /// <summary>
    /// Loads once; RefreshAsync is what forces a reload.
    /// </summary>
    public async Task LoadAsync(){if(HasLoaded)return;await RefreshAsync();}
    public async Task RefreshAsync()
    {
        if(IsLoading)return;
        IsLoading=true;
        try
        {
            var code=Hub.Services.Code;
            IReadOnlyList<WorkspaceSummary> summaries;
            // If listing fails after a first load, the old groups and LoadError stay as they were.
            // The return still passes through finally, which clears IsLoading.
            try{summaries=await code.WorkspacesAsync();}
            catch(Exception error) when(error is not OperationCanceledException)
            {if(!HasLoaded)LoadError=ProjectsFailures.FailureText(error,"Повторите загрузку.");return;}
            LoadError=null;
            // Only sandbox workspaces get a group. All groups are built at once with Task.WhenAll,
            // which keeps the summaries' order. The name comes from the hub's project name,
            // falling back to the workspace name.
            var groups=await Task.WhenAll(summaries.Select(summary=>summary.Workspace)
                .Where(workspace=>workspace.IsSandbox)
                .Select(workspace=>Group(workspace,Hub.ProjectName(workspace.ProjectId)??workspace.Name,code)));
            Groups=groups;HasLoaded=true;
        }
        finally{IsLoading=false;}
    }
    /// <summary>
    /// Builds one workspace's group without throwing: the detail replaces Workspace with its
    /// fresher copy, and services are read only when ServicesEnabled. A failure sets that group's
    /// Error and keeps any fields already filled, so one failing workspace never fails the board;
    /// FailedCount counts these groups.
    /// </summary>
    private static async Task<ServiceGroup> Group(Workspace workspace,string projectName,INeurocodeApi code)
    {
        var group=new ServiceGroup(workspace,projectName);
        try
        {
            var detail=await code.WorkspaceAsync(workspace.Id);group=group with{Detail=detail,Workspace=detail.Workspace};
            if(detail.ServicesEnabled)
            {
                group=group with{Services=await code.ServicesAsync(workspace.Id)};
            }
        }
        catch(Exception error) when(error is not OperationCanceledException)
        {group=group with{Error=ProjectsFailures.FailureText(error,"Не удалось получить состояние")};}
        return group;
    }
    /// <summary>
    /// The board's single refresh loop: every tick reloads workspaces and service state.
    /// Exception-free polling with per-workspace failures folded into each group's Error.
    /// </summary>
    public async Task WatchAsync(CancellationToken cancellation)
    {
        while(!cancellation.IsCancellationRequested)
        {
            try{await Hub.Environment.Sleep(PollInterval,cancellation);}catch(OperationCanceledException){break;}
            // RefreshAsync's IsLoading guard drops a tick that overlaps a slow refresh.
            await RefreshAsync();
        }
    }
    public void Seed(IReadOnlyList<ServiceGroup> groups,string? loadError=null)
    {Groups=groups;LoadError=loadError;HasLoaded=true;}
}

public sealed class ServiceDetailModel:ProjectsObservable
{
    public ProjectsHub Hub{get;}
    public ServiceGroup Group{get=>group;private set=>Change(ref group,value);}
    public string? ServiceName{get;}
    public ServiceDetailTab Tab{get=>tab;set=>Change(ref tab,value);}
    public WorkspaceServicesModel Services{get;}

    public ServiceDetailModel(ServiceGroup group,string? serviceName,ProjectsHub hub)
    {
        Group=group;ServiceName=serviceName;Hub=hub;Root=hub;
        // An empty service name is passed when none is given.
        Services=new WorkspaceServicesModel(group.Workspace.Id,hub,serviceName??"","Сервисы проекта запущены","Сервисы проекта остановлены");
        // Seeding marks HasLoaded, so IsServiceMissing can already report a missing name before
        // any reload.
        Services.Seed(group.Services);
    }
    public Workspace Workspace=>Group.Workspace;
    public bool IsSupported=>Group.ServicesEnabled;
    /// <summary>
    /// Looks the name up exactly in the live service list, which start, stop and reloads can
    /// replace.
    /// </summary>
    public ProjectService? Service=>ServiceName is null?null:Services.Services.FirstOrDefault(service=>service.Service==ServiceName);
    public bool IsServiceMissing=>ServiceName is not null&&Service is null&&Services.HasLoaded;
    public string Title=>Service?.Service??ServiceName??"Запуск проекта";
    /// <summary>
    /// With no runner, no matching service and workspace "w", this gives "Рабочая машина · w".
    /// </summary>
    public string Subtitle=>(Group.Detail?.Runner?.Name??"Рабочая машина")+" · "+(Service?.Name??Workspace.Name);
    private ServiceGroup group;
    private ServiceDetailTab tab;

    public async Task RefreshAsync()
    {
        // A failed read leaves Group unchanged.
        var detail=await Attempt.OrNull(()=>Hub.Services.Code.WorkspaceAsync(Workspace.Id));
        if(detail is not null)Group=Group with{Detail=detail,Workspace=detail.Workspace};
        // Checked after the update above, so support comes from the newest detail.
        if(IsSupported)await Services.LoadAsync();
    }
    /// <summary>
    /// Opens the workspace on its Chats tab.
    /// </summary>
    public void OpenProject(){Hub.OpenWorkspace(Workspace.Id,WorkspaceTab.Chats);}
}
