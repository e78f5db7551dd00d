namespace Zenvivia.UI.Knowledge;

/// <summary>Раздел знаний: базы знаний или RAG-коллекции.</summary>
public enum KnowledgeArea { Bases, Collections }
