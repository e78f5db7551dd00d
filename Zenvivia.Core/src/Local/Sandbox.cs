using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvivia.Core.Local;

/// <summary>
/// Общий рацион песочницы, одинаковый на всех системах: писать можно только в рабочую папку, во временные каталоги и в каталоги кэшей пакетов, секреты закрыты.
/// <para>
/// Сам способ изоляции зависит от системы (macOS — программа песочницы, Windows — метка «низкой целостности»), поэтому здесь только списки каталогов, из которых каждая реализация строит свой профиль.
/// </para>
/// </summary>
public sealed record SandboxDefaults
{
    /// <summary>Временные каталоги, доступные для записи каждой команде.</summary>
    public IReadOnlyList<string> TemporaryDirectories { get; init; }

    /// <summary>Записываемые каталоги кэшей пакетов, общие для всех команд.</summary>
    public IReadOnlyList<string> WritableServiceDirectories { get; init; }

    /// <summary>Пути, закрытые и для чтения, и для записи: ключи, входы инструментов, хранилища браузеров и менеджеров паролей.</summary>
    public IReadOnlyList<string> DeniedPaths { get; init; }

    /// <summary>Пути, закрытые только для чтения.</summary>
    public IReadOnlyList<string> ReadGuardedPaths { get; init; }

    /// <param name="temporaryDirectories">временные каталоги; каждый канонизируется.</param>
    /// <param name="writableServiceDirectories">каталоги кэшей пакетов; каждый канонизируется.</param>
    /// <param name="deniedPaths">пути, закрытые полностью; каждый канонизируется.</param>
    /// <param name="readGuardedPaths">пути, закрытые только для чтения; каждый канонизируется.</param>
    public SandboxDefaults(IEnumerable<string> temporaryDirectories, IEnumerable<string> writableServiceDirectories,
        IEnumerable<string> deniedPaths, IEnumerable<string>? readGuardedPaths = null)
    {
        // Each list is copied into a new list, so later changes to the caller's sequences do not
        // reach the ratio. Every path is canonicalized before it is stored.
        var tmp = new List<string>(); tmp.AddRange(temporaryDirectories.Select(PathTools.Canonical)); TemporaryDirectories = tmp;
        var service = new List<string>(); service.AddRange(writableServiceDirectories.Select(PathTools.Canonical)); WritableServiceDirectories = service;
        var denied = new List<string>(); denied.AddRange(deniedPaths.Select(PathTools.Canonical)); DeniedPaths = denied;
        // A null read-guarded list becomes an empty list, so ReadGuardedPaths is never null.
        var readGuarded = new List<string>(); readGuarded.AddRange((readGuardedPaths ?? []).Select(PathTools.Canonical)); ReadGuardedPaths = readGuarded;
    }

    /// <summary>
    /// Рацион по умолчанию для системы, на которой запущена программа.
    /// </summary>
    /// <param name="home">домашняя папка пользователя.</param>
    /// <param name="applicationData">папка внутренних данных программы; закрыта полностью, а на Windows её подкаталог Secrets ещё и закрыт для чтения.</param>
    public static SandboxDefaults Standard(string home, string applicationData)
    {
        // On Windows, commands write only under the LocalLow root. A low-integrity process cannot
        // write to ordinary medium-integrity folders, so its temp and cache folders must live
        // there.
        if (OperatingSystem.IsWindows())
        {
            var low = Sandbox.WindowsLowRoot(home);
            return new SandboxDefaults(
                temporaryDirectories: [Path.Combine(low, "Temp")],
                writableServiceDirectories: [Path.Combine(low, "Caches")],
                deniedPaths: [.. Sandbox.WindowsSecretLocations(home), applicationData],
                readGuardedPaths: [.. Sandbox.WindowsReadGuardedLocations(home), Path.Combine(applicationData, "Secrets")]);
        }

        // Outside Windows there is no read-guarded list, so every secret path is closed for both
        // reading and writing.
        return new SandboxDefaults(
            temporaryDirectories: Sandbox.SystemTemporaryDirectories(),
            writableServiceDirectories: Sandbox.PackageCacheDirectories(home),
            deniedPaths: [.. Sandbox.SecretLocations(home), applicationData]);
    }

    /// <summary>
    /// Lists are compared by content and in order. The same paths in a different order make the
    /// ratios unequal.
    /// </summary>
    public bool Equals(SandboxDefaults? other) =>
        other is not null
        && TemporaryDirectories.SequenceEqual(other.TemporaryDirectories)
        && WritableServiceDirectories.SequenceEqual(other.WritableServiceDirectories)
        && DeniedPaths.SequenceEqual(other.DeniedPaths)
        && ReadGuardedPaths.SequenceEqual(other.ReadGuardedPaths);

