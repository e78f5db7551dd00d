namespace Zenvivia.UI.Local;

/// <summary>Открыта ли командам сеть.</summary>
public enum NetworkAccess { Open, Closed }
