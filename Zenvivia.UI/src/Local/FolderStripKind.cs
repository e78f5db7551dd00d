namespace Zenvivia.UI.Local;

/// <summary>Что показывает полоса папки в поле ввода.</summary>
public enum FolderStripKind { Hidden, Fixed, Unavailable, Choice, Empty }
