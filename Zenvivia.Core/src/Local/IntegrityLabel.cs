namespace Zenvivia.Core.Local;

/// <summary>A Windows mandatory integrity label as the low-integrity sandbox sees it.</summary>
public enum IntegrityLabel { None, Low, Guarded, Sealed, Other }
