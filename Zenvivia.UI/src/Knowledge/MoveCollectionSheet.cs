/*
 * Lets the user pick a new parent for a collection from the targets that
 * RagCollectionsModel.MoveTargets returns. Each target becomes an option indented to its depth.
 * The selected id is passed to MoveAsync when the move is allowed.
 */
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

/// <summary>Перенос коллекции в другую коллекцию или корень.</summary>
public sealed class MoveCollectionSheet : Observable
{
    private readonly RagCollectionsModel owner;
    private string targetId;

    internal MoveCollectionSheet(RagCollectionsModel owner, CollectionsSheet.Move sheet)
    {
        this.owner = owner;
        Key = sheet.Id;
        Title = "Переместить «" + sheet.Collection.Name + "»";
        var targets = owner.MoveTargets(sheet.Collection);
        List<SelectOption> options = [];
        // The indent is four spaces per depth level, so a target at depth 2 starts with 8 spaces
        // and the list reads as a tree.
        options.AddRange(targets.Select(
            target => new SelectOption(target.Id, new string(' ', target.Depth * 4) + target.Collection.Name)));
        Options = [.. options];
        // With no targets the selection stays empty, which keeps CanMove false.
        targetId = targets.Count > 0 ? targets[0].Id : "";
        CloseCommand = new Command(() => owner.Sheet = null);
        MoveCommand = new Command(() =>
        {
            if (CanMove)
                owner.MoveAsync(targetId);
        });
    }

    internal string Key { get; }
    public string Title { get; }
    public IReadOnlyList<SelectOption> Options { get; }

    public string TargetId
    {
        get => targetId;
        set
        {
            // Null is stored as empty so that the Length check in CanMove never sees null.
            if (Set(ref targetId, value ?? ""))
                Raise(nameof(CanMove));
        }
    }

    /// <summary>
    /// Also depends on owner.IsSaving, which changes outside this class. Only Refresh announces
    /// that change.
    /// </summary>
    public bool CanMove => !owner.IsSaving && targetId.Length > 0;
    public string? Error => owner.SheetError;
    public bool HasError => owner.SheetError is not null;
    public bool IsSaving => owner.IsSaving;
    public bool IsIdle => !owner.IsSaving;

    public Command CloseCommand { get; }
    public Command MoveCommand { get; }

    internal void Refresh() => Raise("");
}
