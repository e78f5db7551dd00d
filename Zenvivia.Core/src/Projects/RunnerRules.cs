using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// Правила раннеров: проверяют черновик формы, выводят подписи, тон и числа загрузки и формируют команду установки.
/// </summary>
public static class RunnerRules
{
    /// <summary>Протоколы, которые принимаются в адресе раннера.</summary>
    private static readonly string[] Schemes = ["https://", "http://"];

    /// <summary>
    /// Formats interpolated numbers with the invariant culture, so the labels do not change with
    /// the user's current culture.
    /// </summary>
    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    /// <summary>Подпись состояния раннера; незнакомое состояние показывается как есть.</summary>
    public static string StatusLabel(string status) => status switch
    {
        "unknown" => "не проверялся",
        "online" => "в сети",
        "offline" => "не отвечает",
        "error" => "ошибка",
        _ => status,
    };

    /// <summary>Каким цветом подсветить состояние.</summary>
    public static StatusTone StatusTone(string status) => status switch
    {
        "online" => Projects.StatusTone.Success,
        "offline" => Projects.StatusTone.Warning,
        "error" => Projects.StatusTone.Danger,
        _ => Projects.StatusTone.Neutral,
    };

    /// <summary>Как показать вид раннера; незнакомый вид показывается как есть.</summary>
    public static string KindLabel(string kind) => kind switch
    {
        "docker" => "Docker",
        "microvm" => "microVM",
        "device" => "Компьютер",
        _ => kind,
    };

    /// <summary>Подпись состояния установки; незнакомое состояние показывается как есть.</summary>
    public static string ProvisionStatusLabel(string status) => status switch
    {
        "idle" => "не устанавливался",
        "running" => "устанавливается",
        "done" => "установлен",
        "failed" => "установка не удалась",
        _ => status,
    };

    /// <summary>Подпись шага установки.</summary>
    public static string ProvisionStepLabel(string step) => step switch
    {
        "connect" => "Подключение по SSH",
        "sudo" => "Права администратора",
        "docker" => "Docker и compose",
        "upload" => "Исходники раннера",
        "build" => "Сборка образов",
        "start" => "Запуск раннера",
        "firewall" => "Порт 8090 в файрволе",
        "verify" => "Проверка снаружи",
        "error" => "Ошибка",
        _ => step,
    };

    /// <summary>Текст и подсказка о местах для воркспейсов, которые сообщает раннер.</summary>
    public static (string Text, string Hint) Capacity(Runner runner)
    {
        // A missing or non-positive total means no capacity data at all. The free count is only
        // looked at once a positive total exists.
        if (runner.SlotsTotal is not { } total || total <= 0)
            return ("—", "Нет данных о доступных местах");
        // Example: SlotsTotal 4 with SlotsFree null gives "—/4". With SlotsFree 3 it gives "3/4".
        if (runner.SlotsFree is not { } free || free < 0)
            return (Invariant($"—/{total}"), Invariant($"Всего {total} мест; свободные места не сообщены"));
        return (Invariant($"{free}/{total}"), Invariant($"Свободно {free} из {total} мест для воркспейсов"));
    }

    /// <summary>Описание проблемы для раннера с ошибкой или не отвечающего; иначе null.</summary>
    public static string? Problem(Runner runner) => runner.Status is "error" or "offline"
        ? runner.LastError ?? StatusLabel(runner.Status)
        : null;

    /// <summary>Уведомление после проверки раннера.</summary>
    public static Notice CheckNotice(Runner runner) => runner.Status == "online"
        ? new Notice($"Раннер «{runner.Name}» в сети", Projects.StatusTone.Success)
        : new Notice($"Раннер «{runner.Name}»: {runner.LastError ?? StatusLabel(runner.Status)}", Projects.StatusTone.Danger);

    /// <summary>Уведомление после добавления раннера.</summary>
    public static Notice AddedNotice(Runner runner) => runner switch
    {
        { IsManaged: true, Status: not "online" } =>
            new Notice($"Машина «{runner.Name}» добавлена, идёт установка раннера", Projects.StatusTone.Success),
        { Status: not "online" } =>
            new Notice($"Раннер «{runner.Name}» добавлен, но не отвечает: {runner.LastError ?? StatusLabel(runner.Status)}",
                Projects.StatusTone.Warning),
        _ => new Notice($"Раннер «{runner.Name}» подключён", Projects.StatusTone.Success),
    };

