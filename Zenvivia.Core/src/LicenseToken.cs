namespace Zenvivia.Core;

/// <summary>A licence whose signature has been checked, with its text as the server sent it.</summary>
public sealed record LicenseToken(string Text, LicenseClaims Claims);
