using System;
using System.Globalization;

namespace Zenvivia.Core.Customization;

/// <summary>The plugin upload's guard rails and copy, in one place so a screen cannot disagree
/// with the service about the limits.</summary>
public static class PluginUpload
{
    /// <summary>Largest archive the service accepts (200 MB).</summary>
    public const int MaxBytes = 200 * 1024 * 1024;

    /// <summary>What a plugin is and what the archive must contain.</summary>
    public const string Hint = "Архив .zip до 200 МБ с манифестом plugin.json в корне";

    /// <summary>Shown when an error carries no usable detail.</summary>
    public const string Fallback = "Не удалось загрузить плагин. Проверьте архив и попробуйте ещё раз.";

    /// <summary>The reason a picked file cannot be installed, or null when it is an archive
    /// small enough to send. Checked before any bytes are read.</summary>
    public static string? Validate(string fileName, long size)
    {
        // Lower-casing with the invariant culture makes the extension check ignore case, so
        // "PLUGIN.ZIP" passes. Only the file name is checked here.
        if (!fileName.ToLower(CultureInfo.InvariantCulture).EndsWith(".zip", StringComparison.Ordinal))
        {
            return "Плагин загружается zip-архивом";
        }
        // The limit is inclusive: 209,715,200 bytes passes, and one byte more fails.
        return size <= MaxBytes ? null : "Архив плагина больше 200 МБ";
    }

    /// <summary>The sentence to show for a failed upload; the service's own `detail` wins.</summary>
    public static string PluginMessage(this Exception error, string fallback)
    {
        var server = Customization.ServiceErrors.ServerError(error);
        if (server == null)
        {
            // When there is no server response, an ApiException shows its own message and any
            // other exception gets the fallback.
            return error is ApiException api ? api.Message : fallback;
        }
        if (JsonSupport.NonBlank(Json.At(server.Body, "detail")) is { } detail)
        {
            return detail;
        }
        // When detail is not plain text, its message field is tried, but only for statuses below
        // 500. Statuses of 500 and above always show the fallback.
        return server.Status < 500
            ? JsonSupport.NonBlank(Json.At(Json.At(server.Body, "detail"), "message")) ?? fallback
            : fallback;
    }
}
