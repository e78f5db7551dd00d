/*
 * Holds in-memory sample data for knowledge bases, files, in-progress uploads, personal and
 * organization collection trees with their documents, access candidates, grants, a session user
 * and feature permissions, and serves it through Backend, which implements the four knowledge
 * service interfaces over that data. Services wraps a fresh Backend into KnowledgeServices. Reads
 * return the shared static lists. Create, update, move and upload calls build new objects with
 * fresh ids but never add them to those lists, and deletes, grants and revokes finish without
 * changing anything, so later reads always show the same data.
 */
using Zenvivia.Core;
using Zenvivia.Core.Knowledge;

namespace Zenvivia.UI.Knowledge;

/// <summary>Данные демо-режима: база знаний и хранилище, общие для обоих разделов.</summary>
internal static class KnowledgeDemo
{
    /// <summary>
    /// Shared content type for the .docx entries in Files, so the long MIME string is written once.
    /// </summary>
    private const string Docx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    /// <summary>
    /// Counts whole days of 86400 seconds back from one fixed Unix-seconds moment, so the demo
    /// dates stay the same on every run. Day(0) is that moment and Day(6) is 6 × 86400 = 518400
    /// seconds earlier.
    /// </summary>
    private static DateTimeOffset Day(int offset) => DateTimeOffset.FromUnixTimeSeconds(1795521600 - offset * 86400);

    /// <summary>
    /// One instance with the first flag set and the other two cleared, shared by the "company" and
    /// "policies" collections; "marketing" gets its own instance with the second flag also set.
    /// </summary>
    private static readonly RagCapabilities ReadOnly = new(true, false, false);

    /// <summary>
    /// Built once and shared by every Backend. "kb-hr" sets only CreatedAt, and the FileIds of
    /// "kb-support" hold twelve entries, all "f".
    /// </summary>
    public static IReadOnlyList<KnowledgeBase> Bases { get; } =
    [
        new KnowledgeBase("kb-sales", "Регламенты отдела продаж")
        {
            Description = "Этапы сделки, работа с возражениями и требования к заполнению CRM",
            FileIds = ["f1", "f2", "f3", "f4"],
            CreatedAt = Day(0),
        },
        new KnowledgeBase("kb-legal", "Шаблоны договоров")
        {
            Description = "Типовые договоры поставки и оказания услуг, согласованные юристами",
            FileIds = ["f5", "f6"],
            CreatedAt = Day(6),
        },
        new KnowledgeBase("kb-hr", "Адаптация сотрудников") { CreatedAt = Day(19) },
        new KnowledgeBase("kb-support", "База ответов поддержки")
        {
            Description = "Частые вопросы клиентов и проверенные ответы на них",
            FileIds = new List<string>(Enumerable.Repeat("f", 12)),
            CreatedAt = Day(41),
        },
    ];

    /// <summary>
    /// DetailsAsync returns this one list for every knowledge base, whatever its FileIds say.
    /// </summary>
    public static IReadOnlyList<KnowledgeFile> Files { get; } =
    [
        new("98493045-ec06-4676-a8b9-b71ccb7f483d", "Регламент работы с клиентами.docx")
        {
            Size = 248_320,
            ContentType = Docx,
            UploadedAt = Day(0),
        },
        new("5d0c1b7e-3f0a-4a5e-9a44-0f6f0c0f7d21", "Этапы сделки.txt")
        {
            Size = 6_840,
            ContentType = "text/plain",
            UploadedAt = Day(2),
        },
        new("c41e9f52-7a80-4d7c-bb1c-2f5a8d3e6b90", "Скрипт первого звонка.docx")
        {
            Size = 1_572_864,
            ContentType = Docx,
            UploadedAt = Day(5),
        },
        // Без расширения и без имени — типичный забытый файл, по которому ничего не скажешь.
        new("0a7d6c1e-88f2-4c57-8e0b-6c2c8f3b1a44", "0a7d6c1e-88f2-4c57-8e0b-6c2c8f3b1a44"),
    ];

    /// <summary>
    /// Unlike the other data members this property has an expression body, so each read builds a
    /// new list with new upload objects instead of returning one shared instance.
    /// </summary>
    public static IReadOnlyList<KnowledgeUpload> Uploads =>
    [
        new("Работа с возражениями.docx", KnowledgeUploadStage.Indexing),
        new("Прайс-лист 2026.docx", KnowledgeUploadStage.Failed, "Сервер не смог обработать файл. Повторите попытку позже."),
    ];

