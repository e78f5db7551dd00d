using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using System.Text.Json;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Request to delete a plugin, kept until the person confirms, together with the plugin's
/// dependents and whether the deletion is forced.
/// </summary>
internal sealed record PluginDeleteTarget(
    Plugin Plugin,
    PluginDependents Dependents,
    bool IsForced)
{
    /// <summary>The prompt's reason, spelled out so the person sees what happens before confirming.</summary>
    public string Message => IsForced
        ? "Плагин используется. После удаления эти проекты и воркфлоу его потеряют."
        : "Плагин и его файлы будут удалены без возможности восстановления.";
}