    /// <summary>
    /// The hash uses only two counts. Equal ratios always have equal counts, so this stays
    /// consistent with Equals, though unequal ratios often collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(TemporaryDirectories.Count, DeniedPaths.Count);
}

/// <summary>
/// Песочница macOS для команд: профиль на языке правил программы песочницы и списки каталогов, из которых строится рацион на каждой системе.
/// </summary>
public static class Sandbox
{
    /// <summary>Программа песочницы macOS.</summary>
    public const string Executable = "/usr/bin/sandbox-exec";

    /// <summary>
    /// confstr is called only on macOS, from SystemTemporaryDirectories.
    /// </summary>
    [DllImport("libc", EntryPoint = "confstr")]
    private static extern nuint confstr(int name, byte[] buffer, nuint length);

    /// <summary>
    /// Пути секретов на macOS, закрытые полностью: ключи, входы инструментов, хранилища браузеров и менеджеров паролей, а также системные брелоки.
    /// </summary>
    public static IReadOnlyList<string> SecretLocations(string home) =>
        [.. new[]
        {
            // ключи машины и разработчика
            ".ssh", ".gnupg", "Library/Keychains",

            // записанные в файлы входы инструментов
            ".aws", ".azure", ".config/gcloud", ".kube", ".docker/config.json", ".netrc",
            ".git-credentials", ".config/gh", ".password-store",

            // браузеры: хранилища и признаки входа
            "Library/Safari", "Library/Cookies", "Library/Containers/com.apple.Safari",
            "Library/Application Support/Google/Chrome",
            "Library/Application Support/Chromium",
            "Library/Application Support/Firefox",
            "Library/Application Support/Microsoft Edge",
            "Library/Application Support/BraveSoftware",
            "Library/Application Support/Yandex/YandexBrowser",
            "Library/Application Support/Arc",
            "Library/Application Support/com.operasoftware.Opera",
            "Library/Application Support/Vivaldi",

            // менеджеры паролей
            "Library/Application Support/1Password", "Library/Group Containers/2BUA8C4S2C.com.1password",
            "Library/Application Support/Bitwarden", "Library/Application Support/KeePassXC",
            "Library/Application Support/LastPass",
        }.Select(name => home + "/" + name), "/Library/Keychains"];

    /// <summary>
    /// Пути Windows, закрытые полностью: всё, что закрыто для чтения, хранилища учётных данных и ключей Windows, браузеров и менеджеров паролей.
    /// </summary>
    public static IReadOnlyList<string> WindowsSecretLocations(string home) =>
        [.. WindowsReadGuardedLocations(home),
            Path.Combine(home, @"AppData\Local\Microsoft\Credentials"),
            Path.Combine(home, @"AppData\Roaming\Microsoft\Credentials"),
            Path.Combine(home, @"AppData\Local\Microsoft\Vault"),
            Path.Combine(home, @"AppData\Roaming\Microsoft\Vault"),
            Path.Combine(home, @"AppData\Roaming\Microsoft\Protect"),
            Path.Combine(home, @"AppData\Roaming\Microsoft\Crypto"),
            Path.Combine(home, @"AppData\Roaming\Microsoft\SystemCertificates"),
            // браузеры и менеджеры паролей
            Path.Combine(home, @"AppData\Local\Google\Chrome\User Data"),
            Path.Combine(home, @"AppData\Local\Chromium\User Data"),
            Path.Combine(home, @"AppData\Roaming\Mozilla\Firefox"),
            Path.Combine(home, @"AppData\Local\Mozilla\Firefox"),
            Path.Combine(home, @"AppData\Local\Microsoft\Edge\User Data"),
            Path.Combine(home, @"AppData\Local\BraveSoftware"),
            Path.Combine(home, @"AppData\Local\Yandex\YandexBrowser\User Data"),
            Path.Combine(home, @"AppData\Roaming\Opera Software"),
            Path.Combine(home, @"AppData\Local\Vivaldi\User Data"),
            Path.Combine(home, @"AppData\Local\1Password"),
            Path.Combine(home, @"AppData\Roaming\Bitwarden"),
            Path.Combine(home, @"AppData\Roaming\KeePassXC"),
            Path.Combine(home, @"AppData\Roaming\KeePass"),
            Path.Combine(home, @"AppData\Local\LastPass"),
        ];

