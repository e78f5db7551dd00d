using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>One chat message. A user message's content may embed inline image data URLs.</summary>
public sealed record TurnMessage(ChatRole Role, string Content)
{
    /// <summary>
    /// Attachment tags come first, then the text, joined by a blank line. Empty text adds no part,
    /// so two tags with "" give "tagA\n\ntagB", and no attachments with "" give "".
    /// </summary>
    public static TurnMessage User(string text, IReadOnlyList<ContentAttachment>? attachments = null) =>
        new(ChatRole.User, string.Join("\n\n", (attachments ?? []).Select(a => a.Tag).Concat(text.Length > 0 ? [text] : [])));
}

/// <summary>
/// A marker that a chat turn was sent while a device had its display off — the device and
/// the reason, which become the turn's <c>device_id</c> / <c>desktop_screen_off</c> metadata.
/// </summary>
public sealed record ScreenOffMark(string DeviceId, ScreenOffReason Reason);

/// <summary>
/// The metadata block of a chat-completion request — the client contract's <c>metadata</c>
/// object. <c>web_search</c> and <c>masking_enabled</c> are always present;
/// <c>excluded_media_models</c> and the desktop flags appear only when set.
/// </summary>
public sealed record TurnMetadata
{
    private readonly ValueList<string> excludedMediaModels = [];

    public bool IsMaskingEnabled { get; init; }
    public bool IsWebSearchEnabled { get; init; }
    public string? ProjectId { get; init; }

    public string? WorkspaceId { get; init; }

    public string? AgentId { get; init; }

    public string? InterruptId { get; init; }

    public IReadOnlyList<string> ExcludedMediaModels
    {
        get => excludedMediaModels;
        init => excludedMediaModels = ValueList.From(value);
    }

    /// <summary>The device a turn was sent from while its display was on.</summary>
    public string? ScreenDeviceId { get; init; }

    /// <summary>The marker for a turn sent while a device's display was off.</summary>
    public ScreenOffMark? ScreenOff { get; init; }

    /// <summary>The device whose plain (unmasked) shell a plain turn used.</summary>
    public string? ShellDeviceId { get; init; }

    /// <summary>The linked Windows folder a shell-everything turn runs in.</summary>
    public string? ShellFolderId { get; init; }

    internal JsonObject ToJson()
    {
        var obj = new JsonObject
        {
            ["web_search"] = IsWebSearchEnabled,
            ["masking_enabled"] = IsMaskingEnabled,
        };
        if (ProjectId is not null) { obj["project_id"] = ProjectId; }
        if (WorkspaceId is not null) { obj["workspace_id"] = WorkspaceId; }
        if (AgentId is not null) { obj["agent_id"] = AgentId; }
        if (InterruptId is not null) { obj["interrupt_id"] = InterruptId; }
        // An empty list omits the key rather than sending an empty array.
        if (ExcludedMediaModels.Count > 0)
        {
            obj["excluded_media_models"] = new JsonArray([.. ExcludedMediaModels.Select(m => (JsonNode)m)]);
        }
        // A screen-on device takes precedence. The off marker is used only when ScreenDeviceId is
        // null, so desktop_screen and desktop_screen_off are never both written.
        if (ScreenDeviceId is not null)
        {
            obj["device_id"] = ScreenDeviceId;
            obj["desktop_screen"] = true;
        }
        else if (ScreenOff is { } mark)
        {
            obj["device_id"] = mark.DeviceId;
            obj["desktop_screen_off"] = mark.Reason.RawValue();
        }
        // Runs after the screen block on purpose. When a shell device is set and there is no
        // workspace, its id overwrites any screen device_id, while desktop_screen or
        // desktop_screen_off stays in the object.
        if (ShellDeviceId is not null && WorkspaceId is null)
        {
            obj["device_id"] = ShellDeviceId;
            obj["desktop_shell"] = true;
            if (ShellFolderId is not null) { obj["desktop_folder"] = ShellFolderId; }
        }
        return obj;
    }
}

/// <summary>
/// A client-initiated chat turn: the conversation, the model to run, and the routing claims
/// that ride in the request body.
/// </summary>
public sealed record TurnRequest(string ChatId, string Model)
{
    private ValueList<TurnMessage> messages = [];

    private ValueList<string> fileIds = [];

    /// <summary>Identifies this turn in the request body.</summary>
    public string RequestId { get; init; } = NewIdentifier();

    public IReadOnlyList<TurnMessage> Messages
    {
        get => messages;
        set => messages = ValueList.From(value);
    }

    public TurnMetadata Metadata { get; set; } = new();

    public IReadOnlyList<string> FileIds
    {
        get => fileIds;
        set => fileIds = ValueList.From(value);
    }

    /// <summary>
    /// Uses the default hyphenated 36-character Guid format.
    /// </summary>
    public static string NewIdentifier() => Guid.NewGuid().ToString();

    /// <summary>
    /// The empty filter, tool, feature and variable containers are always sent. Each file id is
    /// wrapped as an object with an "id" key.
    /// </summary>
    public JsonObject Body() => new()
    {
        ["stream"] = true,
        ["model"] = Model,
        ["messages"] = new JsonArray([.. Messages.Select(m => (JsonNode)new JsonObject
        {
            ["role"] = m.Role.RawValue(),
            ["content"] = m.Content,
        })]),
        ["request_id"] = RequestId,
        ["chat_id"] = ChatId,
        ["filter_ids"] = new JsonArray(),
        ["tool_ids"] = new JsonArray(),
        ["tool_servers"] = new JsonArray(),
        ["features"] = new JsonObject(),
        ["variables"] = new JsonObject(),
        ["metadata"] = Metadata.ToJson(),
        ["files"] = new JsonArray([.. FileIds.Select(id => (JsonNode)new JsonObject { ["id"] = id })]),
        ["file_stop_notices_v1"] = true,
    };
}
