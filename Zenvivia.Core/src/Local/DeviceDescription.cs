using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

/// <summary>
/// The device identity the client registers with the server: the machine's name, hardware model,
/// OS version, app version and the capabilities it advertises. It is sent again on every
/// registration call, so it describes the live state of this host.
/// </summary>
public sealed record DeviceDescription
{
    public required string Name { get; init; }

    public required string Model { get; init; }

    public required string OsVersion { get; init; }

    public required string AppVersion { get; init; }

    /// <summary>Capability names the device advertises; defaults to <c>files</c> and <c>commands</c>.</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = ["files", "commands"];

    /// <summary>
    /// Capabilities is a list, which record equality would compare by reference. SequenceEqual
    /// compares the names in order, so ["files","commands"] and ["commands","files"] are not equal.
    /// </summary>
    public bool Equals(DeviceDescription? other) =>
        other is not null
        && Name == other.Name
        && Model == other.Model
        && OsVersion == other.OsVersion
        && AppVersion == other.AppVersion
        && Capabilities.SequenceEqual(other.Capabilities);

    /// <summary>
    /// Capabilities is left out of the hash. Equal descriptions still hash alike, because the four
    /// strings combined here must then match.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Model, OsVersion, AppVersion);

    /// <summary>
    /// The hardware model name: on Windows the BIOS manufacturer and product registry values,
    /// on macOS <c>sysctlbyname("hw.model")</c>, on Linux the DMI <c>product_name</c>.
    /// <c>null</c> when the platform exposes none.
    /// </summary>
    private static string? HardwareModel()
    {
        // If the model cannot be read on any platform, including libc lacking a sysctlbyname entry
        // point, the result is null rather than an exception.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return WindowsModel();
            }

            if (OperatingSystem.IsMacOS())
            {
                return MacModel();
            }

            const string productName = "/sys/devices/virtual/dmi/id/product_name";
            // This line is also reached on any OS other than Windows and macOS. A missing file or
            // a blank product name yields null.
            return File.Exists(productName) ? File.ReadAllText(productName).Trim() is { Length: > 0 } value ? value : null : null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Security.SecurityException or EntryPointNotFoundException or DllNotFoundException)
        {
            return null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? WindowsModel()
    {
        using var bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var manufacturer = (bios?.GetValue("SystemManufacturer") as string)?.Trim();
        var product = (bios?.GetValue("SystemProductName") as string)?.Trim();
        // Blank or missing parts are dropped. "Vendor" and "Model 5" give "Vendor Model 5", one
        // missing part gives the other alone, and an absent BIOS key gives null.
        var joined = string.Join(' ', new[] { manufacturer, product }.Where(static part => !string.IsNullOrEmpty(part)));
        return joined.Length > 0 ? joined : null;
    }

    private static string? MacModel()
    {
        nuint size = 0;
        // The first call only asks for the buffer size. A size of 1 or less leaves no room for any
        // character before the terminator.
        if (sysctlbyname("hw.model", null, ref size, 0, 0) != 0 || size <= 1)
        {
            return null;
        }

        var buffer = new byte[(int)size];
        if (sysctlbyname("hw.model", buffer, ref size, 0, 0) != 0)
        {
            return null;
        }

        // The value is NUL-terminated. Without a terminator, the whole buffer is decoded.
        var terminator = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, terminator < 0 ? buffer.Length : terminator);
    }

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string name,
        byte[]? value,
        ref nuint size,
        nint newValue,
        nuint newSize);

    /// <summary>The description in its wire form.</summary>
    internal JsonObject Json => new()
    {
        ["name"] = Name,
        ["model"] = Model,
        ["os_version"] = OsVersion,
        ["app_version"] = AppVersion,
        ["capabilities"] = new JsonArray(Capabilities.Select(name => (JsonNode?)name).ToArray()),
    };

    internal static DeviceDescription? FromJson(JsonNode node)
    {
        // A single non-string capability rejects the whole description. An empty capabilities
        // array is accepted.
        if (Core.Json.Str(node.At("name")) is not { } name
            || Core.Json.Str(node.At("model")) is not { } model
            || Core.Json.Str(node.At("os_version")) is not { } osVersion
            || Core.Json.Str(node.At("app_version")) is not { } appVersion
            || node.At("capabilities") is not JsonArray capabilities
            || capabilities.Any(item => Core.Json.Str(item) is null))
        {
            return null;
        }

        return new DeviceDescription
        {
            Name = name,
            Model = model,
            OsVersion = osVersion,
            AppVersion = appVersion,
            Capabilities = [.. capabilities.Select(item => Core.Json.Str(item)!)],
        };
    }

    /// <summary>This host's description: the machine's name, its hardware model
    /// (<see cref="HardwareModel"/>), the OS version as major.minor[.build], the given app
    /// version and the default <see cref="Capabilities"/>. Name and model fall back to a
    /// generic computer name when unavailable.</summary>
    public static DeviceDescription Current(string appVersion)
    {
        var osVersion = Environment.OSVersion.Version;
        var host = Environment.MachineName;
        return new DeviceDescription
        {
            Name = string.IsNullOrWhiteSpace(host) ? "Компьютер" : host,
            Model = HardwareModel() ?? "Компьютер",
            OsVersion = $"{osVersion.Major}.{osVersion.Minor}{(osVersion.Build > 0 ? $".{osVersion.Build}" : "")}",
            AppVersion = appVersion,
        };
    }
}
