using System.Threading;

namespace Zenvivia.Core.Projects;

/// <summary>
/// The Projects surface bundled for injection — все HTTP-клиенты проектов:
///   • проекты — <paramref name="Projects"/>;
///   • файлы контекста — <paramref name="Files"/>;
///   • чаты проекта — <paramref name="Chats"/>;
///   • документы проектной базы знаний — <paramref name="Knowledge"/>;
///   • файлы проекта Neurocode — <paramref name="Code"/>;
///   • выдача доступа проектам — <paramref name="FeatureAccess"/>.
/// Over composes the concrete clients over one <see cref="ApiClient"/>.
/// </summary>
public sealed record ProjectsServices(
    IProjectsApi Projects,
    IProjectFilesApi Files,
    IProjectChatsApi Chats,
    IKnowledgeApi Knowledge,
    INeurocodeApi Code,
    Func<CancellationToken, Task<FeatureAccess>> FeatureAccess)
{
    /// <summary>
    /// All clients share the given ApiClient. FeatureAccess binds FeatureAccessAsync of an
    /// AccountService created here, so that AccountService is reachable only through this delegate.
    /// </summary>
    public static ProjectsServices Over(ApiClient api) =>
        new(
            new ProjectsService(api),
            new ProjectFilesService(api),
            new ProjectChatsService(api),
            new KnowledgeService(api),
            new NeurocodeService(api),
            new AccountService(api).FeatureAccessAsync);
}
