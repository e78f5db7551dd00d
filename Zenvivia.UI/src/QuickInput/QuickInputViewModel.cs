using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenvivia.UI.Chat;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.QuickInput;

/// <summary>
/// The palette's whole state. Plain class, raising the shell's own Avalonia-free
/// INotifyPropertyChanged, so it is tested as one — build it, set the text, read
/// CanSubmit — without a UI thread, and the behavior is identical to the app.
/// </summary>
/// <remarks>
/// <para>
/// Everything the palette needs that the rest of the app does not have is <em>carried</em>, and
/// carrying it is what keeps the dependency arrows pointing the right way: the palette knows a
/// selection string and a <see cref="PickedFile"/>, never an editor, never the host. The
/// shortcut, once assigned, is another string, and the window turns it into chips; natural-language
/// hotkey registration belongs there, not in this model.
/// </para>
/// <para>
/// One deliberate divergence from <see cref="InputViewModel"/>: this model does <em>not</em> own
/// the busy state. The palette is stateless by design — it exists to dispatch one task and leave,
/// recallable when the next one comes — so there is no Stop, no progress ring, and no
/// recall-for-edit. If queueing and recall earn their place here later, they can be lifted from
/// <c>InputViewModel</c> then; neither turned out to belong in this class.
/// </para>
/// </remarks>
public sealed class QuickInputViewModel : Observable
{
    private string? selection;
    private string text = "";
    private IReadOnlyList<PickedFile> files = [];
    private string shortcutTitle = "";

    public QuickInputViewModel()
    {
        // CanSubmit is what DISABLES the Send button in the view, so the command's own CanExecute
        // and the property must say the same thing. The window comes up and goes away; it is not
        // a modal, so the trigger lives a layer above this model.
        SubmitCommand = new Command(Submit, () => CanSubmit);
        // Raises the event only; text, selection and files stay exactly as they were.
        DismissCommand = new Command(() => Dismissed?.Invoke());
        // A visible $(selection) chip whose command did nothing when clicked would be a lie about
        // what is about to be sent — so an unbacked one is removable, and this is its remove.
        DropSelectionCommand = new Command(() => Selection = null);
    }

    public Command SubmitCommand { get; }
    public Command DismissCommand { get; }
    public Command DropSelectionCommand { get; }

    /// <summary>Raised on Enter. Dispatch and close belong to the window, not the model.</summary>
    public event Action<QuickInputRequest>? Submitted;

    /// <summary>Raised by Escape. The model still holds the draft; recalling it is the host's call.</summary>
    public event Action? Dismissed;

    public string Text
    {
        get => text;
        set
        {
            // Set reports whether the value changed; assigning the same text again raises nothing,
            // not even CanSubmit.
            if (!Set(ref text, value))
            {
                return;
            }

            // Two channels, both needed: the binding reads CanSubmit, while the command re-queries
            // CanExecute only on its own event, so raising one alone leaves the button and the
            // command disagreeing.
            Raise(nameof(CanSubmit));
            SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>The editor selection, or null when none is attached. Never the same thing as Text.</summary>
    public string? Selection
    {
        get => selection;
        set
        {
            if (Set(ref selection, value))
            {
                // HasSelection derives from the field, so it is re-raised here and only on a real
                // change.
                Raise(nameof(HasSelection));
            }
        }
    }

    /// <summary>
    /// Null and an empty string both read as no selection.
    /// </summary>
    public bool HasSelection => !string.IsNullOrEmpty(selection);

    /// <remarks>
    /// <para>
    /// Raised for <c>Attachments</c> too, because the Attached CARD reads the same collection as
    /// the attachment strip — one source, so the two can never disagree about what is attached.
    /// </para>
    /// </remarks>
    public IReadOnlyList<PickedFile> Files
    {
        get => files;
        private set
        {
            // No equality check: every assignment raises both names, even for the same list
            // reference, so Reset always refreshes the strip.
            files = value;
            Raise(nameof(Files));
            Raise(nameof(Attachments));
        }
    }

    /// <summary>
    /// The attached files as display-only attachments — what <c>InputBox</c>'s strip renders.
    /// Indexed rather than looked up: the shell's own contract, and two picks of the same basename
    /// are then still two entries.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is what the window binds <c>Attachments</c> to. Handing the strip <c>Files</c>
    /// directly would be a type error and correctly refused the build.
    /// </para>
    /// </remarks>
    public IReadOnlyList<MessageAttachment> Attachments =>
    [
        .. files.Select((file, index) => new MessageAttachment(
            index.ToString(CultureInfo.InvariantCulture), file.Name, IsImage: false)),
    ];

    /// <summary>
    /// An attachment without text has nothing to say, so it cannot dispatch either — the palette
    /// is the instant transport and why would it carry a turn with no instruction in it.
    /// </summary>
    public bool CanSubmit => !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// The assigned global shortcut, shown in the expanded title bar across from the collapse
    /// chevron and under the input. Empty when none is assigned, which shows the unbound hint
    /// instead.
    /// </summary>
    public string ShortcutTitle
    {
        get => shortcutTitle;
        set => Set(ref shortcutTitle, value);
    }

    /// <summary>
    /// Fresh state for a fresh invocation: blank, the given selection, no files.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Per invocation, never restoring the last draft.
    /// </para>
    /// </remarks>
    public void Reset(string? selection = null, IReadOnlyList<PickedFile>? files = null)
    {
        // A null selection clears the previous one, and a null files argument becomes an empty
        // list, so Files is never null after a reset.
        Text = "";
        Selection = selection;
        Files = files ?? [];
    }

    private void Submit()
    {
        // Checked again here rather than left to the command alone, so whitespace-only text never
        // raises Submitted.
        if (!CanSubmit)
        {
            return;
        }

        // Hand all three over together. A receiver that rebuilt this from Text alone would drop
        // the selection the user attached, or send it as though they had typed it.
        Submitted?.Invoke(new QuickInputRequest(text, selection, files));
    }
}
