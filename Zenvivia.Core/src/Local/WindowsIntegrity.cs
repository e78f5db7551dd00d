using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Zenvivia.Core.Local;

/// <summary>
/// Reads and writes the mandatory label of a file or folder as SDDL: Low is low integrity with no
/// write-up; Guarded is medium with no write-up (a low process reads, never writes); Sealed is medium
/// with no read, write or execute up.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsIntegrityLabeler : IIntegrityLabeler
{
    private const int SeFileObject = 1;
    private const int LabelSecurityInformation = 0x10;

    public IntegrityLabel Get(string path)
    {
        var error = GetNamedSecurityInfoW(path, SeFileObject, LabelSecurityInformation, 0, 0, 0, 0, out var descriptor);
        if (error != 0) throw new IntegrityLabelException($"не удалось прочитать метку «{path}»: {error}");
        try
        {
            if (!ConvertSecurityDescriptorToStringSecurityDescriptorW(descriptor, 1, LabelSecurityInformation, out var text, out _))
                throw new IntegrityLabelException($"не удалось прочитать метку «{path}»");
            try
            {
                var sddl = Marshal.PtrToStringUni(text) ?? "";
                var start = sddl.IndexOf("(ML;", StringComparison.Ordinal);
                if (start < 0) return IntegrityLabel.None;
                var ace = sddl[(start + 1)..sddl.IndexOf(')', start)].Split(';');
                return (ace[2], ace[5]) switch
                {
                    ("NW", "LW") => IntegrityLabel.Low,
                    ("NW", "ME") => IntegrityLabel.Guarded,
                    ("NRNWNX", "ME") => IntegrityLabel.Sealed,
                    _ => IntegrityLabel.Other,
                };
            }
            finally { LocalFree(text); }
        }
        finally { LocalFree(descriptor); }
    }

    public void Set(string path, IntegrityLabel label, bool isDirectory)
    {
        var inherit = isDirectory ? "OICI" : "";
        var ace = label switch
        {
            IntegrityLabel.Low => $"(ML;{inherit};NW;;;LW)",
            IntegrityLabel.Guarded => $"(ML;{inherit};NW;;;ME)",
            IntegrityLabel.Sealed => $"(ML;{inherit};NRNWNX;;;ME)",
            _ => null,
        };
        if (ace is null) { Clear(path); return; }
        Apply(path, "S:" + ace);
    }

    /// <summary>Removes the explicit label, so the inherited one applies again.</summary>
    public void Clear(string path) => Apply(path, "S:");

    private static void Apply(string path, string sddl)
    {
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out var descriptor, out _))
            throw new IntegrityLabelException($"не удалось составить метку для «{path}»");
        try
        {
            if (!GetSecurityDescriptorSacl(descriptor, out _, out var sacl, out _))
                throw new IntegrityLabelException($"не удалось составить метку для «{path}»");
            var error = SetNamedSecurityInfoW(path, SeFileObject, LabelSecurityInformation, 0, 0, 0, sacl);
            if (error != 0) throw new IntegrityLabelException($"не удалось поставить метку на «{path}»: {error}");
        }
        finally { LocalFree(descriptor); }
    }

    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int GetNamedSecurityInfoW(string name, int type, int information, nint owner, nint group, nint dacl, nint sacl, out nint descriptor);

    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SetNamedSecurityInfoW(string name, int type, int information, nint owner, nint group, nint dacl, nint sacl);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ConvertSecurityDescriptorToStringSecurityDescriptorW(nint descriptor, int revision, int information, out nint text, out int length);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string text, int revision, out nint descriptor, out int length);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSecurityDescriptorSacl(nint descriptor, [MarshalAs(UnmanagedType.Bool)] out bool present, out nint sacl, [MarshalAs(UnmanagedType.Bool)] out bool defaulted);

    [LibraryImport("kernel32.dll")]
    private static partial nint LocalFree(nint memory);
}

/// <summary>
/// Holds a file or folder open without delete or write sharing, so it cannot be renamed or replaced
/// while its label is in force.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsPathPinner : IPathPinner
{
    public IDisposable Pin(string path, bool isDirectory)
    {
        var handle = CreateFileW(path, 0x80000000, 0x1, 0, 3, isDirectory ? 0x02000000u | 0x00200000u : 0x00200000u, 0);
        if (handle.IsInvalid)
            throw new IntegrityLabelException($"не удалось закрепить «{path}»: {Marshal.GetLastPInvokeError()}");
        return handle;
    }

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
}
