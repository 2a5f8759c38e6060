/*
 * Turns raw device properties and volumes into a DeviceInfo. The serial and its trust come from
 * the instance id, and the device class comes from property flags.
 */
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Devices;

/// <summary>Сборка описания устройства из сырых свойств: класс, серийник, VID/PID.</summary>
public static class DeviceInfoBuilder
{
    public static DeviceInfo Build(RawDeviceProperties raw, IReadOnlyList<VolumeInfo> volumes)
    {
        // A non-USB node, such as a USBSTOR disk, takes its VID and PID from its parent id; values
        // already present in raw take precedence over parsed ones.
        var usbId = raw.InstanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
            ? raw.InstanceId
            : raw.ParentInstanceId;
        var (vid, pid) = usbId is null ? (null, null) : DeviceIdentity.ParseUsbVidPid(usbId);

        return new DeviceInfo(
            raw.InstanceId,
            DeviceIdentity.ExtractSerial(raw.InstanceId),
            DeviceIdentity.HasTrustedSerial(raw.InstanceId),
            string.IsNullOrWhiteSpace(raw.Vid) ? vid : raw.Vid,
            string.IsNullOrWhiteSpace(raw.Pid) ? pid : raw.Pid,
            raw.Vendor,
            raw.Product,
            ClassOf(raw),
            volumes,
            raw.Interfaces);
    }

    /// <summary>
    /// The first matching flag wins: a smart card reader is a Token even if it is also removable.
    /// </summary>
    private static DeviceClass ClassOf(RawDeviceProperties raw) =>
        raw.IsSmartCardReader ? DeviceClass.Token
        : raw.IsPortable ? DeviceClass.Other
        : raw.RemovableMedia ? DeviceClass.Flash
        : DeviceClass.ExternalHdd;
}