    /// <summary>Пути Windows, закрытые для чтения: ключи SSH и GnuPG и входы инструментов разработчика.</summary>
    public static IReadOnlyList<string> WindowsReadGuardedLocations(string home) =>
        [Path.Combine(home, @".ssh"), Path.Combine(home, @".gnupg"),
            Path.Combine(home, @"AppData\Roaming\gnupg"),
            Path.Combine(home, @".aws"), Path.Combine(home, @".azure"), Path.Combine(home, @".kube"),
            Path.Combine(home, @".docker\config.json"), Path.Combine(home, @".config\gcloud"),
            Path.Combine(home, @"AppData\Roaming\gcloud"),
            Path.Combine(home, @".netrc"), Path.Combine(home, @"_netrc"), Path.Combine(home, @".git-credentials"),
            Path.Combine(home, @".config\gh"), Path.Combine(home, @"AppData\Roaming\GitHub CLI"), Path.Combine(home, @".password-store")];

    /// <summary>
    /// Корень низкой целостности на Windows: папка в LocalLow, куда команды могут писать.
    /// </summary>
    public static string WindowsLowRoot(string home) => Path.Combine(home, "AppData", "LocalLow", "Zenvivia");

    /// <summary>
    /// Каталоги кэшей пакетов в домашней папке, куда пишут установщики пакетов и сборщики.
    /// </summary>
    public static IReadOnlyList<string> PackageCacheDirectories(string home) =>
        [.. new[]
        {
            // диспетчеры пакетов JavaScript и pip
            ".npm", ".cache", ".yarn/cache", ".pnpm-store", ".bun/install/cache",
            "Library/Caches/pip", "Library/Caches/Yarn", "Library/Caches/pnpm", "Library/pnpm/store",

            // Swift и CocoaPods, кэш сборки Go
            "Library/Caches/org.swift.swiftpm", "Library/Caches/CocoaPods", "Library/Caches/go-build",

            // пакеты Rust и модули Go
            ".cargo/registry", ".cargo/git", "go/pkg/mod",

            // JVM: Gradle и Maven
            ".gradle/caches", ".m2/repository",
        }.Select(name => home + "/" + name)];

    /// <summary>
    /// Returns the temporary directories that commands may write to.
    /// </summary>
    public static IReadOnlyList<string> SystemTemporaryDirectories()
    {
        if (!OperatingSystem.IsMacOS())
        {
            // On systems other than macOS there is no confstr lookup, only the two fixed
            // directories.
            return ["/tmp", "/var/tmp"];
        }

        // On macOS, /tmp and /var/tmp are symlinks into /private, so the real paths are listed.
        var directories = new List<string> { "/private/tmp", "/private/var/tmp" };
        // Each confstr name that yields a non-empty string adds one more directory.
        foreach (int name in new[] { 65537, 65538 })
        {
            var buffer = new byte[1024];
            // confstr returns the full length including the terminating NUL, or 0 when there is no
            // value.
            nuint length = confstr(name, buffer, (nuint)buffer.Length);
            // Length 1 means an empty string. A length above the buffer size means the value was
            // truncated, so it is skipped. For example, a length of 20 decodes 19 bytes.
            if (length > 1 && length <= (nuint)buffer.Length)
            {
                directories.Add(Encoding.UTF8.GetString(buffer, 0, (int)length - 1));
            }
        }

        return directories;
    }

    /// <summary>Аргументы программы песочницы: `-p`, профиль, затем команда с её аргументами.</summary>
    public static IReadOnlyList<string> Arguments(SandboxConfiguration configuration, IEnumerable<string> command)
    {
        // The profile text is passed inline after -p. The original executable then comes first
        // among the command words.
        var arguments = new List<string> { "-p", Profile(configuration) };
        arguments.AddRange(command);
        return arguments;
    }

