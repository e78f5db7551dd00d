namespace Zenvivia.Core.Knowledge;

/// <summary>Набор служб раздела знаний, собранный поверх одного клиента: базы, файлы, коллекции и учётная запись.</summary>
public sealed record KnowledgeServices(IKnowledgeBasesService Bases, IKnowledgeFilesService Files, IRagCollectionsService Collections, IKnowledgeAccount Account)
{
    /// <summary>Собирает все службы раздела знаний поверх одного клиента API.</summary>
    public static KnowledgeServices Over(ApiClient api) =>
        new(new KnowledgeBasesService(api), new KnowledgeFilesService(api), new RagCollectionsService(api),
            new KnowledgeAccount(new AccountService(api)));
}
