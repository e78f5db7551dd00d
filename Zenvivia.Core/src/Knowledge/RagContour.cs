namespace Zenvivia.Core.Knowledge;

/// <summary>Где живёт папка знаний: у самой учётной записи или у её организации.</summary>
public enum RagContour { Personal, Organization }
