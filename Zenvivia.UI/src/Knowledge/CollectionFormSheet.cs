/*
 * Holds the state of the form that creates or edits a collection and hands the result to
 * RagCollectionsModel. The constructor picks the mode and the initial values from the
 * CollectionsSheet variant it receives. Name and Description are edited through their setters, and
 * Submit then calls the owner's save or create method. Error and saving state are read from the
 * owner each time. Refresh re-raises notification so that bindings see changes the owner makes.
 */
using System.Globalization;

using Zenvivia.Core.Knowledge;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

/// <summary>Форма создания или редактирования коллекции.</summary>
public sealed class CollectionFormSheet : Observable
{
    /// <summary>
    /// The description limit is counted in text elements, not chars, so a multi-char emoji counts
    /// as one.
    /// </summary>
    private const int DescriptionMaximum = 500;
    public const string HintLead =
        "Опишите, для чего нужна эта коллекция и как нейронке использовать ее материалы. Например:";
    public const string HintExample =
        "«Коллекция содержит внутренние регламенты отдела продаж. "
        + "Используй ее для ответов о правилах работы с клиентами, этапах сделки и требованиях "
        + "к заполнению CRM. Если информации в документах нет, прямо сообщи об этом.»";

    private readonly RagCollectionsModel owner;
    private readonly bool isEdit;
    private string name;
    private string description;
    private string? nameError;

    /// <summary>
    /// Only the Edit variant fills in the fields. Its description is truncated too, so stored text
    /// longer than the limit opens already cut to 500 elements. A Create with a parent only adds
    /// the subtitle. Every other sheet starts empty.
    /// </summary>
    internal CollectionFormSheet(RagCollectionsModel owner, CollectionsSheet sheet)
    {
        this.owner = owner;
        Key = sheet.Id;
        switch (sheet)
        {
            case CollectionsSheet.Edit edit:
                isEdit = true;
                name = edit.Collection.Name;
                description = Limited(edit.Collection.Description);
                break;
            case CollectionsSheet.Create { Parent: { } parent }:
                name = "";
                description = "";
                Subtitle = "Внутри «" + parent.Name + "»";
                break;
            default:
                name = "";
                description = "";
                break;
        }
        // Clearing the owner's Sheet is what closes this form.
        CloseCommand = new Command(() => owner.Sheet = null);
        SubmitCommand = new Command(Submit);
    }

    internal string Key { get; }
    public static IReadOnlyList<string> HintItems { get; } =
    [
        "что хранится в коллекции: регламенты, договоры, инструкции, база знаний;",
        "по каким вопросам нужно обращаться к этой коллекции;",
        "какие термины, продукты, компании или процессы важны;",
        "какие ограничения учитывать при ответе: не выдумывать, ссылаться на документы, отвечать только по материалам коллекции.",
    ];

    public string Title => isEdit ? "Редактировать коллекцию" : "Создать коллекцию";
    public string? Subtitle { get; }
    public string SubmitTitle => isEdit ? "Сохранить" : "Создать";
    public string Name
    {
        get => name;
        set
        {
            // A validation error is cleared only by a real change, so setting the same name again
            // keeps the message.
            if (!Set(ref name, value))
                return;

            NameError = null;
        }
    }

    public string Description
    {
        get => description;
        set
        {
            // Null becomes empty. If 510 elements are pasted, limited holds the first 500. If
            // description already held those 500, Set reports no change, yet the control still
            // shows 510. Raising Description makes it re-read the truncated text.
            var limited = Limited(value ?? "");
            var changed = Set(ref description, limited);
            if (!changed && limited != value)
                Raise(nameof(Description));
            // Counter is raised on every change or truncation.
            if (changed || limited != value)
                Raise(nameof(Counter));
        }
    }

    public string? NameError { get => nameError; private set => Set(ref nameError, value); }

    /// <summary>
    /// Counts grapheme clusters so that it matches the truncation in Limited, e.g. "480 / 500".
    /// </summary>
    public string Counter =>
        $"{new StringInfo(description).LengthInTextElements} / {DescriptionMaximum}";

    public string? Error => owner.SheetError;
    public bool HasError => owner.SheetError is not null;
    public bool IsSaving => owner.IsSaving;
    public bool IsIdle => !owner.IsSaving;

    public Command CloseCommand { get; }
    public Command SubmitCommand { get; }

    private static string Limited(string text)
    {
        var info = new StringInfo(text);
        return info.LengthInTextElements <= DescriptionMaximum
            ? text
            : info.SubstringByTextElements(0, DescriptionMaximum);
    }

    /// <summary>
    /// The IsSaving check ignores repeated presses while a save is running. The owner call is not
    /// awaited, so progress and failure come back only through the owner's IsSaving and SheetError.
    /// </summary>
    private void Submit()
    {
        if (owner.IsSaving)
            return;
        if (string.IsNullOrWhiteSpace(name))
        {
            NameError = "Введите название коллекции";
            return;
        }
        if (isEdit)
            owner.SaveDetailsAsync(name, description);
        else
            owner.CreateAsync(name, description);
    }

    internal void Refresh() => Raise("");
}
