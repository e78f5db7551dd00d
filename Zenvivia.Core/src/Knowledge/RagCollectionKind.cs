namespace Zenvivia.Core.Knowledge;

/// <summary>Коллекция с документами или папка; API помечает папки <c>kind</c> = <c>folder</c>.</summary>
public enum RagCollectionKind { Leaf, Folder }
