using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;
using ElmeNex.Core.Rules;

namespace ElmeNex.Core.Strict;

/// <summary>
/// Желаемая ветка ограничений: выключена, пока строгий режим не включён в режиме применения; иначе
/// USB-диски запрещены по своим общим идентификаторам, а экземпляры уже виденных устройств, которые
/// политика не запрещает, разрешены поимённо.
/// </summary>
public static class RestrictionPlan
{
    /// <summary>Совместимые идентификаторы, общие для всех USB-дисков.</summary>
    public static readonly IReadOnlyList<string> UsbDiskDeviceIds = [@"USBSTOR\Disk", @"USBSTOR\GenDisk"];

    public static RestrictionState Build(PolicyDocument policy, IReadOnlyList<DeviceSummaryRow> seenDevices)
    {
        if (!policy.StrictMode || policy.EnforcementMode != EnforcementMode.Enforce)
            return RestrictionState.Disabled;

        var allowed = seenDevices
            .Where(row => RuleEngine.Decide(AsDevice(row), policy).Action != DeviceAction.Block)
            .Select(row => row.InstanceId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new RestrictionState(true, allowed, UsbDiskDeviceIds);
    }

    private static DeviceInfo AsDevice(DeviceSummaryRow row) => new(
        row.InstanceId, row.Serial, row.SerialTrusted, row.Vid, row.Pid, row.Vendor, row.Product,
        row.Class, [], row.Interfaces);
}
