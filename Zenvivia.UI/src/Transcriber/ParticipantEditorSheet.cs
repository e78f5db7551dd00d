/*
 * Edits one transcript speaker. The user can attach a name to the speaker's voice, by picking a
 * meeting participant, picking a pre-listed name or typing one, and can edit the role of a
 * connected participant. Each picker or text change calls Refresh, which rebuilds the whole form
 * from these fields and the current Target. The form's state therefore lives in the fields, not in
 * the controls. Both saves go through the detail model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal sealed class ParticipantEditorSheet : SheetView
{
    /// <summary>
    /// Length caps in characters; the text handlers cut longer input back to them.
    /// </summary>
    const int NameLimit = 40;
    const int RoleLimit = 100;
    readonly MeetingDetailModel detail;
    readonly MeetingSpeaker speaker;
    string speakerId;
    string participantId;
    readonly TextInput customName = new();
    readonly TextInput role = new()
    {
        PlaceholderText = "Например, дизайнер"
    };
    /// <summary>
    /// Menu selection, encoded as "id:&lt;participant id&gt;" or "hint:&lt;name&gt;", or empty; it
    /// and the typed name replace each other.
    /// </summary>
    string choice = "";
    string? saved;

    public ParticipantEditorSheet(TranscriberModel model, MeetingDetailModel detail, MeetingSpeaker speaker) : base(model)
    {
        this.detail = detail;
        this.speaker = speaker;
        MinHeight = 380;
        customName.PlaceholderText = speaker.Name;
        var target = Target;
        speakerId = target.SpeakerIds.FirstOrDefault() ?? "";
        participantId = target.Participants.FirstOrDefault()?.Id ?? "";
        role.Text = target.Participants.FirstOrDefault()?.Role ?? "";
        OnText(customName, text =>
        {
            // Assigning the cut text raises this handler again with exactly NameLimit characters,
            // so the else branch then runs. Pasting 45 characters ends with 40 characters and a
            // Refresh, and any non-empty typed text drops the menu choice.
            if (text.Length > NameLimit) customName.Text = text[..NameLimit];
            else { if (text.Length > 0) choice = ""; Refresh(); }
        });
        OnText(role, text =>
        {
            if (text.Length > RoleLimit) role.Text = text[..RoleLimit];
            else Refresh();
        });
    }

    /// <summary>
    /// Recomputed on every access; without a target, empty lists leave speakerId empty and hide
    /// both save sections.
    /// </summary>
    SpeakerEditTarget Target => detail.EditTarget(speaker) ?? new SpeakerEditTarget([], []);

    /// <summary>
    /// Telemost participants that are not recorder bots come first, then pre-listed names that
    /// don't match a bot name. The value prefixes tell SaveNameAsync how to treat the pick.
    /// </summary>
    IReadOnlyList<PickerOption> NameOptions
    {
        get
        {
            var meeting = detail.Meeting;
            if (meeting is null) return Array.Empty<PickerOption>();
            var bots = MeetingRules.RecorderBotIds(meeting);
            var options = new List<PickerOption>();
            options.AddRange(meeting.Participants
                .Where(person => person.Source == ParticipantSource.Telemost && !bots.Contains(person.Id))
                .Select(person => new PickerOption($"id:{person.Id}", person.DisplayName)));
            options.AddRange(meeting.ParticipantNames
                .Where(name => !MeetingRules.IsRecorderBotName(name))
                .Select(name => new PickerOption($"hint:{name}", $"{name} (указано заранее)")));
            return options.AsReadOnly();
        }
    }

    public override void Update()
    {
        var meeting = detail.Meeting;
        var target = Target;
        MeetingParticipant? participant = target.Participants.FirstOrDefault(person => person.Id == participantId);
        var busy = detail.IsBusy("participant");
        Title = detail.Label(speaker);
        customName.IsEnabled = role.IsEnabled = !busy;
        // Null entries, such as a missing error or notice, are dropped later by Show.
        var children = new List<Control> { Error(), saved is null ? null : Ui.InlineNotice(saved, MeetingTone.Success) };

        if (target.SpeakerIds.Count > 1)
        {
            var picker = new MenuPicker("Голос в расшифровке", "Выберите") { IsEnabled = !busy };
            picker.Show(target.SpeakerIds.Select(id => new PickerOption(id, $"{id} · {meeting?.SpeakerMap.Get(id) ?? speaker.Name}")), speakerId);
            // Switching voice clears both the menu choice and the typed name, so nothing picked
            // earlier carries over to the new voice.
            picker.Chosen = value => { speakerId = value ?? ""; choice = ""; customName.Text = ""; Refresh(); };
            children.Add(Field("Голос в расшифровке", picker));
        }

        if (target.Participants.Count > 1)
        {
            var picker = new MenuPicker("Подключение участника", "Выберите") { IsEnabled = !busy };
            picker.Show(target.Participants.Select((person, index) => new PickerOption(person.Id, $"{person.DisplayName} · {index + 1}")), participantId);
            picker.Chosen = value =>
            {
                participantId = value ?? "";
                role.Text = Target.Participants.FirstOrDefault(person => person.Id == participantId)?.Role ?? "";
                Refresh();
            };
            children.Add(Field("Подключение участника", picker));
        }

        if (!string.IsNullOrEmpty(speakerId))
        {
            var menu = new MenuPicker("Участник встречи для спикера", "Выбрать участника") { IsEnabled = !busy };
            menu.Show(NameOptions, choice);
            menu.Chosen = value =>
            {
                choice = value ?? "";
                if (choice.Length > 0) customName.Text = "";
                Refresh();
            };
            // Enabled only when idle and there is either a menu choice or a typed name with
            // characters other than spaces and tabs.
            var save = Ui.Button(Ui.Busy("Сохранить имя", busy), "secondary", SaveNameAsync, !busy && (choice.Length > 0 || (customName.Text ?? "").Trim(' ', '\t').Length > 0));
            save.HorizontalAlignment = HorizontalAlignment.Right;
            children.AddRange([
                Field("Участник встречи", menu),
                Field("Или своё имя", customName, "Имя применяется ко всем репликам этого спикера. Выбор участника и своё имя заменяют друг друга."),
                save
            ]);
        }

        if (participant is not null)
        {
            var save = Ui.Button(Ui.Busy("Сохранить роль", busy), "secondary", async () =>
            {
                if (await detail.SaveRoleAsync(participant.Id, role.Text ?? "")) { saved = "Роль сохранена"; Refresh(); }
            }, !busy && (role.Text ?? "").Trim(' ', '\t') != (participant.Role ?? "").Trim(' ', '\t'));
            save.HorizontalAlignment = HorizontalAlignment.Right;
            children.AddRange([Field("Роль участника", role), save]);
        }

        Show(children.ToArray());
        var close = Secondary("Закрыть", Close);
        close.IsDefault = true;
        ShowFooter(close);
    }

    async System.Threading.Tasks.Task SaveNameAsync()
    {
        // The typed name wins over the menu choice. With choice "hint:X", the name X is saved as a
        // plain display name; with "id:42", participant 42 is linked. The slices 5 and 3 are the
        // prefix lengths.
        var value = (customName.Text ?? "").Trim(' ', '\t');
        SpeakerNameSelection selection;
        if (value.Length > 0) selection = new SpeakerNameSelection.DisplayName(value);
        else if (choice.StartsWith("hint:", StringComparison.Ordinal)) selection = new SpeakerNameSelection.DisplayName(choice[5..]);
        else if (choice.StartsWith("id:", StringComparison.Ordinal)) selection = new SpeakerNameSelection.Participant(choice[3..]);
        else return;
        // The old notice is cleared first. If saving fails, the method returns with the inputs
        // untouched and without a Refresh.
        saved = null;
        if (!await detail.NameSpeakerAsync(speakerId, selection)) return;
        choice = "";
        customName.Text = "";
        saved = "Имя обновлено во всех репликах спикера";
        Refresh();
    }
}
