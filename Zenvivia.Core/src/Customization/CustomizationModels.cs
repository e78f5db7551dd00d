using System.Linq;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Customization;

/// <summary>One MCP tool the server exposes. The name is its wire identity.</summary>
public sealed record IntegrationTool(string Name)
{
    /// <summary>
    /// Ids come from names, so two tools with the same name share an id.
    /// </summary>
    public string Id => Name;
    public string? OriginalName { get; init; }
    public string? Title { get; init; }
    public string? DisplayName { get; init; }
    public string Description { get; init; } = "";
    public bool? IsReadOnly { get; init; }
    public string? AnnotationTitle { get; init; }

    /// <summary>The identity the server knows the tool by: the trimmed original name, or the current name when there is none.</summary>
    public string ServerName => OriginalName?.Trim() ?? Name;

    public static IntegrationTool? FromJson(JsonNode? json)
    {
        // A tool without a non-blank name has no wire identity, so it yields null instead of a
        // record.
        var name = JsonSupport.NonBlank(Json.At(json, "name"));
        if (name is null) return null;
        return new IntegrationTool(name)
        {
            OriginalName = JsonSupport.NonBlank(Json.At(json, "originalName")),
            Title = JsonSupport.NonBlank(Json.At(json, "title")),
            DisplayName = JsonSupport.NonBlank(Json.At(json, "displayName")),
            Description = Json.Str(Json.At(json, "description")) ?? "",
            IsReadOnly = Json.Bool(Json.At(Json.At(json, "annotations"), "readOnlyHint")),
            AnnotationTitle = JsonSupport.NonBlank(Json.At(Json.At(json, "annotations"), "title")),
        };
    }
}

/// <summary>What the live verification reported for an integration.</summary>
public sealed record IntegrationVerification(string Status, string Detail = "")
{
    private readonly IReadOnlyList<IntegrationTool> tools = Values.Empty<IntegrationTool>();

    /// <summary>The exact status the card reads as connected; anything else, including <c>checking</c>, is not.</summary>
    public bool IsConnected => Status == "connected";

    public IReadOnlyList<IntegrationTool> Tools
    {
        get => tools;
        init => tools = Values.List(value);
    }

    public static IntegrationVerification FromJson(JsonNode? json) => new(
        Json.Str(Json.At(json, "status")) ?? "", Json.Str(Json.At(json, "detail")) ?? "")
    {
        // Tools that fail to parse are dropped one by one, so one bad entry does not void the
        // whole verification.
        Tools = Json.Arr(Json.At(json, "tools")).Select(IntegrationTool.FromJson).OfType<IntegrationTool>().ToList(),
    };
}

/// <summary>What the profile's capabilities let this integration's card do.</summary>
public sealed record IntegrationActions
{
    private readonly IReadOnlyList<string> editableSecretFields = Array.Empty<string>();

    public bool CanRename { get; init; }
    public bool CanToggle { get; init; }
    public bool CanDelete { get; init; }
    public bool CanVerify { get; init; }

    public IReadOnlyList<string> EditableSecretFields
    {
        get => editableSecretFields;
        init => editableSecretFields = Values.List(value);
    }

    /// <summary>The secret-edit affordance is offered for any service with at least one editable field.</summary>
    public bool CanEditSecret => EditableSecretFields.Count > 0;
}

/// <summary>One profile-root category to inspect, or why it was skipped.</summary>
public sealed record IntegrationSection<T>(bool IsAvailable, string? Reason, IReadOnlyList<T> Items)
{
    /// <summary>
    /// A with-expression that sets Items assigns it directly, bypassing Values.List.
    /// </summary>
    public IReadOnlyList<T> Items { get; init; } = Values.List(Items);
}

/// <summary>One agent the inventory reported.</summary>
public sealed record IntegrationAgent(string Id, string Name, bool IsExplicit);

/// <summary>One skill inside an agent that owns one.</summary>
public sealed record IntegrationSkill(string Id, string Name);

/// <summary>The local MCP relay a client connects through.</summary>
public sealed record IntegrationConnector(string Package, string? PinnedVersion);
