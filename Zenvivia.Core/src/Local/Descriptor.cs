using System.Runtime.InteropServices;

namespace Zenvivia.Core.Local;

/// <summary>What one directory entry is, read without following a link.</summary>
internal readonly record struct EntryStatus(bool IsDirectory, bool IsRegularFile, bool IsSymbolicLink, long Size);

/// <summary>
/// An open directory that works with its entries by name and never follows a link: an entry that is a
/// link is reported as one, and opening it as a file or a directory fails with <see cref="FileFault.Link"/>.
/// </summary>
internal sealed partial class Descriptor
{
    private readonly string path;

    private Descriptor(string path) => this.path = path;

    /// <summary>Opens a directory by its (already resolved) absolute path.</summary>
    public static Descriptor Open(string path)
    {
        var status = StatusOf(path) ?? throw new FileFaultException(FileFault.NotFound, "нет такого файла или каталога");
        if (status.IsSymbolicLink) throw new FileFaultException(FileFault.Link, "это символическая ссылка");
        if (!status.IsDirectory) throw new FileFaultException(FileFault.NotDirectory, "это не каталог");
        return new Descriptor(path);
    }

    /// <summary>The entry at an absolute path, or null when nothing is there.</summary>
    public static EntryStatus? StatusOf(string absolutePath) => Guard(() =>
    {
        FileSystemInfo info = new FileInfo(absolutePath);
        if (!info.Exists && info.LinkTarget is null)
        {
            info = new DirectoryInfo(absolutePath);
            if (!info.Exists) return (EntryStatus?)null;
        }
        if (info.LinkTarget is not null) return new EntryStatus(false, false, true, 0);
        var isDirectory = info.Attributes.HasFlag(FileAttributes.Directory);
        var isRegular = !isDirectory && IsPlainFile(absolutePath);
        return new EntryStatus(isDirectory, isRegular, false, info is FileInfo file && !isDirectory ? file.Length : 0);
    });

    public EntryStatus? Status(string name) => StatusOf(Child(name));

    public Descriptor Directory(string name)
    {
        var status = Status(name) ?? throw new FileFaultException(FileFault.NotFound, "нет такого файла или каталога");
        if (status.IsSymbolicLink) throw new FileFaultException(FileFault.Link, "это символическая ссылка");
        if (!status.IsDirectory) throw new FileFaultException(FileFault.NotDirectory, "это не каталог");
        return new Descriptor(Child(name));
    }

    public void MakeDirectory(string name) => Guard(() =>
    {
        if (Status(name) is not null) throw new IOException("такой путь уже есть");
        System.IO.Directory.CreateDirectory(Child(name));
        return true;
    });

    public void Remove(string name, bool asDirectory) => Guard(() =>
    {
        var status = Status(name) ?? throw new FileFaultException(FileFault.NotFound, "нет такого файла или каталога");
        if (asDirectory)
        {
            if (!status.IsDirectory) throw new FileFaultException(FileFault.NotDirectory, "это не каталог");
            System.IO.Directory.Delete(Child(name), recursive: false);
        }
        else
        {
            if (status.IsDirectory) throw new FileFaultException(FileFault.IsDirectory, "это каталог");
            File.Delete(Child(name));
        }
        return true;
    });

    public IReadOnlyList<string> EntryNames() => Guard(() =>
        (IReadOnlyList<string>)[.. System.IO.Directory.EnumerateFileSystemEntries(path).Select(Path.GetFileName).OfType<string>()]);

    public Handle OpenRead(string name) => OpenFile(name, FileMode.Open, FileAccess.Read);

    /// <summary>Opens an existing file for writing without truncating it, or creates it.</summary>
    public Handle OpenWrite(string name) => OpenFile(name, FileMode.OpenOrCreate, FileAccess.ReadWrite);

    private Handle OpenFile(string name, FileMode mode, FileAccess access)
    {
        var status = Status(name);
        if (status is { IsSymbolicLink: true }) throw new FileFaultException(FileFault.Link, "это символическая ссылка");
        if (status is { IsDirectory: true }) throw new FileFaultException(FileFault.IsDirectory, "это каталог");
        return Guard(() => new Handle(
            new FileStream(Child(name), mode, access, FileShare.ReadWrite | FileShare.Delete), status is null or { IsRegularFile: true }));
    }

    private string Child(string name)
    {
        if (name.Length == 0 || name is "." or ".." || name.Contains('/') || (PathTools.WindowsStyle && name.Contains('\\')))
            throw new FileFaultException(FileFault.Invalid, "недопустимое имя");
        return Path.Combine(path, name);
    }

    /// <summary>
    /// FIFOs, sockets and devices show in .NET as files; their type bits (lstat's st_mode) tell them
    /// apart, so that nothing ever opens a FIFO and waits on it. Where the layout of lstat is not known
    /// here, a file counts as regular.
    /// </summary>
    private static unsafe bool IsPlainFile(string path)
    {
        if (OperatingSystem.IsWindows()) return true;
        var offset = OperatingSystem.IsMacOS() ? 4
            : RuntimeInformation.ProcessArchitecture == Architecture.X64 ? 24
            : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 16
            : -1;
        if (offset < 0) return true;
        var buffer = stackalloc byte[256];
        if (lstat(path, buffer) != 0) throw new FileFaultException(FileFault.NotFound, "нет такого файла или каталога");
        var mode = OperatingSystem.IsMacOS() ? *(ushort*)(buffer + offset) : *(uint*)(buffer + offset);
        return (mode & 0xF000) == 0x8000;
    }

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int lstat(string path, byte* buffer);

    private static T Guard<T>(Func<T> work)
    {
        try
        {
            return work();
        }
        catch (Exception error) when (error is not FileFaultException && FileFaultException.IsFileSystem(error))
        {
            throw FileFaultException.From(error);
        }
    }

    /// <summary>One open file.</summary>
    public sealed class Handle(FileStream stream, bool isRegularFile) : IDisposable
    {
        public bool IsRegularFile => isRegularFile;

        public long Length => Guard(() => stream.Length);

        public byte[] ReadPrefix(int count) => Guard(() =>
        {
            stream.Position = 0;
            var buffer = new byte[count];
            var read = stream.ReadAtLeast(buffer, count, throwOnEndOfStream: false);
            return buffer[..read];
        });

        /// <summary>The whole file; more than <paramref name="limit"/> bytes fails with <see cref="FileFault.TooBig"/>.</summary>
        public byte[] ReadAll(long limit) => Guard(() =>
        {
            stream.Position = 0;
            using var memory = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                memory.Write(buffer, 0, read);
                if (memory.Length > limit) throw new FileFaultException(FileFault.TooBig, "файл слишком большой");
            }
            return memory.ToArray();
        });

        public void Truncate() => Guard(() => { stream.SetLength(0); return true; });

        public void WriteAll(byte[] data) => Guard(() =>
        {
            stream.Position = 0;
            stream.Write(data);
            stream.Flush(flushToDisk: true);
            return true;
        });

        public void Dispose() => stream.Dispose();
    }
}