    /// <summary>Порт из цифр в диапазоне 1–65535.</summary>
    public static bool IsPortValid(string value) =>
        value.Length is > 0 and <= 5 && value.All(char.IsAsciiDigit) &&
        int.Parse(value, CultureInfo.InvariantCulture) is >= 1 and <= 65535;

    /// <summary>Хост без порта: латинские буквы, цифры, дефис и точка.</summary>
    public static bool IsHostValid(string host)
    {
        // Surrounding spaces are accepted and do not count towards the 253-character DNS name
        // limit. Only the character set is checked, not the label structure.
        host = host.Trim();
        return host.Length is >= 1 and <= 253 &&
               host.All(letter => char.IsAsciiLetterOrDigit(letter) || letter is '-' or '.');
    }

    /// <summary>Адрес с протоколом http или https, непустым хостом и без пробелов.</summary>
    public static bool IsBaseUrlValid(string value)
    {
        value = value.Trim();
        // The value is already trimmed here, so only inner whitespace makes it invalid.
        if (value.Any(char.IsWhiteSpace)) return false;
        foreach (var scheme in Schemes)
        {
            if (!value.StartsWith(scheme, StringComparison.Ordinal)) continue;
            var rest = value[scheme.Length..];
            var slash = rest.IndexOf('/');
            return (slash < 0 ? rest.Length : slash) > 0;
        }
        return false;
    }

    /// <summary>Пустое поле или текст, похожий на PEM-сертификат.</summary>
    public static bool IsCertificatePlausible(string pem)
    {
        // An empty field passes because the certificate is optional. Otherwise only the two marker
        // lines must be present; the text is not parsed.
        var trimmed = pem.Trim();
        return trimmed.Length == 0 || (trimmed.Contains("BEGIN CERTIFICATE", StringComparison.Ordinal)
                                       && trimmed.Contains("END CERTIFICATE", StringComparison.Ordinal));
    }

    /// <summary>Хост из адреса; без известного протокола — пустая строка.</summary>
    public static string HostFromUrl(string value)
    {
        value = value.Trim();
        foreach (var scheme in Schemes)
        {
            if (!value.StartsWith(scheme, StringComparison.Ordinal)) continue;
            var rest = value[scheme.Length..];
            var count = 0;
            while (count < rest.Length && rest[count] is not ('/' or ':') && !char.IsWhiteSpace(rest[count])) count++;
            return rest[..count];
        }
        // An empty result makes InstallCommand print a placeholder in place of the host.
        return "";
    }

    /// <summary>Случайный токен из 32 байт в шестнадцатеричном виде.</summary>
    public static string GenerateToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Команда установки раннера на машину через Docker с портом 8090.
    /// </summary>
    public static string InstallCommand(string token, string host) => string.Join("\n",
        "sudo mkdir -p /var/lib/neurocode/ws /var/lib/neurocode/tls /etc/neurocode && sudo chmod 700 /etc/neurocode",
        "sudo sh -c 'umask 077; cat > /etc/neurocode/runner.env' <<EOF",
        $"RUNNER_TOKEN={(token.Length == 0 ? "<токен>" : token)}",
        $"RUNNER_PUBLIC_HOST={(host.Length == 0 ? "<ip-или-домен-вм>" : host)}",
        "RUNNER_TLS_DIR=/tls",
        "EOF",
        "docker run -d --name neurocode-runner --restart unless-stopped \\",
        "  -v /var/run/docker.sock:/var/run/docker.sock \\",
        "  -v /var/lib/neurocode/ws:/var/lib/neurocode/ws \\",
        "  -v /var/lib/neurocode/tls:/tls \\",
        "  --env-file /etc/neurocode/runner.env \\",
        "  -p 8090:8090 neurocode-runner:latest",
        "sudo cat /var/lib/neurocode/tls/cert.pem   # вставьте в поле «Сертификат раннера»");
}