    /// <summary>
    /// A flat list that forms a tree through ParentId, with Path repeating the chain of ids. For
    /// example, supply → contracts → work gives "/work/contracts/supply". Entries without ParentId
    /// ("work", "notes", "meetings") are roots. Kind is set to Folder only on some entries; the
    /// rest keep the record's default.
    /// </summary>
    public static IReadOnlyList<RagCollection> PersonalCollections { get; } =
    [
        new("work", "Рабочие материалы")
        {
            Description = "Регламенты и договоры для ответов о правилах работы с клиентами",
            Path = "/work", Kind = RagCollectionKind.Folder,
        },
        new("rules", "Регламенты") { ParentId = "work", Path = "/work/rules" },
        new("contracts", "Договоры") { ParentId = "work", Path = "/work/contracts", Kind = RagCollectionKind.Folder },
        new("supply", "Поставка") { ParentId = "contracts", Path = "/work/contracts/supply" },
        new("notes", "Личные заметки") { Path = "/notes" },
        new("meetings", "Транскрипты встреч") { Path = "/meetings", Kind = RagCollectionKind.Folder },
        new("m-24", "2026-11-24") { ParentId = "meetings", Path = "/meetings/m-24" },
        new("m-17", "2026-11-17") { ParentId = "meetings", Path = "/meetings/m-17" },
    ];

    /// <summary>
    /// Keyed by collection id, and each document's second argument repeats its key. "notes" maps to
    /// an empty list, while "work", "contracts" and "meetings" have no entry at all; DocumentsAsync
    /// turns both cases into an empty result.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<RagDocument>> PersonalDocuments { get; } =
        new Dictionary<string, IReadOnlyList<RagDocument>>
        {
            ["rules"] =
            [
                new("d1", "rules", "Регламент отдела продаж.pdf") { Size = 1_258_291 },
                new("d2", "rules", "Заполнение CRM.docx") { Size = 84_480 },
                new("d3", "rules", "Скидки и согласования.xlsx") { Size = 31_744 },
            ],
            ["supply"] =
            [
                new("d4", "supply", "Договор поставки, типовой.docx") { Size = 92_160 },
            ],
            ["notes"] = [],
            ["m-24"] =
            [
                new("d5", "m-24", "Планёрка отдела продаж.md") { Size = 12_288 },
            ],
            ["m-17"] =
            [
                new("d6", "m-17", "Встреча с подрядчиком.md") { Size = 9_216 },
                new("d7", "m-17", "Итоги спринта.md") { Size = 15_360 },
            ],
        };

    /// <summary>
    /// Every entry has the scope "team" and the team id "all", and "policies" and "marketing" hang
    /// under the "company" root through ParentId.
    /// </summary>
    public static IReadOnlyList<RagCollection> OrganizationCollections { get; } =
    [
        new("company", "Общая база компании")
        {
            Description = "Документы, доступные всем сотрудникам",
            Scope = "team",
            TeamId = "all",
            Path = "/company",
            Kind = RagCollectionKind.Folder,
            Capabilities = ReadOnly,
        },
        new("policies", "Политики и положения")
        {
            Scope = "team",
            TeamId = "all",
            ParentId = "company",
            Path = "/company/policies",
            Capabilities = ReadOnly,
        },
        new("marketing", "Маркетинг")
        {
            Scope = "team",
            TeamId = "all",
            ParentId = "company",
            Path = "/company/marketing",
            Capabilities = new RagCapabilities(true, true, false),
        },
    ];

    /// <summary>
    /// Consulted by DocumentsAsync only when PersonalDocuments has no entry for the id, so a key
    /// present in both dictionaries would resolve to the personal list.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<RagDocument>> OrganizationDocuments { get; } =
        new Dictionary<string, IReadOnlyList<RagDocument>>
        {
            ["policies"] =
            [
                new("o1", "policies", "Положение о коммерческой тайне.pdf") { Size = 734_003 },
                new("o2", "policies", "Правила внутреннего распорядка.pdf") { Size = 512_000 },
            ],
            ["marketing"] =
            [
                new("o3", "marketing", "Бренд-бук.pptx") { Size = 8_912_896 },
            ],
        };

