using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Projects;

/// <summary>Pure logic of the services screen: filtering, status, addresses.</summary>
public static partial class ServiceRules
{
    /// <summary>
    /// Matches status text such as "Exited (137) 5 minutes ago" and captures 137. The sign is
    /// optional, so "Exited (-1)" yields -1, and case is ignored.
    /// </summary>
    [GeneratedRegex("Exited\\s*\\((-?\\d+)\\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExitedPattern();

    /// <summary>Exit code of a finished process, read from its status text.</summary>
    public static int? ExitCode(ProjectService service)
    {
        // Only the exited state reports a code. Any other state yields null even if its status
        // text mentions an exit.
        if (service.State != "exited")
        {
            return null;
        }
        var match = ExitedPattern().Match(service.Status);
        // A number too large for int fails TryParse and yields null instead of throwing.
        return match.Success
            && int.TryParse(match.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
                ? value
                : null;
    }

    /// <summary>True when the service has crashed or failed its checks.</summary>
    public static bool NeedsAttention(ProjectService service) =>
        service.State is "dead" or "restarting"
        || service.Health is "unhealthy" or "starting"
        || ExitCode(service) is { } code
        && code != 0;

    /// <summary>True when the service falls under the given filter.</summary>
    public static bool Matches(ProjectService service, ServiceFilter filter) => filter switch
    {
        ServiceFilter.All => true,
        ServiceFilter.Running => service.State == "running",
        ServiceFilter.Attention => NeedsAttention(service),
        _ => service.State == "exited",
    };

    /// <summary>Status badge label and tone for a service card.</summary>
    public static (string Label, StatusTone Tone) Status(ProjectService service)
    {
        // Order matters: a failed health check outranks every state, so an unhealthy running
        // service shows Danger rather than "Работает".
        if (service.Health == "unhealthy")
        {
            return ("Проверка не пройдена", StatusTone.Danger);
        }
        if (service.State == "dead")
        {
            return ("Ошибка", StatusTone.Danger);
        }
        if (service.State == "restarting")
        {
            return ("Перезапускается", StatusTone.Warning);
        }
        if (service.Health == "starting")
        {
            return ("Проверяется", StatusTone.Warning);
        }
        if (service.State == "running")
        {
            return ("Работает", StatusTone.Success);
        }
        // Dead, restarting, unhealthy and starting were handled above, so here this is true only
        // for an exited service with a non-zero code.
        if (NeedsAttention(service))
        {
            return ("Завершился с ошибкой", StatusTone.Danger);
        }
        if (service.State == "exited")
        {
            return ("Остановлен", StatusTone.Neutral);
        }
        if (service.State == "created")
        {
            return ("Готов к запуску", StatusTone.Accent);
        }
        // Unknown states are shown as raw text, and an empty state gets a placeholder.
        return (service.State.Length == 0 ? "Состояние неизвестно" : service.State, StatusTone.Neutral);
    }

    /// <summary>Human readable health check result.</summary>
    public static string HealthLabel(string health) => health switch
    {
        "healthy" => "Проверка пройдена",
        "unhealthy" => "Проверка не пройдена",
        "starting" => "Проверка выполняется",
        _ => health.Length == 0 ? "Нет данных о проверке" : health,
    };

    /// <summary>The first web address published by the service, if any.</summary>
    public static Uri? PublishedUrl(ProjectService service) =>
        service?.Ports.Select(port => port.WebUrl).FirstOrDefault(url => url != null);

    /// <summary>Address opened by the "Open" button — only while the service is running.</summary>
    public static Uri? Address(ProjectService service) =>
        service?.State == "running" ? PublishedUrl(service) : null;

    /// <summary>Number of services under each filter, skipping groups that failed to load.</summary>
    public static IReadOnlyDictionary<ServiceFilter, int> Counts(IReadOnlyList<ServiceGroup> groups)
    {
        // Groups that failed to load count under no filter. A service can match several filters,
        // such as Running and Attention, so the counts need not add up.
        var services = groups.Where(group => group.Error == null).SelectMany(group => group.Services).ToList();
        // Every filter gets an entry, including those with zero.
        return ServiceFilters.All.ToDictionary(filter => filter, filter => services.Count(service => Matches(service, filter)));
    }

    /// <summary>One selectable project per workspace, in first seen order.</summary>
    public static IReadOnlyList<(string Key, string Name)> ProjectOptions(IReadOnlyList<ServiceGroup> groups)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var options = new List<(string Key, string Name)>();
        // HashSet.Add returns false for a key already seen, so only the first group of each key is
        // kept and its name is used. Keys are compared ordinally, so keys differing only in case
        // give separate options.
        options.AddRange(groups.Where(group => seen.Add(group.ProjectKey)).Select(group => (group.ProjectKey, group.ProjectName)));
        return [.. options];
    }

    /// <summary>
    /// Narrows the listing by the selected project, search text and filter. Empty
    /// projects count toward "All" and are hidden by every other filter.
    /// </summary>
    public static IReadOnlyList<ServiceGroup> Filter(IReadOnlyList<ServiceGroup> groups, ServiceFilter filter, string query, string? projectKey)
    {
        // The query is trimmed and folded once, and each field is folded the same way before the
        // ordinal Contains.
        var needle = ProjectsText.Folded(query.Trim());
        var result = new List<ServiceGroup>();
        foreach (var group in groups)
        {
            // A null key shows every project.
            if (projectKey != null && group.ProjectKey != projectKey)
            {
                continue;
            }
            var matching = new List<ProjectService>();
            matching.AddRange(group.Services.Where(service =>
            {
                if (!Matches(service, filter))
                {
                    return false;
                }
                if (needle.Length == 0)
                {
                    return true;
                }
                // Search covers the workspace name, project name, service, name and port
                // addresses.
                if (Fold(group.Workspace.Name) || Fold(group.ProjectName) || Fold(service.Service) || Fold(service.Name))
                {
                    return true;
                }
                return service.Ports.Any(port => Fold(port.Url));
            }));
            var services = (IReadOnlyList<ProjectService>)matching;
            if (services.Count > 0)
            {
                result.Add(group with { Services = services });
                continue;
            }
            bool Fold(string field) => ProjectsText.Folded(field).Contains(needle, StringComparison.Ordinal);
            // This keeps only a group with no services at all, only under All, and during a search
            // only when its project or workspace name matches. A group whose services were all
            // filtered out is dropped.
            if (filter == ServiceFilter.All && group.Services.Count == 0 && (needle.Length == 0 || Fold(group.ProjectName) || Fold(group.Workspace.Name)))
            {
                result.Add(group with { Services = services });
            }
        }
        return result;
    }

    /// <summary>Services with a published address open in panels; the rest stay in list.</summary>
    public static (IReadOnlyList<(ServiceGroup Group, ProjectService Service)> Tabs, IReadOnlyList<ServiceGroup> Groups) Split(IReadOnlyList<ServiceGroup> groups)
    {
        // Services of groups that failed to load never become tabs.
        var tabs = groups.Where(group => group.Error == null)
            .SelectMany(group => group.Services.Where(service => PublishedUrl(service) != null).Select(service => (Group: group, Service: service))).ToList();
        var listed = new List<ServiceGroup>();
        foreach (var group in groups)
        {
            var services = new List<ProjectService>();
            services.AddRange(group.Services.Where(service => PublishedUrl(service) == null));
            var inList = (IReadOnlyList<ProjectService>)services;
            // A group that failed to load stays so its error remains visible, and an empty group
            // stays so it still appears. A group whose services all have addresses leaves the
            // list, because those services are shown as tabs.
            if (inList.Count > 0 || group.Error != null || group.Services.Count == 0)
            {
                listed.Add(group with { Services = inList });
            }
        }
        return (tabs, listed);
    }

    /// <summary>Tone of the state badge shown on the listing.</summary>
    public static StatusTone StateTone(string state) => state switch
    {
        "running" => StatusTone.Success,
        "dead" => StatusTone.Danger,
        "restarting" or "created" => StatusTone.Accent,
        _ => StatusTone.Neutral,
    };
}
