
/*
 * Builds the app listing for a screen policy. It first snapshots running applications, system
 * windows and the accessibility and screen-recording permission states, then turns each granted
 * app into an entry with its qualifying windows and its allowed commands. When the policy allows
 * all apps, grants for visible running applications are appended after the explicit grants, and
 * installed applications not already listed are gathered into a separate bucket. Configured limits
 * cap the number of apps, windows per app and installed entries, and reaching any cap sets the
 * truncated flag on the result.
 */
namespace Zenvivia.Core.Screen;

public sealed partial class ScreenExecutor
{
    public async Task<AppsResult> AppsAsync(ScreenPolicy policy)
    {
        var limits = this.configuration.Limits;
        IReadOnlyList<RunningApplication> running = await this.systems.Applications.RunningApplicationsAsync(this.cancellation).ConfigureAwait(continueOnCapturedContext: false);
        IReadOnlyList<SystemWindow> systemWindows = await this.systems.Windows.WindowsAsync(this.cancellation).ConfigureAwait(continueOnCapturedContext: false);
        PermissionStatus accessibility = await this.StatusAsync(new SystemPermission.Accessibility()).ConfigureAwait(continueOnCapturedContext: false);
        PermissionStatus screenRecording = await this.StatusAsync(new SystemPermission.ScreenRecording()).ConfigureAwait(continueOnCapturedContext: false);
        List<AppInfo> apps = new List<AppInfo>();
        bool truncated = false;
        // Explicit grants stay at the front of this list, so they are considered before any added
        // grants when the application limit is applied.
        List<AppGrant> grants = policy.Apps.ToList();
        if (policy.AllowsAllApps)
        {
            // Seeded with the explicit grant ids, compared ordinally, so a grant already present
            // or matched twice is not appended again.
            HashSet<string> ids = policy.Apps.Select((AppGrant app) => app.Id).ToHashSet(StringComparer.Ordinal);
            // Pids owning at least one layer-0 regular window, so a process that is not itself
            // regular still counts when it shows a normal window.
            HashSet<int> withWindows = systemWindows
                .Where((SystemWindow window) => window.Layer == 0 && ScreenExecutor.IsRegular(window))
                .Select((SystemWindow window) => window.Pid)
                .ToHashSet();
            foreach (RunningApplication item in running
                .Where((RunningApplication application) => application.IsRegular || withWindows.Contains(application.Pid))
                .OrderBy((RunningApplication application) => !application.IsActive ? 1 : 0)
                .ThenBy((RunningApplication application) => application.Name.ToLowerInvariant(), StringComparer.Ordinal))
            {
                AppGrant appGrant = policy.Grant(item.BundleId);
                if (appGrant != null && ids.Add(appGrant.Id))
                {
                    grants.Add(appGrant);
                }
            }
        }

        foreach (AppGrant grant in grants)
        {
            // The limit is checked before each grant is examined, so with a limit of 3 the fourth
            // grant sets truncated even if it would later have been skipped.
            if (apps.Count >= limits.Applications)
            {
                truncated = true;
                break;
            }

            string wanted = grant.BundleId.ToLowerInvariant();
            // Bundle ids are compared after lowercasing, and instances with a null bundle id never
            // match.
            List<RunningApplication> instances = running.Where((RunningApplication application) => application.BundleId?.ToLowerInvariant() == wanted).ToList();
            // A grant whose app is neither running nor reports an installed name is skipped and
            // does not count toward the limit.
            string? name = instances.Count > 0
                ? instances[0].Name
                : await this.systems.Applications.InstalledNameAsync(grant.BundleId, this.cancellation).ConfigureAwait(continueOnCapturedContext: false);
            if (name == null)
            {
                continue;
            }

            // Pid 0 stands for an app with no running instance.
            AppIdentity app = new AppIdentity(instances.Count > 0 ? instances[0].Pid : 0, grant.BundleId, name);
            // Apps the gate does not allow for a Look action are left out entirely.
            if (!(ScreenGate.Decide(new GateInput(policy, app, new ActionFacts.Look())
            {
                IsOwnProcess = instances.Any((RunningApplication application) => application.IsOwnProcess)
            }) is GateVerdict.Allow))
            {
                continue;
            }

            List<WindowInfo> windows = new List<WindowInfo>();
            foreach (RunningApplication instance in instances)
            {
                IReadOnlyList<WindowCandidate> candidates = Array.Empty<WindowCandidate>();
                // Without accessibility permission, or when the lookup throws SystemFailure, the
                // windows are still listed using an empty candidate list.
                if (accessibility == PermissionStatus.Granted)
                {
                    try
                    {
                        candidates = await this.WindowCandidatesAsync(instance.Pid, false).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    catch (SystemFailure)
                    {
                    }
                }

                // Reset for each instance, so the first qualifying window of every instance is
                // flagged.
                bool first = true;
                // Off-screen or zero-sized windows are excluded, as are windows whose title starts
                // with the configured bundle id.
                foreach (SystemWindow window in systemWindows.Where((SystemWindow window) => window.Pid == instance.Pid && window.OnScreen && window.Frame.Width > 0 && window.Frame.Height > 0 && !window.Title.StartsWith(this.configuration.BundleId, StringComparison.Ordinal)))
                {
                    // The count spans all instances of the app, and the break ends only this
                    // instance's loop, so the next instance stops at its first window.
                    if (windows.Count >= limits.WindowsPerApplication)
                    {
                        truncated = true;
                        break;
                    }

                    (string, string) shown = await this.ShownTitleAsync(window, candidates, instance.BundleId, policy).ConfigureAwait(continueOnCapturedContext: false);
                    windows.Add(new WindowInfo(new WindowRef(window.Id), shown.Item1, window.Frame.Size, first, shown.Item2));
                    first = false;
                }
            }

            apps.Add(new AppInfo
            {
                BundleId = grant.BundleId,
                Name = ScreenText.Clean(name, limits.TitleLength),
                IsRunning = instances.Count > 0,
                IsFrontmost = instances.Any((RunningApplication application) => application.IsActive),
                Level = grant.Level,
                Commands = [.. AppCommandCatalog.Commands(grant.BundleId).Where((AppCommand command) => grant.Allows(command)).Select((AppCommand command) => command.Signature)],
                Windows = windows
            });
        }

        EveryProgram? everyProgram = null;
        if (policy.AllowsAllApps)
        {
            // Lowercased so installed apps already listed above are excluded regardless of case.
            HashSet<string> listed = apps.Select((AppInfo app) => app.BundleId.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
            IReadOnlyList<InstalledApplication> installed = await this.systems.Applications.InstalledApplicationsAsync(this.cancellation).ConfigureAwait(continueOnCapturedContext: false);
            List<InstalledApplication> others = installed.Where((InstalledApplication app) => !listed.Contains(app.BundleId.ToLowerInvariant())).ToList();
            // Truncated is set when the count exceeds the limit, and only the first limit entries
            // are kept below, with their names cleaned to the title length.
            if (others.Count > limits.InstalledApplications)
            {
                truncated = true;
            }

            everyProgram = new EveryProgram(policy.AllAppsLevel, [.. others.Take(limits.InstalledApplications).Select((InstalledApplication app) => new InstalledApplication(app.BundleId, ScreenText.Clean(app.Name, limits.TitleLength)))]);
        }

        // The phase is read from the control snapshot at the moment the result is built.
        return new AppsResult(apps, new PermissionSummary(accessibility, screenRecording), this.control.Snapshot.Phase, truncated, everyProgram);
    }
}