    /// <summary>
    /// Users point to teams through TeamIds, whose values are the ids in Companies; one user has an
    /// empty TeamIds list.
    /// </summary>
    public static RagAccessCandidates Candidates { get; } = new()
    {
        Users =
        [
            new RagAccessCandidate("u1", "Анна Орлова") { Email = "a.orlova@dalnetra.example", TeamIds = ["t1"] },
            new RagAccessCandidate("u2", "Борис Никитин") { Email = "b.nikitin@dalnetra.example", TeamIds = ["t1"] },
            new RagAccessCandidate("u3", "Вера Соколова") { Email = "v.sokolova@dalnetra.example", TeamIds = ["t2"] },
            new RagAccessCandidate("u4", "Глеб Тарасов") { Email = "g.tarasov@dalnetra.example", TeamIds = [] },
            new RagAccessCandidate("u5", "Дарья Лебедева") { Email = "d.lebedeva@dalnetra.example", TeamIds = ["t2"] },
        ],
        Companies =
        [
            new RagAccessCandidate("t1", "Отдел продаж"),
            new RagAccessCandidate("t2", "Юридический отдел"),
        ],
    };

    /// <summary>
    /// The subject ids and names match entries in Candidates. AccessAsync attaches this same list
    /// to every collection id.
    /// </summary>
    public static IReadOnlyList<RagGrant> Grants { get; } =
    [
        new(RagSubjectType.User, "u3", "Вера Соколова", RagGrantLevel.Editor),
        new(RagSubjectType.Company, "t1", "Отдел продаж", RagGrantLevel.Reader),
    ];

    /// <summary>
    /// The user carries the role "master_admin" and an organization, and CurrentUserAsync returns
    /// this one instance.
    /// </summary>
    public static SessionUser User { get; } = new("me", "me@dalnetra.example", "Мария Климова")
    {
        Role = "master_admin",
        Organization = new Organization("org", "DALNETRA", "DALNETRA"),
    };

    /// <summary>
    /// Only "rag.create" is set, and it is allowed; any other permission key is absent from the
    /// dictionary.
    /// </summary>
    public static FeatureAccess Access { get; } = new()
    {
        Permissions = new Dictionary<string, FeatureDecision>
        {
            ["rag.create"] = new(true),
        },
    };

    /// <summary>Хранилище демо-режима поверх данных в памяти.</summary>
    public static KnowledgeServices Services
    {
        get
        {
            // Each read of Services makes a new Backend and passes that single instance in all
            // four slots. Backend keeps no per-instance data, so separate reads behave the same.
            var backend = new Backend();
            return new KnowledgeServices(backend, backend, backend, backend);
        }
    }