    /// <summary>Профиль песочницы macOS на языке её правил.</summary>
    public static string Profile(SandboxConfiguration configuration)
    {
        // "deny default" closes everything that is not allowed below. Later matching rules
        // override earlier ones, so the deny rules come after the broad allows.
        var lines = new List<string> { "(version 1)", "(deny default)" };

        // процессы, сигналы и системные службы, без которых команды не запускаются
        lines.Add("(allow process-exec)");
        // Signals and process information are limited to processes in the same sandbox.
        lines.Add("(allow process-fork)");
        lines.Add("(allow signal (target same-sandbox))");
        lines.Add("(allow process-info* (target same-sandbox))");
        lines.Add("(allow system-sched)");
        lines.Add("(allow sysctl-read)");
        lines.Add("(allow user-preference-read)");
        lines.Add("(allow ipc-posix-sem)");
        lines.Add("(allow ipc-posix-shm*)");
        lines.Add("(allow pseudo-tty)");
        lines.Add("(allow file-ioctl)");
        lines.Add(Mach("com.apple.system.opendirectoryd.libinfo", "com.apple.system.opendirectoryd.membership",
            "com.apple.bsd.dirhelper", "com.apple.system.notification_center", "com.apple.system.logger",
            "com.apple.logd", "com.apple.cfprefsd.daemon", "com.apple.cfprefsd.agent", "com.apple.FSEvents"));

        // чтение открыто целиком, запись в устройства — только в служебные и терминальные
        lines.Add("(allow file-read*)");
        // Device writes are limited to these nodes. /dev/fd/N lets a command write through
        // descriptors it already holds.
        lines.Add("(allow file-write-data (literal \"/dev/null\") (literal \"/dev/zero\") (literal \"/dev/tty\") (literal \"/dev/dtracehelper\") (literal \"/dev/ptmx\") (regex #\"^/dev/fd/[0-9]+$\") (regex #\"^/dev/ttys[0-9]+$\"))");

        // запись только в рабочую папку, временные каталоги и кэши пакетов
        var writable = new[] { configuration.Workspace }
            .Concat(configuration.TemporaryDirectories)
            .Concat(configuration.WritableServiceDirectories);
        // The workspace comes first. subpath covers each directory and everything below it.
        lines.Add("(allow file-write*" + string.Concat(writable.Select(path => " (subpath " + Quoted(path) + ")")) + ")");

        // правила видимости рабочего места
        foreach (var rule in configuration.HiddenRules)
        {
            // rule.Regex is inserted unescaped, so it must already be a valid profile regex
            // without a bare double quote.
            string filter = "(regex #\"" + rule.Regex + "\")";
            // Hide closes matching paths and Reveal reopens them. Any other effect only forbids
            // deleting matching directories.
            lines.Add(rule.Effect switch
            {
                IgnoreRules.SandboxEffect.Hide => "(deny file-read* file-write* " + filter + ")",
                IgnoreRules.SandboxEffect.Reveal => "(allow file-read* file-write* " + filter + ")",
                _ => "(deny file-write-unlink (require-all (vnode-type DIRECTORY) " + filter + "))",
            });
        }

        // скрытые файлом правил файлы закрыты для записи
        foreach (var rule in new IgnoreRules("/.zenviviaignore").SandboxRules(configuration.Workspace))
        {
            // Only Hide rules are used, and only writing is denied. Reading these files stays
            // allowed by the earlier file-read* rule.
            if (rule.Effect == IgnoreRules.SandboxEffect.Hide)
            {
                lines.Add("(deny file-write* (regex #\"" + rule.Regex + "\"))");
            }
        }

        // An empty list is skipped because a deny rule without filters would match every path. The
        // rule comes after the write allows, so denied paths win even inside the workspace.
        if (configuration.DeniedPaths.Count > 0)
        {
            lines.Add("(deny file-read* file-write*" + string.Concat(configuration.DeniedPaths.Select(path => " (subpath " + Quoted(path) + ")")) + ")");
        }

        // Without Allow, "deny default" keeps sockets and the network services closed.
        if (configuration.Network == NetworkAccess.Open)
        {
            // сеть открывается только по политике
            lines.Add("(allow network*)");
            lines.Add("(allow system-socket)");
            lines.Add(Mach("com.apple.SystemConfiguration.configd", "com.apple.SystemConfiguration.DNSConfiguration",
                "com.apple.dnssd.service", "com.apple.networkd", "com.apple.trustd", "com.apple.trustd.agent",
                "com.apple.ocspd"));
        }

        // Rules are joined one per line, with a trailing newline.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// All names go into one mach-lookup rule.
    /// </summary>
    private static string Mach(params string[] names) =>
        "(allow mach-lookup" + string.Concat(names.Select(name => " (global-name " + Quoted(name) + ")")) + ")";

    /// <summary>
    /// Backslashes are escaped before quotes. The reverse order would double the backslash added
    /// for each quote. For example, a"b becomes "a\"b".
    /// </summary>
    private static string Quoted(string text) => "\"" + text.Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}

/// <summary>
/// Ошибка песочницы: команду нельзя запустить в изоляции.
/// </summary>
internal sealed class SandboxException : Exception
{
    public SandboxException(string message) : base(message) { }
}
