namespace Zenvivia.Core.Local;

/// <summary>Whether commands may reach the network.</summary>
public enum NetworkAccess { Open, Closed }
