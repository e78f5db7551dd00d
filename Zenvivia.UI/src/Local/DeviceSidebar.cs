using Zenvivia.UI.Design;
using Zenvivia.UI.Shell;

namespace Zenvivia.UI.Local;

// One row per device, under its own heading; no group when there are no devices.
public static class DeviceSidebar
{
    public const string Title = "Устройства";

    public static SidebarGroup? Group(IReadOnlyList<DeviceSummary> devices) =>
        devices.Count == 0 ? null : new SidebarGroup(Title, devices.Select(Entry).ToArray());

    public static SidebarEntry Entry(DeviceSummary device) => new(device.Id, device.Name)
    {
        Icon = IconKind.Laptop,
        Subtitle = device.Caption,
        IsOnline = device.State == DeviceState.Online
    };
}

// Chat and device groups keep their natural rows when they fit, then divide
// the height that remains - so each keeps scrolling only past its own share.
public static class SidebarPinnedShare
{
    public static IReadOnlyList<double> Heights(IReadOnlyList<double> needs, double limit)
    {
        var result = needs.Select(need => Math.Max(0, need)).ToArray();
        var remaining = Math.Max(0, limit);
        if (result.Sum() <= remaining) return result;
        // Smallest needs are settled first, so space they don't use passes on to larger ones. For
        // needs 100 and 400 with a limit of 300: the first gets min(100, 150) = 100 and the second
        // min(400, 200) = 200.
        var order = Enumerable.Range(0, result.Length)
            .OrderBy(index => result[index]).ToArray();
        for (var position = 0; position < order.Length; position++)
        {
            var index = order[position];
            // An equal split of what remains among the rows not yet settled.
            var share = remaining / (order.Length - position);
            result[index] = Math.Min(result[index], share);
            remaining -= result[index];
        }
        return result;
    }
}
