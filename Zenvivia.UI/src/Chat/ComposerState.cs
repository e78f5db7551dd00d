namespace Zenvivia.UI.Chat;

using Zenvivia.UI.Design;
using Zenvivia.UI.Local;
using Zenvivia.UI.Screen;
using Zenvivia.UI.Voice;
using System.Collections.ObjectModel;

/// <summary>One card on the empty conversation: an idea shown with an icon, a title and what it asks.</summary>
public sealed record PromptSuggestion(IconKind Icon, string Title, string Prompt = "")
{
    /// <summary>The place where the work runs when the idea is picked, null when the choice stays.</summary>
    public ExecutionPlace? Place { get; init; }
}

/// <summary>One model the user can continue the conversation with.</summary>
public sealed record ModelChoice(string Id, string Name, int? PriceTier = null);

/// <summary>Screen text rules for catalog models.</summary>
public static class ModelDisplay
{
    /// <summary>
    /// This is the highest number of price marks and also the number of slots in each row.
    /// </summary>
    public const int PriceScale = 3;

    /// <summary>
    /// Returns the id when the name is null or blank. The text after the first colon is kept: "Lab:
    /// Fast" gives "Fast". The full name is kept when the colon comes first, when nothing follows
    /// it, or when a line break follows it.
    /// </summary>
    public static string Name(string? name, string id)
    {
        var trimmed = name?.Trim() ?? "";
        if (trimmed.Length == 0) { return id; }
        var colon = trimmed.IndexOf(':');
        if (colon <= 0) { return trimmed; }
        var shortName = trimmed[(colon + 1)..].TrimStart();
        return shortName.Length == 0 || shortName.Contains('\n') || shortName.Contains('\r') ? trimmed : shortName;
    }

    /// <summary>
    /// Null, zero or a negative tier gives null. Higher tiers are capped: 2 gives 2, and 5 gives 3.
    /// </summary>
    public static int? PriceMarks(int? tier) => tier is > 0 ? Math.Min(tier.Value, PriceScale) : null;

    public static string? PriceCaption(int? tier)
    {
        // When there are no marks there is no caption, so the tooltip gets null.
        if (PriceMarks(tier) is not { } marks) { return null; }
        return $"Ориентировочная стоимость: {marks} из {PriceScale}";
    }
}

/// <summary>Observable selection state of one model list row.</summary>
public sealed class ModelRow : Observable
{
    bool isSelected;

    /// <summary>Creates a row around one immutable catalog model.</summary>
    public ModelRow(ModelChoice model)
    {
        Model = model;
        List<bool> marks = [];
        // Always builds PriceScale flags, with the marked ones first: tier 2 gives true, true,
        // false. A missing tier gives all false.
        foreach (var index in Enumerable.Range(0, ModelDisplay.PriceScale)) { marks.Add(index < (ModelDisplay.PriceMarks(model.PriceTier) ?? 0)); }
        PriceMarks = marks;
    }

    /// <summary>The immutable catalog model rendered by this row.</summary>
    public ModelChoice Model { get; }
    /// <summary>Stable identifier of the model.</summary>
    public string Id => Model.Id;
    /// <summary>Human visible model name.</summary>
    public string Name => Model.Name;

    /// <summary>True when this row is the model selected for the conversation.</summary>
    public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }

    /// <summary>Fixed-order price marks; true marks come before false marks.</summary>
    public IReadOnlyList<bool> PriceMarks { get; }

    /// <summary>Caption for the price tooltip.</summary>
    public string? PriceCaption => ModelDisplay.PriceCaption(Model.PriceTier);
}

