using Zenvivia.Core;
using Zenvivia.Core.Local;
using Zenvivia.UI.Local;
using Zenvivia.UI.MenuBar;
using Zenvivia.UI.Settings;
using Zenvivia.UI.Settings.Tabs;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.App;

/// <summary>Созданная среда входа и её папка работы.</summary>
public sealed record LocalWork(ILocalEnvironment Environment, string StorageDirectory);

/// <summary>Исполнитель действий на экране и признак того, что экран включён.</summary>
public sealed record LocalScreen(IScreenActionPerformer Performer, bool IsOn);

/// <summary>
/// Новая среда при каждом входе. <c>Create</c> вызывайте вне UI-потока.
/// Ключ устройства грузится один раз и делится между входами.
/// </summary>
public sealed class LocalWorkSetup
{
    private readonly Func<AppServices, LocalWorkSetup, LocalScreen?, LocalWork> create;
    private readonly Func<AppServices, string?>? storage;
    private readonly Func<DeviceKey>? loadKey;
    private readonly System.Threading.Lock gate = new();
    private DeviceKey? key;

    public LocalWorkSetup(Func<AppServices, LocalWorkSetup, LocalWork> create, Func<DeviceKey>? loadKey = null)
    {
        // This constructor drops the screen argument, so its environments never get screen
        // controls. Storage stays unset, so StorageDirectory returns null.
        this.create = (services, setup, _) => create(services, setup);
        this.loadKey = loadKey;
    }

    /// <param name="storage">Папка кеша и обмена этого входа; нужна до старта, чтобы подключить подтверждение скриншотов.</param>
    public LocalWorkSetup(
        Func<AppServices, LocalWorkSetup, LocalScreen?, LocalWork> create,
        Func<AppServices, string?> storage,
        Func<DeviceKey>? loadKey = null)
    {
        this.create = create;
        this.storage = storage;
        this.loadKey = loadKey;
    }

    public bool HasDeviceKey => loadKey is not null;

    /// <summary>Ключ устройства; загрузка идёт один раз.</summary>
    public DeviceKey DeviceKey()
    {
        using System.Threading.Lock.Scope lockScope = gate.EnterScope();
        // The gate makes concurrent callers share one load. A load that throws leaves the key
        // unset, so the next call tries again. Without a loader, every call throws
        // DeviceKeyException.
        return key ??= (loadKey ?? throw new DeviceKeyException("У этой сборки нет ключа устройства.", null)).Invoke();
    }

    public string Sign(string message) => DeviceKey().Sign(message);

    public LocalWork Create(AppServices services, LocalScreen? screen = null) => create(services, this, screen);

    /// <summary>Папка работы входа; нужна до <see cref="Create"/>, чтобы подключить подтверждение скриншотов.</summary>
    public string? StorageDirectory(AppServices services) => storage?.Invoke(services);

    /// <summary>Номер сборки для сервера и карточки устройства.</summary>
    public static string AppVersion =>
        typeof(LocalWorkSetup).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    /// <summary>
    /// Обычный вход: среда собирается по настройкам, а ключ устройства хранится в файле рядом с сессией.
    /// <paramref name="post"/> переносит события среды на UI-поток.
    /// </summary>
    public static LocalWorkSetup Standard(AppSettings settings, Action<Action>? post = null) => new(
        (services, setup, screen) =>
        {
            LocalEnvironment.Configuration configuration = Configuration(settings, services);
            // Only a screen that is on adds the "screen" capability. A screen that is off still
            // hands its performer to the environment below.
            if (screen is { IsOn: true })
            {
                configuration = configuration with
                {
                    Device = configuration.Device with
                    {
                        Capabilities = [.. configuration.Device.Capabilities, "screen"],
                    },
                };
            }

            try
            {
                return new(
                    new LocalEnvironmentAdapter(
                        new LocalEnvironment(
                            configuration,
                            services.Auth,
                            setup.DeviceKey(),
                            new WorkspaceProvisioner(services.Api),
                            screen?.Performer,
                            null,
                            services.Transport),
                        post),
                    configuration.StorageDirectory);
            }
            catch (LocalStorageException error)
            {
                // Storage failures reach callers as the interface's LocalEnvironmentException, with the
                // original error's message.
                throw new Zenvivia.UI.Local.LocalEnvironmentException(error.Message);
            }
        },
        services => Configuration(settings, services).StorageDirectory,
        () => Zenvivia.Core.Local.DeviceKey.LoadOrCreate(
            new FileDeviceKeyStore(FileSessionStore.DefaultFolder(), "device-key.bin")));

    /// <summary>
    /// Creation and StorageDirectory both build their configuration here, so the folder reported
    /// before start is the folder the environment then uses.
    /// </summary>
    private static LocalEnvironment.Configuration Configuration(AppSettings settings, AppServices services)
    {
        // CharterText is a function, so the licence text is read when the environment asks for it,
        // not when this configuration is built.
        LocalEnvironment.Configuration configuration =
            LocalEnvironment.Configuration.Standard(services.Server, AppVersion)
            with
            { CharterText = () => settings.License.Text };
        // Вне Windows кеш и песочница живут в каталоге данных приложения.
        if (!OperatingSystem.IsWindows())
        {
            string application = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvivia");
            // The cache and the sandbox share the same application folder. On Windows the standard
            // configuration's folders are kept.
            configuration = configuration with
            {
                StorageDirectory = Path.Combine(application, "Local"),
                Sandbox = SandboxDefaults.Standard(configuration.HomeDirectory, application),
            };
        }

        return configuration;
    }
}
