namespace Zenvivia.Core.Local;

using System.Text.Json.Nodes;
using System.Threading;
using SystemIO = System.IO;

/// <summary>Состояние папки по умолчанию на этой машине: переключатель команд, режим и доступ к сети, сохраняемые в файле; сам каталог — в домашнем.</summary>
internal sealed class DefaultFolderStore(string filePath, string homeDirectory, IEnumerable<string> protectedPaths)
{
    private readonly string homePath = PathTools.Canonical(homeDirectory);
    private readonly string directory = PathTools.Join(PathTools.Canonical(homeDirectory), DefaultFolder.DirectoryName);
    private readonly IReadOnlyList<string> protectedPaths = [.. protectedPaths.Select(PathTools.Canonical)];
    /// <summary>
    /// When reading yields null, the defaults apply: commands on, mode Ask, no network setting.
    /// </summary>
    private Settings settings = LocalStorage.Read(filePath, Settings.FromJson) ?? new();
    private readonly Lock gate = new();

    public bool IsEnabled { get { using (gate.EnterScope()) return settings.IsEnabled; } }

    /// <summary>Папка по умолчанию, собранная заново из каталога и текущих настроек, взятых одним снимком.</summary>
    public WorkspaceFolder Folder()
    {
        Settings current;
        // Settings is an immutable record, so copying the reference under the lock gives one
        // consistent snapshot. The folder is built outside the lock.
        using (gate.EnterScope()) current = settings;
        // The stored mode passes through Permitted again, so a mode outside Modes never reaches a
        // folder. The path falls back to the unresolved directory when RealPath gives null.
        return new WorkspaceFolder
        {
            WorkspaceId = DefaultFolder.WorkspaceId, Name = DefaultFolder.Title, Path = PathTools.RealPath(directory) ?? directory,
            Mode = DefaultFolder.Permitted(current.Mode), Network = current.Network, AddedAt = DateTimeOffset.UnixEpoch,
        };
    }

    /// <summary>Создаёт каталог папки, если его нет, проверяет его и возвращает папку; при сбое — ошибка действия с подсказкой для человека.</summary>
    public WorkspaceFolder Prepare()
    {
        var display = PathTools.Display(directory, homePath);
        // Something already at the path that is not a directory is left as it is, and Validate
        // decides on it.
        if (!SystemIO.Directory.Exists(directory) && !SystemIO.File.Exists(directory))
        {
            try { SystemIO.Directory.CreateDirectory(directory); }
            catch (Exception ex) when (ex is SystemIO.IOException or UnauthorizedAccessException or NotSupportedException)
            {
                throw new ActionException(ActionErrorCode.Internal,
                    $"Не удалось создать папку по умолчанию {display}: {ex.Message} "
                    + "Скажите об этом человеку: он может выбрать для чата другую папку.");
            }
        }

        // Validation runs even on a folder just created.
        try { WorkspaceFolders.Validate(directory, homePath, protectedPaths); }
        catch (WorkspaceFolderException ex)
        {
            throw new ActionException(ActionErrorCode.WorkspaceUnknown,
                $"С папкой по умолчанию {display} работать нельзя: {ex.Message} "
                + "Скажите об этом человеку: он может выбрать для чата другую папку.");
        }

        return Folder();
    }

    /// <summary>Записать переключатель; без перемены — ничего.</summary>
    public void SetEnabled(bool isOn)
    {
        // The lock is held across the file write, so writes happen one at a time.
        using var write = gate.EnterScope();
        if (isOn == settings.IsEnabled) return;
        var next = settings with { IsEnabled = isOn };
        // Выключение действует сразу, даже если запись на диск не удастся.
        if (!isOn) { settings = next; }
        // If the write throws, turning on does not take effect.
        LocalStorage.Write(next.Json, filePath);
        settings = next;
    }

    /// <summary>Записать режим, приведённый через <see cref="DefaultFolder.Permitted"/>; без перемены — ничего.</summary>
    public void SetMode(FolderMode mode) => Update(current => current with { Mode = DefaultFolder.Permitted(mode) });

    /// <summary>Записать доступ чатов к сети; без перемены — ничего.</summary>
    public void SetNetwork(NetworkAccess? network) => Update(current => current with { Network = network });

    /// <summary>Изменить настройки и записать их, если они стали другими. Новое значение строится от прочитанного под той же блокировкой, чтобы параллельные изменения не затирали друг друга.</summary>
    private void Update(Func<Settings, Settings> change)
    {
        using var write = gate.EnterScope();
        var next = change(settings);
        // Record equality compares every field, so an unchanged value skips the write.
        if (next == settings) { return; }
        // Memory changes only after the write succeeds. A failed write leaves the last saved
        // value.
        LocalStorage.Write(next.Json, filePath);
        settings = next;
    }

    /// <summary>Сохраняемые настройки папки по умолчанию.</summary>
    private sealed record Settings(
        bool IsEnabled = true,
        FolderMode Mode = FolderMode.Ask,
        NetworkAccess? Network = null)
    {
        /// <summary>Настройки в том виде, в каком они лежат в файле.</summary>
        public JsonObject Json
        {
            get
            {
                var json = new JsonObject { ["enabled"] = IsEnabled, ["mode"] = FolderModes.Wire(Mode) };
                // A null Network leaves the key out, and FromJson reads a missing key as the
                // default null.
                if (Network is { } network) json["network"] = NetworkAccesses.Wire(network);
                return json;
            }
        }

        public static Settings? FromJson(JsonNode node)
        {
            if (node is not JsonObject obj) return null;
            var settings = new Settings();
            // A missing key keeps its default, but a key that is present and fails to parse
            // rejects the whole file, not just that field.
            if (obj["enabled"] is { } enabledNode) { if (Zenvivia.Core.Json.Bool(enabledNode) is not { } isEnabled) return null; settings = settings with { IsEnabled = isEnabled }; }
            if (obj["mode"] is { } modeNode) { if (FolderModes.Parse(Zenvivia.Core.Json.Str(modeNode)) is not { } mode) return null; settings = settings with { Mode = mode }; }
            if (obj["network"] is { } netNode) { if (NetworkAccesses.Parse(Zenvivia.Core.Json.Str(netNode)) is not { } network) return null; settings = settings with { Network = network }; }
            return settings;
        }
    }
}
