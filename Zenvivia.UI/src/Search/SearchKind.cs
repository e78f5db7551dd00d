namespace Zenvivia.UI.Search;

/// <summary>What global search looks through; the order is the order of its chips.</summary>
public enum SearchKind
{
    Chats,
    Agents,
    Workflows,
    Projects,
    Skills,
    Records,
}