/// <summary>Observable state of the composer: its text, its model and masking.</summary>
public sealed class ComposerState : Observable
{
    /// <summary>Initialises the composer with its commands.</summary>
    public ComposerState()
    {
        // Send can run only when there is something to send and the stop control is not shown.
        SendCommand = new Command(() => SendRequested?.Invoke(), () => CanSend && !ShowsStop);
        StopCommand = new Command(() => StopRequested?.Invoke());
        ToggleMaskingCommand = new Command(() => MaskingChangeRequested?.Invoke(!IsMaskingOn));
        AttachCommand = new Command(() => AttachRequested?.Invoke());
        // ShowsStrip is derived from the nested states, so their changes are passed on as a change
        // of ShowsStrip.
        LocalWork.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(LocalWork.ShowsFolder)) { Raise(nameof(ShowsStrip)); }
        };
        ScreenStrip.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(ScreenStrip.IsVisible)) { Raise(nameof(ShowsStrip)); }
        };
        // Adding or removing a file changes whether a message with no text can be sent.
        Attachments.CollectionChanged += (_, _) =>
        {
            Raise(nameof(HasAttachments));
            RaiseSendState();
        };
    }

    /// <summary>Command of the send control.</summary>
    public Command SendCommand { get; }
    /// <summary>Command ending the cycle in progress.</summary>
    public Command StopCommand { get; }
    /// <summary>Command toggling privacy masking.</summary>
    public Command ToggleMaskingCommand { get; }

    /// <summary>Raised when the user sends the message.</summary>
    public event Action? SendRequested;
    /// <summary>Raised when the user ends the cycle in progress.</summary>
    public event Action? StopRequested;
    /// <summary>Raised with the new masking state when the user toggles masking.</summary>
    public event Action<bool>? MaskingChangeRequested;
    /// <summary>Registers the model the user chose for the conversation, nothing when it is the current one.</summary>
    public void Choose(ModelChoice model)
    {
        // This compares with the shown model, which falls back to the first one. Picking that
        // first model while no id is set therefore does nothing, and ModelId stays null.
        if (model.Id == SelectedModelId) { return; }
        ModelId = model.Id;
        ModelChosen?.Invoke(model);
    }
    /// <summary>Raised with a model the user picked other than the current one.</summary>
    public event Action<ModelChoice>? ModelChosen;

    /// <summary>What the user has written but not yet sent.</summary>
    public string Text { get => text; set { if (Set(ref text, value)) { RaiseSendState(); } } }
    string text = "";
    /// <summary>True while a message cycle is in progress.</summary>
    public bool IsRunning
    {
        get => isRunning;
        set { if (Set(ref isRunning, value)) { Raise(nameof(IsIdle)); RaiseSendState(); } }
    }
    bool isRunning;
    /// <summary>True when the app is free to send a new message.</summary>
    public bool IsIdle => !isRunning;
    /// <summary>True while the visible card still needs the user's pick or field.</summary>
    public bool IsAwaitingAnswer
    {
        get => isAwaitingAnswer;
        set { if (Set(ref isAwaitingAnswer, value)) { RaiseSendState(); } }
    }
    /// <summary>
    /// During a run the stop control gives way to Send only while a card awaits an answer and there
    /// is something to send.
    /// </summary>
    bool isAwaitingAnswer;
    /// <summary>True while the attended cycle is still producing a reply, so the user may stop it.</summary>
    public bool ShowsStop => isRunning && (!isAwaitingAnswer || !CanSend);
    /// <summary>True when the normal Send action is shown.</summary>
    public bool ShowsSend => !ShowsStop;
    /// <summary>
    /// Call this after any change to the text, the attachments, the upload state, the running state
    /// or the awaiting state. Each of them feeds CanSend, ShowsStop and the command.
    /// </summary>
    void RaiseSendState()
    {
        Raise(nameof(CanSend));
        Raise(nameof(ShowsStop));
        Raise(nameof(ShowsSend));
        SendCommand.RaiseCanExecuteChanged();
        // Voice can start when idle, or during a run that waits for the user's answer.
        Voice.CanStart = !isRunning || isAwaitingAnswer;
    }
    /// <summary>True when sending is currently allowed.</summary>
    public bool CanSend => (!string.IsNullOrWhiteSpace(text) || Attachments.Count > 0) && !isUploading;

    /// <summary>True when files wait to be sent with the written message.</summary>
    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>True while the offered files are read and handed to the backend.</summary>
    public bool IsUploading { get => isUploading; set { if (Set(ref isUploading, value)) { RaiseSendState(); } } }
    bool isUploading;

    /// <summary>Command of the paperclip control that offers files.</summary>
    public Command AttachCommand { get; }

    /// <summary>Raised when the user asks to choose files to attach.</summary>
    public event Action? AttachRequested;
    /// <summary>Raised with files the user dropped on the composer.</summary>
    public event Action<IReadOnlyList<PickedFile>>? FilesOffered;

    /// <summary>Forwards files offered by the drop area.</summary>
    public void Offer(IReadOnlyList<PickedFile> files)
    {
        // An empty drop is not passed on.
        if (files.Count > 0) { FilesOffered?.Invoke(files); }
    }
    /// <summary>Raised when the user drops one attached file from the composer.</summary>
    public event Action<MessageAttachment>? AttachmentRemoved;
    /// <summary>Drops one attached file from the composer and forwards the change.</summary>
    public void Remove(MessageAttachment attachment)
    {
        // The event fires only when the file was in the list. Records match by value, so an equal
        // attachment removes the entry.
        if (Attachments.Remove(attachment)) { AttachmentRemoved?.Invoke(attachment); }
    }
    /// <summary>Files going out with the message.</summary>
    public ObservableCollection<MessageAttachment> Attachments { get; } = [];

    /// <summary>Local folder work tied to the chat.</summary>
    public ComposerLocalWork LocalWork { get; } = new();

    /// <summary>Strip of pictures for the screen work.</summary>
    public ScreenStripState ScreenStrip { get; } = new();

    /// <summary>True when the strip above the text field is shown.</summary>
    public bool ShowsStrip => LocalWork.ShowsFolder || ScreenStrip.IsVisible;

    /// <summary>Models the user can switch to, in the order the UI shows them.</summary>
    public IReadOnlyList<ModelChoice> Models
    {
        get => models;
        set
        {
            // Rows are rebuilt only for a new list, so earlier row objects are dropped. The
            // selection is marked after ModelRows is assigned, so the new rows carry it.
            if (!Set(ref models, value)) { return; }
            List<ModelRow> rows = [];
            rows.AddRange(value.Select(static model => new ModelRow(model)));
            ModelRows = rows;
            MarkSelectedModel();
            Raise(nameof(ModelRows));
            Raise(nameof(ShowsModel));
            Raise(nameof(SelectedModel));
            Raise(nameof(ModelName));
            Raise(nameof(SelectedModelId));
        }
    }
    IReadOnlyList<ModelChoice> models = [];
    /// <summary>Model rows shown by the model list.</summary>
    public IReadOnlyList<ModelRow> ModelRows { get; private set; } = [];

    /// <summary>Identity of the model the next message is sent with.</summary>
    public string? ModelId
    {
        get => modelId;
        set
        {
            // The id may name no model in the list. The selection then falls back to the first
            // model.
            if (!Set(ref modelId, value)) { return; }
            MarkSelectedModel();
            Raise(nameof(SelectedModel));
            Raise(nameof(ModelName));
            Raise(nameof(SelectedModelId));
        }
    }
    string? modelId;

    void MarkSelectedModel()
    {
        // This uses the fallback, so with an unknown or null id the first row shows as selected.
        var selected = SelectedModel?.Id;
        foreach (var row in ModelRows) { row.IsSelected = row.Id == selected; }
    }

    /// <summary>The model currently chosen, falling back to the first one offered.</summary>
    public ModelChoice? SelectedModel => Models.FirstOrDefault(model => model.Id == modelId) ?? Models.FirstOrDefault();
    /// <summary>True when there is at least one model to choose.</summary>
    public bool ShowsModel => Models.Count > 0;
    /// <summary>Name of the current model, shown on the selector.</summary>
    public string ModelName => SelectedModel?.Name ?? "";
    /// <summary>Identity of the current model.</summary>
    public string? SelectedModelId => SelectedModel?.Id;

    /// <summary>Shared voice-input state.</summary>
    public ComposerVoiceState Voice { get; } = new();

    /// <summary>Whether masking can be toggled at all.</summary>
    public bool IsMaskingAvailable { get => isMaskingAvailable; set => Set(ref isMaskingAvailable, value); }
    bool isMaskingAvailable;

    /// <summary>Whether privacy masking is on for the next message.</summary>
    public bool IsMaskingOn
    {
        get => isMaskingOn;
        set { if (Set(ref isMaskingOn, value)) { Raise(nameof(IsMaskingOff)); Raise(nameof(MaskingHint)); } }
    }
    /// <summary>
    /// Masking starts switched on.
    /// </summary>
    bool isMaskingOn = true;
    /// <summary>True when masking is switched off.</summary>
    public bool IsMaskingOff => !isMaskingOn;
    /// <summary>Short hint shown on the masking switch.</summary>
    public string MaskingHint => isMaskingOn ? "Маскирование включено" : "Маскирование выключено";

    /// <summary>Whether the next message may carry attached files.</summary>
    public bool IsAttachAvailable { get => isAttachAvailable; set => Set(ref isAttachAvailable, value); }
    bool isAttachAvailable;

    /// <summary>Whether voice mode is available.</summary>
    public bool IsVoiceModeAvailable { get => isVoiceModeAvailable; set => Set(ref isVoiceModeAvailable, value); }
    bool isVoiceModeAvailable;
    /// <summary>Whether voice input can be dictated into the text field.</summary>
    public bool IsDictationAvailable { get => isDictationAvailable; set => Set(ref isDictationAvailable, value); }
    bool isDictationAvailable;
}
