/*
 * Holds license warning and grace periods, defaulting to two and three days.
 */
using System;

namespace Zenvivia.Core;

public sealed record LicenseTerms(TimeSpan Warning, TimeSpan Grace)
{
    public static LicenseTerms Standard { get; } = new(TimeSpan.FromDays(2), TimeSpan.FromDays(3));
}
