/*
 * Folds journal events into one summary row per device, using only attach, detach, enforced and
 * restriction-lifted events that carry a device. Events are sorted by timestamp, then grouped
 * case-insensitively by KeyOf, so first and last picks within a group follow time order.
 */
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Journal;

public sealed record DeviceSummaryRow(
    string Key,
    string InstanceId,
    string? Serial,
    bool SerialTrusted,
    string Vid,
    string Pid,
    string? Vendor,
    string? Product,
    DeviceClass Class,
    string? LastUser,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    int AttachCount,
    bool Connected,
    DeviceAction? LastDecision,
    IReadOnlyList<string>? Interfaces = null,
    bool LastApplied = false);

public static class DeviceSummary
{
    public static IReadOnlyList<DeviceSummaryRow> Build(IEnumerable<JournalEvent> events)
    {
        var rows = new List<DeviceSummaryRow>();
        foreach (var group in events
            .Where(e => e.Device is not null)
            .Where(e => e.Event is JournalEventKind.Attach or JournalEventKind.Detach
                or JournalEventKind.Enforced or JournalEventKind.RestrictionLifted)
            .OrderBy(e => e.Ts)
            .GroupBy(KeyOf, StringComparer.OrdinalIgnoreCase))
        {
            var items = group.ToList();
            var attaches = items.Where(e => e.Event == JournalEventKind.Attach).ToList();
            // A group with no attach yields no row, because the device details and user come from
            // its latest attach.
            if (attaches.Count == 0) continue;
            var last = attaches[^1];
            var device = last.Device!;
            // The latest attach, enforced or lifted event supplies the decision; this cannot throw
            // because the group holds at least one attach.
            var lastDecided = items.Last(e => e.Event != JournalEventKind.Detach);
            // LastSeen and Connected consider only attach and detach, so a trailing detach marks
            // the device disconnected.
            var connected = items.Where(e => e.Event is JournalEventKind.Attach or JournalEventKind.Detach).ToList();
            rows.Add(new DeviceSummaryRow(
                Key: group.Key,
                device.InstanceId,
                device.Serial,
                device.SerialTrusted,
                device.Vid,
                device.Pid,
                device.Vendor,
                device.Product,
                device.Class,
                LastUser: last.User,
                FirstSeen: attaches[0].Ts,
                LastSeen: connected[^1].Ts,
                AttachCount: attaches.Count,
                Connected: connected[^1].Event == JournalEventKind.Attach,
                LastDecision: lastDecided.Decision?.Action,
                device.Interfaces,
                LastApplied: lastDecided.Applied == true));
        }
        return rows;
    }

    /// <summary>
    /// The serial is the key only when trusted and not blank; otherwise the instance id is used.
    /// </summary>
    private static string KeyOf(JournalEvent e)
        => e.Device!.SerialTrusted && !string.IsNullOrWhiteSpace(e.Device.Serial) ? e.Device.Serial! : e.Device.InstanceId;
}
