using System;
using System.Collections.Generic;
using Zenvivia.Core.Customization;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Список ресурсов выбранного вида вместе с состоянием загрузки, без него
/// требование выбрать источник нельзя было бы выполнить.
/// </summary>
internal sealed record ResourceCatalog
{
    /// <summary>
    /// Unset Options is an empty array, not null. The loading and failed flags are independent of
    /// each other.
    /// </summary>
    public IReadOnlyList<ResourceOption> Options { get; init; } = Array.Empty<ResourceOption>();
    public bool IsLoading { get; init; }
    public bool IsFailed { get; init; }
}
