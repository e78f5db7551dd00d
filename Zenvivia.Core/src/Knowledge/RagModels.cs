namespace Zenvivia.Core.Knowledge;

/// <summary>A collection (or a folder, when <see cref="Kind"/> is not <see cref="RagCollectionKind.Leaf"/>).</summary>
public sealed record RagCollection(string Id, string Name)
{
    public string Description { get; init; } = "";
    public string Scope { get; init; } = "personal";
    public string? TeamId { get; init; }
    public string? ParentId { get; init; }
    /// <summary>Folder ids from the root down; lets you draw the tree without having to walk it.</summary>
    public string? Path { get; init; }

    /// <summary>Whether this is a folder or a collection that holds documents. The API marks folders
    /// with <c>kind</c> = <c>folder</c>.</summary>
    public RagCollectionKind Kind { get; init; } = RagCollectionKind.Leaf;

    /// <summary>Defaults to <see cref="RagCapabilities.Full"/>.</summary>
    public RagCapabilities Capabilities { get; init; } = RagCapabilities.Full;

    /// <summary>True when you can read it but not write or change it.</summary>
    public bool IsReadOnly => Capabilities is { Read: true, Contribute: false, Manage: false };

    /// <summary>
    /// Returns null when the id is missing or blank so callers can skip the entry. Any kind other
    /// than "folder", including none, counts as Leaf.
    /// </summary>
    internal static RagCollection? FromJson(System.Text.Json.Nodes.JsonNode? json)
    {
        if (Chat.JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        // When caps is absent, each flag falls back on its own default. That makes the collection
        // read-only, not Full as the property initializer would be.
        var caps = Json.At(json, "caps");
        return new RagCollection(id, Json.Str(Json.At(json, "name")) ?? "")
        {
            Description = Json.Str(Json.At(json, "description")) ?? "",
            Scope = Chat.JsonReading.NonBlank(Json.At(json, "scope")) ?? "personal",
            TeamId = Chat.JsonReading.NonBlank(Json.At(json, "team_id")),
            ParentId = Chat.JsonReading.NonBlank(Json.At(json, "parent_id")),
            Path = Chat.JsonReading.NonBlank(Json.At(json, "path")),
            Kind = Json.Str(Json.At(json, "kind")) == "folder"
                ? RagCollectionKind.Folder : RagCollectionKind.Leaf,
            Capabilities = new RagCapabilities(
                Json.Bool(Json.At(caps, "read")) ?? true,
                Json.Bool(Json.At(caps, "contribute")) ?? false,
                Json.Bool(Json.At(caps, "manage")) ?? false),
        };
    }
}

/// <summary>A document inside a collection.</summary>
public sealed record RagDocument(string Id, string CollectionId, string Name)
{
    /// <summary>The extension, MIME type, or format advertised by the RAG API / search result.</summary>
    public string? FormatHint { get; init; }
    public long? Size { get; init; }
    /// <summary>The file name nested inside <c>metadata</c>.</summary>
    public string? MetadataName { get; init; }

    /// <summary>
    /// An empty name falls back to the id.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : Id;
    /// <summary>The extension derived from the display name and the format hint.</summary>
    public string FileExtension => FileFormat.FileExtension(DisplayName, FormatHint);

    /// <summary>
    /// fallbackCollectionId is used when the reply has no collection_id. If both are missing,
    /// CollectionId is empty.
    /// </summary>
    internal static RagDocument? FromJson(System.Text.Json.Nodes.JsonNode? json, string? fallbackCollectionId)
    {
        if (Chat.JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        var meta = Json.At(json, "metadata");
        return new RagDocument(id,
            Chat.JsonReading.NonBlank(Json.At(json, "collection_id")) ?? fallbackCollectionId ?? "",
            Json.Str(Json.At(json, "name")) ?? "")
        {
            // The first non-blank candidate wins. Top-level fields are checked before those nested
            // in metadata, and an extension before a MIME type.
            FormatHint = Text(Json.At(json, "file_extension"))
                ?? Text(Json.At(json, "extension"))
                ?? Text(Json.At(meta, "file_extension"))
                ?? Text(Json.At(meta, "extension"))
                ?? Text(Json.At(meta, "format"))
                ?? Text(Json.At(meta, "content_type"))
                ?? Text(Json.At(meta, "mime_type")),
            Size = Number(Json.At(json, "file_size"))
                ?? Number(Json.At(json, "size"))
                ?? Number(Json.At(meta, "file_size"))
                ?? Number(Json.At(meta, "size")),
            MetadataName = Text(Json.At(meta, "file_name")) ?? Text(Json.At(meta, "filename")),
        };
    }

    /// <summary>
    /// Blank text gives null, so the next candidate in a fallback chain is tried.
    /// </summary>
    private static string? Text(System.Text.Json.Nodes.JsonNode? value)
        => Chat.JsonReading.NonBlank(value)?.Trim();

    private static long? Number(System.Text.Json.Nodes.JsonNode? value)
    {
        var number = Chat.JsonReading.Finite(value);
        // A size sent as a string such as "2048" or "1.5e3" is parsed with the invariant culture.
        // Text that parses to infinity is still rejected by IsFinite.
        if (number is null && Chat.JsonReading.NonBlank(value) is { } text
            && double.TryParse(text.Trim(' ', '\t'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            && double.IsFinite(parsed))
        {
            number = parsed;
        }
        // The 9e18 bound keeps the cast inside the long range (about 9.22e18), so larger or NaN
        // values give null instead of overflowing. Fractions are truncated toward zero, so 1536.9
        // becomes 1536.
        return number is { } real && Math.Abs(real) < 9e18 ? (long)real : null;
    }
}

/// <summary>The document id the API gave back for an upload.</summary>
public sealed record RagUploadReceipt(string DocumentId, string CollectionId)
{
    /// <summary>
    /// Both ids are required; if either is missing or blank, there is no receipt.
    /// </summary>
    internal static RagUploadReceipt? FromJson(System.Text.Json.Nodes.JsonNode? json)
        => Chat.JsonReading.NonBlank(Json.At(json, "document_id")) is { } doc
           && Chat.JsonReading.NonBlank(Json.At(json, "collection_id")) is { } col
            ? new RagUploadReceipt(doc, col)
            : null;
}

/// <summary>One semantic-search match.</summary>
public sealed record RagSearchHit(string? DocumentId = null, string? CollectionId = null)
{
    /// <summary>
    /// Always returns a hit, even when both ids are absent.
    /// </summary>
    internal static RagSearchHit FromJson(System.Text.Json.Nodes.JsonNode? json)
        => new(Chat.JsonReading.NonBlank(Json.At(json, "document_id")),
            Chat.JsonReading.NonBlank(Json.At(json, "collection_id")));
}

/// <summary>One folder in the tree, with its children already arranged.</summary>
public sealed record RagTreeNode(RagCollection Collection)
{
    private readonly Chat.ValueList<RagTreeNode> children = Chat.ValueList.Create<RagTreeNode>([]);

    public IReadOnlyList<RagTreeNode> Children
    {
        get => children;
        init => children = Chat.ValueList.From<RagTreeNode>(value);
    }

    public string Id => Collection.Id;
}

/// <summary>A collection with how deep it sits in the tree, for indenting rows.</summary>
public sealed record RagFlatNode(RagCollection Collection, int Depth)
{
    public string Id => Collection.Id;
}
