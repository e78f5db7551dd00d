namespace Zenvivia.Core.Chat;

/// <summary>What a conversation asks its caller to send.</summary>
public sealed record ConversationDraft(string Text)
{
    private readonly ValueList<UploadedFile> attachments = ValueList.Create<UploadedFile>([]);

    public string Text { get; init; } = Text;

    /// <summary>Files staged for this message's turn.</summary>
    public IReadOnlyList<UploadedFile> Attachments
    {
        get => attachments;
        // Record equality compares this field rather than the property, so incoming lists are
        // stored as ValueList.
        init => attachments = ValueList.From(value);
    }
}
