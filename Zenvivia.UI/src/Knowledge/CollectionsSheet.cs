/*
 * Represents each collections sheet as a nested record variant holding the collection or document
 * it acts on, and derives a string key from the variant and those ids.
 */
using Zenvivia.Core.Knowledge;

namespace Zenvivia.UI.Knowledge;

public abstract record CollectionsSheet
{
    /// <summary>
    /// Prefix plus ids, e.g. Edit of collection "a" gives "edit:a"; any other subtype yields "".
    /// </summary>
    public string Id => this switch
    {
        Create(var parent) => "create:" + parent?.Id,
        Edit(var collection) => "edit:" + collection.Id,
        Move(var collection) => "move:" + collection.Id,
        Delete(var collection) => "delete:" + collection.Id,
        DeleteDocument(var collection, var document) => "document:" + collection.Id + ":" + document.Id,
        Access(var collection) => "access:" + collection.Id,
        _ => "",
    };

    /// <summary>
    /// A null Parent concatenates as nothing, giving just "create:".
    /// </summary>
    public sealed record Create(RagCollection? Parent) : CollectionsSheet;
    public sealed record Edit(RagCollection Collection) : CollectionsSheet;
    public sealed record Move(RagCollection Collection) : CollectionsSheet;
    public sealed record Delete(RagCollection Collection) : CollectionsSheet;
    public sealed record DeleteDocument(RagCollection Collection, RagDocument Document) : CollectionsSheet;
    public sealed record Access(RagCollection Collection) : CollectionsSheet;
}
