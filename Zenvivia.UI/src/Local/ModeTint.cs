namespace Zenvivia.UI.Local;

/// <summary>Оттенок значка режима.</summary>
public enum ModeTint { Quiet, Warning, Danger }
