namespace Zenvivia.Core;

/// <summary>Signs a message with the device's key and returns the signature.</summary>
public delegate string DeviceSigner(string message);
