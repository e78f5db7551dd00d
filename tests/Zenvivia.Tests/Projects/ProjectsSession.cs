using Zenvivia.Core;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Projects;

namespace Zenvivia.Tests.Projects;

/// <summary>The stand-in started in-process and the Projects services over a signed-in client.</summary>
internal sealed class ProjectsSession : IAsyncDisposable
{
    private readonly HttpClientTransport transport = new();
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    private ProjectsSession(StubServerFixture stub) => Stub = stub;

    public StubServerFixture Stub { get; }

    public ProjectsServices Services { get; private set; } = null!;

    public static async Task<ProjectsSession> StartAsync()
    {
        var session = new ProjectsSession(await StubServerFixture.StartAsync());
        var server = ServerAddress.FromUserInput(session.Stub.Address)!;
        var auth = await session.Stub.SignInAsync(server, session.transport, session.folder);
        session.Services = ProjectsServices.Over(new ApiClient(server, auth, session.transport));
        return session;
    }

    /// <summary>The section's model over the session, its waits lasting a millisecond (or, for views that start
    /// their polling, never ending).</summary>
    public ProjectsModel Model(bool waitsForever = false) => new(Services, new ModelEnvironment
    {
        Sleep = (_, cancellation) => Task.Delay(waitsForever ? Timeout.Infinite : 1, cancellation),
    });

    /// <summary>A chat of the stand-in user in the chat area, linked to a project and/or a workspace.</summary>
    public void AddChat(string id, string title, string? project, string? workspace, long updated = 1_800_000_000)
    {
        var state = Stub.State;
        lock (state.Gate)
        {
            var chat = state.Chat.Open(id, (string?)state.User["id"]);
            chat.Title = title;
            chat.UpdatedAt = updated;
            state.Projects.Link(id, project, workspace);
        }
    }

    /// <summary>Waits for work a model started without awaiting it.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 200 && !condition(); attempt++) await Task.Delay(25);
        Xunit.Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        transport.Dispose();
        await Stub.DisposeAsync();
        Directory.Delete(folder, true);
    }
}
