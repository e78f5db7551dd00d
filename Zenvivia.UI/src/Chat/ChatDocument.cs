namespace Zenvivia.UI.Chat;

using Zenvivia.Core.Chat;
using Zenvivia.UI.Design;

/// <summary>A file picked for the next message, with a way to read its bytes.</summary>
public sealed record PickedFile(string Name, Func<Task<byte[]>> Read);

/// <summary>A file shown in the chat as a card with an icon.</summary>
public sealed record MessageAttachment(string Id, string Name, bool IsImage = false)
{
    /// <summary>Icon the card shows: a picture for images, a document otherwise.</summary>
    public IconKind Icon => IsImage ? IconKind.Image : IconKind.Document;
}

/// <summary>One message of the conversation, a view model bound by every chat surface.</summary>
public sealed class ConversationMessage : Observable
{
    string text;
    IReadOnlyList<ActionSummary> actions;
    IReadOnlyList<MessageAttachment> attachments;
    IReadOnlyList<MessageAttachment> files;
    IReadOnlyList<MediaItem> media;
    string footnote;
    bool isStreaming;

    /// <summary>Creates a message with the given identity, role and starting text.</summary>
    public ConversationMessage(string id, ChatRole role, string text)
    {
        // Every list starts empty and never as null, so the Has flags and the SequenceEqual checks
        // in the setters always have a list to read.
        this.text = text;
        actions = Array.Empty<ActionSummary>();
        attachments = Array.Empty<MessageAttachment>();
        files = Array.Empty<MessageAttachment>();
        media = Array.Empty<MediaItem>();
        Id = id;
        Role = role;
    }

    /// <summary>Identity of the message inside its conversation.</summary>
    public string Id { get; }
    /// <summary>Who sent the message.</summary>
    public ChatRole Role { get; }

    /// <summary>Message body, the text being streamed while it is generated.</summary>
    public string Text
    {
        get => text;
        set
        {
            // Set reports only a real change, so HasText and the progress flags are raised only
            // when the body actually changes.
            if (Set(ref text, value))
            {
                Raise(nameof(HasText));
                RaiseProgress();
            }
        }
    }

    /// <summary>Actions the assistant performed for this message.</summary>
    public IReadOnlyList<ActionSummary> Actions
    {
        get => actions;
        set
        {
            // The lists are compared item by item, so a new list with the same items raises
            // nothing. A null value is rejected by SequenceEqual.
            if (actions.SequenceEqual(value)) { return; }
            actions = value;
            Raise(nameof(Actions));
            Raise(nameof(HasActions));
        }
    }

    /// <summary>Files attached to this message.</summary>
    public IReadOnlyList<MessageAttachment> Attachments
    {
        get => attachments;
        set
        {
            if (attachments.SequenceEqual(value)) { return; }
            attachments = value;
            Raise(nameof(Attachments));
            Raise(nameof(HasAttachments));
        }
    }

    /// <summary>Files carried with this message.</summary>
    public IReadOnlyList<MessageAttachment> Files
    {
        get => files;
        set
        {
            if (files.SequenceEqual(value)) { return; }
            files = value;
            Raise(nameof(Files));
            Raise(nameof(HasFiles));
        }
    }

    /// <summary>Images of the message, shown as a row of pictures.</summary>
    public IReadOnlyList<MediaItem> Media
    {
        get => media;
        set
        {
            if (media.SequenceEqual(value)) { return; }
            media = value;
            Raise(nameof(Media));
            Raise(nameof(HasMedia));
            // ShowsThinking reads the IsGenerating flag of the items, so it is raised whenever the
            // list is replaced.
            Raise(nameof(ShowsThinking));
        }
    }

    /// <summary>Quiet line shown under the message.</summary>
    public string Footnote
    {
        get => footnote;
        set { if (Set(ref footnote, value)) { Raise(nameof(HasFootnote)); } }
    }

    /// <summary>True while the assistant is still producing the message.</summary>
    public bool IsStreaming
    {
        get => isStreaming;
        set { if (Set(ref isStreaming, value)) { RaiseProgress(); } }
    }

    /// <summary>True when the user sent the message.</summary>
    public bool IsUser => Role == ChatRole.User;
    /// <summary>True when the assistant produced the message.</summary>
    public bool IsAssistant => Role == ChatRole.Assistant;
    /// <summary>True when the message carries actions.</summary>
    public bool HasActions => actions.Count > 0;
    /// <summary>True when the body has any text to show.</summary>
    public bool HasText => !string.IsNullOrWhiteSpace(text);
    /// <summary>True when the message carries attached files.</summary>
    public bool HasAttachments => attachments.Count > 0;
    /// <summary>True when the message carries files.</summary>
    public bool HasFiles => files.Count > 0;
    /// <summary>True when the message carries images.</summary>
    public bool HasMedia => media.Count > 0;
    /// <summary>True when a quiet line is set.</summary>
    public bool HasFootnote => !string.IsNullOrEmpty(footnote);
    /// <summary>True while the assistant produces a message that has no text yet.</summary>
    public bool ShowsThinkingLabel => isStreaming && !HasText;
    /// <summary>True while the assistant produces a message whose body already has text.</summary>
    public bool ShowsWorking => isStreaming && HasText;
    /// <summary>True while the message is streaming and none of its images is still generating.</summary>
    public bool ShowsThinking => isStreaming && !media.Any(static item => item.IsGenerating);
    /// <summary>True when a finished message with text can be copied to the clipboard.</summary>
    public bool CanCopy => !isStreaming && HasText;

    /// <summary>Replaces the content of this message with another message's content.</summary>
    public void Apply(ConversationMessage next)
    {
        // Only content is copied. Id and Role stay, so the message keeps its place and sender.
        // Each setter raises only what its own change affects.
        Text = next.Text;
        Actions = next.Actions;
        Attachments = next.Attachments;
        Files = next.Files;
        Media = next.Media;
        Footnote = next.Footnote;
        IsStreaming = next.IsStreaming;
    }

    /// <summary>
    /// These four flags depend on both isStreaming and the text, so both setters call this method.
    /// </summary>
    void RaiseProgress()
    {
        Raise(nameof(ShowsThinkingLabel));
        Raise(nameof(ShowsWorking));
        Raise(nameof(ShowsThinking));
        Raise(nameof(CanCopy));
    }
}
