/*
 * Holds the name and description for a new knowledge base and passes them to
 * KnowledgeBasesModel.CreateAsync. The Create button state in CanCreate depends on the name and on
 * the owner's saving flag.
 */
using System.ComponentModel;

using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

/// <summary>Форма создания базы знаний.</summary>
public sealed class NewBaseSheet : Observable
{
    private readonly KnowledgeBasesModel owner;
    private string name = "";
    private string description = "";

    internal NewBaseSheet(KnowledgeBasesModel owner)
    {
        this.owner = owner;
        CloseCommand = new Command(() => owner.Sheet = null);
        CreateCommand = new Command(Create);
    }

    public string Name
    {
        get => name;
        set
        {
            // CanCreate is announced here only for name changes. Changes to the owner's IsSaving
            // reach it through Refresh.
            if (Set(ref name, value))
                Raise(nameof(CanCreate));
        }
    }

    public string Description
    {
        get => description;
        set => Set(ref description, value);
    }

    /// <summary>
    /// A name made only of whitespace counts as empty.
    /// </summary>
    public bool CanCreate => !string.IsNullOrWhiteSpace(name) && !owner.IsSaving;

    public string? Error => owner.SheetError;
    public bool HasError => owner.SheetError is not null;
    public bool IsSaving => owner.IsSaving;
    public bool IsIdle => !owner.IsSaving;

    public Command CloseCommand { get; }
    public Command CreateCommand { get; }

    private void Create()
    {
        // The check is repeated because a command can run even when the bound button state is
        // stale.
        if (!CanCreate)
            return;
        owner.CreateAsync(name, description);
    }

    internal void Refresh() => Raise("");
}