    /// <summary>Память вместо сети: ответы берутся из демо-данных этого класса.</summary>
    internal sealed class Backend :
        IKnowledgeBasesService, IKnowledgeFilesService, IRagCollectionsService, IKnowledgeAccount
    {
        /// <summary>
        /// Guid.ToString() with no format gives the 36-character hyphenated form, so every created
        /// base, file, collection and upload receipt gets a distinct id.
        /// </summary>
        private static string NewId() => Guid.NewGuid().ToString();

        public Task<IReadOnlyList<KnowledgeBase>> ListAsync(CancellationToken cancellation = default) =>
            Task.FromResult(Bases);

        /// <summary>
        /// The new base is returned to the caller but not added to Bases, so a following ListAsync
        /// does not include it.
        /// </summary>
        public Task<KnowledgeBase> CreateAsync(string name, string? description, CancellationToken cancellation = default) =>
            Task.FromResult(new KnowledgeBase(NewId(), name) { Description = description });

        /// <summary>
        /// An unknown id falls back to the first base instead of failing, so Bases must stay
        /// non-empty. For example, "kb-missing" yields the details of "kb-sales" together with all
        /// of Files.
        /// </summary>
        public Task<KnowledgeBaseDetails> DetailsAsync(string baseId, CancellationToken cancellation = default) =>
            Task.FromResult(new KnowledgeBaseDetails(Bases.FirstOrDefault(item => item.Id == baseId) ?? Bases[0], Files));

        /// <summary>
        /// The three DeleteAsync methods share the parameter list (string, CancellationToken), so
        /// each is implemented explicitly to keep the three interface members apart.
        /// </summary>
        Task IKnowledgeBasesService.DeleteAsync(string baseId, CancellationToken cancellation) => Task.CompletedTask;

        /// <summary>
        /// fileId is ignored here and in RemoveFileAsync; both return the unchanged details of the
        /// base.
        /// </summary>
        public Task<KnowledgeBaseDetails> AddFileAsync(string baseId, string fileId, CancellationToken cancellation = default) =>
            DetailsAsync(baseId, cancellation);

        public Task<KnowledgeBaseDetails> RemoveFileAsync(string baseId, string fileId, CancellationToken cancellation = default) =>
            DetailsAsync(baseId, cancellation);

        /// <summary>
        /// Only the file's Name is read; the result pairs it with a fresh id.
        /// </summary>
        public Task<UploadedKnowledgeFile> UploadAsync(LocalFile file, CancellationToken cancellation = default) =>
            Task.FromResult(new UploadedKnowledgeFile(NewId(), file.Name));

        /// <summary>
        /// Every file reads back as zero bytes.
        /// </summary>
        public Task<byte[]> ContentAsync(string fileId, CancellationToken cancellation = default) =>
            Task.FromResult(Array.Empty<byte>());

        Task IKnowledgeFilesService.DeleteAsync(string fileId, CancellationToken cancellation) => Task.CompletedTask;

        /// <summary>
        /// Any contour other than Personal gets the organization tree.
        /// </summary>
        public Task<IReadOnlyList<RagCollection>> ListAsync(RagContour contour, CancellationToken cancellation = default) =>
            Task.FromResult(contour == RagContour.Personal ? PersonalCollections : OrganizationCollections);

        /// <summary>
        /// scope and teamId are accepted but not stored; only name, description and parentId reach
        /// the new collection.
        /// </summary>
        public Task<RagCollection> CreateAsync(string name, string? description, string scope, string? teamId, string? parentId, CancellationToken cancellation = default) =>
            Task.FromResult(new RagCollection(NewId(), name) { Description = description, ParentId = parentId });

        /// <summary>
        /// A null description becomes an empty string, and the result holds only the id, name and
        /// description, not the stored entry's other fields.
        /// </summary>
        public Task<RagCollection> UpdateAsync(string collectionId, string name, string? description, CancellationToken cancellation = default) =>
            Task.FromResult(new RagCollection(collectionId, name ?? "") { Description = description ?? "" });

        /// <summary>
        /// The returned collection has an empty name and only the new ParentId; the stored tree
        /// keeps its old parent.
        /// </summary>
        public Task<RagCollection> MoveAsync(string collectionId, string? newParentId, CancellationToken cancellation = default) =>
            Task.FromResult(new RagCollection(collectionId, "") { ParentId = newParentId });

        Task IRagCollectionsService.DeleteAsync(string collectionId, CancellationToken cancellation) => Task.CompletedTask;

        /// <summary>
        /// For example, "policies" misses the personal dictionary and returns its two organization
        /// documents, while "work" misses both and returns an empty list.
        /// </summary>
        public Task<IReadOnlyList<RagDocument>> DocumentsAsync(string collectionId, CancellationToken cancellation = default) =>
            Task.FromResult<IReadOnlyList<RagDocument>>(
                PersonalDocuments.GetValueOrDefault(collectionId) ??
                OrganizationDocuments.GetValueOrDefault(collectionId) ?? []);

        public Task<RagUploadReceipt> UploadDocumentAsync(string collectionId, LocalFile file, CancellationToken cancellation = default) =>
            Task.FromResult(new RagUploadReceipt(NewId(), collectionId));

        public Task DeleteDocumentAsync(string collectionId, string documentId, CancellationToken cancellation = default) => Task.CompletedTask;

        /// <summary>
        /// Search finds nothing for any query, collection set or limit.
        /// </summary>
        public Task<IReadOnlyList<RagSearchHit>> SearchAsync(string query, IReadOnlyList<string> collectionIds, int limit, CancellationToken cancellation = default) =>
            Task.FromResult<IReadOnlyList<RagSearchHit>>([]);

        public Task<RagFolderAccess> AccessAsync(string collectionId, CancellationToken cancellation = default) =>
            Task.FromResult(new RagFolderAccess(collectionId) { Grants = Grants });

        public Task<RagAccessCandidates> AccessCandidatesAsync(string collectionId, CancellationToken cancellation = default) =>
            Task.FromResult(Candidates);

        /// <summary>
        /// changes here, and the subject in RevokeAsync, are ignored; both return what AccessAsync
        /// would return for the id.
        /// </summary>
        public Task<RagFolderAccess> GrantAsync(string collectionId, IReadOnlyList<RagGrantChange> changes, CancellationToken cancellation = default) =>
            AccessAsync(collectionId, cancellation);

        public Task<RagFolderAccess> RevokeAsync(string collectionId, RagSubjectType subjectType, string subjectId, CancellationToken cancellation = default) =>
            AccessAsync(collectionId, cancellation);

        public Task<SessionUser> CurrentUserAsync(CancellationToken cancellation = default) => Task.FromResult(User);

        public Task<FeatureAccess> FeatureAccessAsync(CancellationToken cancellation = default) => Task.FromResult(Access);

        /// <summary>
        /// No feature flags are ever reported as enabled.
        /// </summary>
        public Task<FeatureFlags> FeatureFlagsAsync(CancellationToken cancellation = default) => Task.FromResult(FeatureFlags.None);
    }
}
