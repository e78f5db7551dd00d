using System;

namespace Zenvivia.Core;

/// Where a software's license stands. Only the listed variants exist.
public abstract record LicenseStatus
{
    /// <summary>
    /// Private so only the nested records can derive from it; code elsewhere cannot add a variant.
    /// </summary>
    private LicenseStatus() { }

    /// Whether the software may be used in this state.
    public bool AllowsWork => this is NotRequired or Valid or Expiring or Grace;

    public sealed record NotRequired : LicenseStatus;

    public sealed record Valid(LicenseClaims Claims) : LicenseStatus;

    public sealed record Expiring(LicenseClaims Claims) : LicenseStatus;

    /// <summary>
    /// Grace still allows work, unlike Expired below.
    /// </summary>
    public sealed record Grace(LicenseClaims Claims, DateTimeOffset Until) : LicenseStatus;

    public sealed record Expired(LicenseClaims Claims) : LicenseStatus;

    public sealed record Missing : LicenseStatus;

    public sealed record Unverified : LicenseStatus;

    public sealed record Rejected(LicenseError Error) : LicenseStatus;
}
