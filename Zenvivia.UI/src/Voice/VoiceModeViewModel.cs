/*
 * Adapts a VoiceModeModel for the voice-mode view. Most properties read the model directly, so
 * each model Changed event raises a change for every property at once. The view model itself holds
 * only the typing toggle, the text draft and the frozen orb position. Submitting trims the draft,
 * clears it, hides the typing field and then passes the text to the model.
 */
using System;
using static System.Math;
using Zenvivia.Core.Chat;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Voice;

public sealed class VoiceModeViewModel : Observable
{
    public const double Ring = 168.0;
    public const double Disc = 104.0;

    readonly VoiceModeModel model;
    readonly Action onClose;
    bool isTyping;
    string draft = "";

    public VoiceModeViewModel(VoiceModeModel model, Action? onClose = null, bool isTyping = false)
    {
        this.model = model;
        this.onClose = onClose ?? (() => { });
        this.isTyping = isTyping;

        ToggleTypingCommand = new Command(() => IsTyping = !IsTyping);
        ToggleMicrophoneCommand = new Command(model.ToggleMicrophone);
        CloseCommand = new Command(this.onClose);
        SubmitCommand = new Command(Submit, () => CanSubmit);
        CancelCommand = new Command(Cancel);

        model.Changed += OnModelChanged;
    }

    public VoiceModeModel Model => model;
    public Command ToggleTypingCommand { get; }
    public Command ToggleMicrophoneCommand { get; }
    public Command CloseCommand { get; }
    public Command SubmitCommand { get; }
    public Command CancelCommand { get; }

    public event Action? FieldFocusRequested;

    /// <summary>
    /// A null property name tells bindings that every property may have changed, since nearly all
    /// of them are computed from the model.
    /// </summary>
    void OnModelChanged() => Raise(null);

    public VoicePhase Phase => model.Phase;
    public bool IsError => model.Phase == VoicePhase.Error;
    public bool IsCalm => !IsError;

    public string Caption => VoiceModeCaption.Text(model.Phase, model.Error, model.IsMicrophoneEnabled);

    public double DiscSize
    {
        get
        {
            bool live = model.Phase is VoicePhase.Listening or VoicePhase.Thinking or VoicePhase.Speaking;
            // A non-finite level counts as silence; otherwise it is clamped to 0..1. So while
            // listening, a level of 0.5 gives 104 + 24 = 128, and the disc never exceeds 152.
            double level = double.IsFinite(model.Level) ? Clamp(model.Level, 0.0, 1.0) : 0.0;
            return Disc + (live ? level * 48.0 : 0.0);
        }
    }

    public OrbState OrbState => model.Phase switch
    {
        VoicePhase.Thinking  => OrbState.Solving,
        VoicePhase.Speaking  => OrbState.Composing,
        _                    => OrbState.Breathing
    };

    public double OrbOpacity => IsError ? 0.35 : 1.0;
    /// <summary>
    /// In the error phase the orb stays at 0.6 whatever FrozenAt holds.
    /// </summary>
    public double? OrbFrozenAt => IsError ? 0.6 : frozenAt;

    double? frozenAt;
    public double? FrozenAt
    {
        get => frozenAt;
        // OrbFrozenAt is derived from frozenAt, so its change is raised as well.
        set { if (Set(ref frozenAt, value)) Raise(nameof(OrbFrozenAt)); }
    }

    public bool IsMicrophoneOn => model.IsMicrophoneEnabled;
    public bool IsMicrophoneOff => !model.IsMicrophoneEnabled;

    public string MicrophoneTitle => model.IsMicrophoneEnabled ? "Выключить микрофон" : "Включить микрофон";
    public string TypingTitle => isTyping ? "Скрыть поле ввода" : "Написать текстом";

    public bool IsTyping
    {
        get => isTyping;
        set
        {
            if (!Set(ref isTyping, value)) return;
            Raise(nameof(TypingTitle));
            if (value) FieldFocusRequested?.Invoke();
        }
    }

    public string Draft
    {
        get => draft;
        // CanSubmit and the submit command's enabled state both follow the draft, so both are
        // refreshed after each change.
        set { if (!Set(ref draft, value)) return; Raise(nameof(CanSubmit)); SubmitCommand.RaiseCanExecuteChanged(); }
    }

    public bool CanSubmit => !string.IsNullOrWhiteSpace(draft);

    void Submit()
    {
        string text = draft.Trim();
        if (text.Length == 0) return;

        Draft = "";
        IsTyping = false;
        model.Send(text);
    }

    void Cancel()
    {
        // The first cancel only hides the typing field; a later cancel closes voice mode.
        if (isTyping) { IsTyping = false; return; }
        onClose();
    }
}
