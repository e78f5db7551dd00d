// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): its entry point.
namespace Zenvivia.StubServer;

/// <summary>
/// Builds the stand-in: one <see cref="StubState"/> for every area, and each area's endpoints mapped by
/// its own <c>XxxEndpoints.Map(app, state)</c>.
/// </summary>
public static class StubServer
{
    public static WebApplication Build(string[] args, string? dataFile = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        var state = new StubState(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"))
        {
            TokenLifetime = TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenSeconds", 300)),
        };
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.UseWebSockets();
        AuthEndpoints.Map(app, state);
        AccountEndpoints.Map(app, state);
        FilesEndpoints.Map(app, state);
        ChatEndpoints.Map(app, state);
        DeviceEndpoints.Map(app, state);
        KnowledgeEndpoints.Map(app, state);
        TranscriberEndpoints.Map(app, state);
        CustomizationEndpoints.Map(app, state);
        AgentsEndpoints.Map(app, state);
        ProjectsEndpoints.Map(app, state);
        return app;
    }
}

internal static class Program
{
    private static void Main(string[] args) => StubServer.Build(args).Run();
}
