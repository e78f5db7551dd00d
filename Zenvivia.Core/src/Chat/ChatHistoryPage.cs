using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>A page of a chat's history.</summary>
public sealed record ChatHistoryPage(ChatInfo Chat)
{
    private readonly ValueList<StoredMessage> messages = [];

    /// <summary>The page's messages.</summary>
    public IReadOnlyList<StoredMessage> Messages
    {
        get => messages;
        init => messages = ValueList.From(value);
    }

    /// <summary>Whether more pages await.</summary>
    public bool HasMore { get; init; }

    /// <summary>The cursor to follow to the next page, when there is one.</summary>
    public string? NextCursor { get; init; }

    internal static ChatHistoryPage? FromJson(JsonNode? json)
    {
        // The page exists only when the same body yields a ChatInfo; otherwise the whole page,
        // messages included, is dropped.
        var chat = ChatInfo.FromJson(json);

        if (chat is null)
        {
            return null;
        }

        // Messages, has_more and next_cursor are read from inside the "chat" object, not from the
        // top level.
        var page = Json.At(json, "chat");

        return new(chat)
        {
            Messages = [.. Json.Arr(Json.At(page, "messages")).Select(StoredMessage.FromJson).OfType<StoredMessage>()],
            HasMore = Json.Bool(Json.At(page, "has_more")) ?? false,
            NextCursor = JsonReading.NonBlank(Json.At(page, "next_cursor")),
        };
    }
}
