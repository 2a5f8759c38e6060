namespace ElmeNex.Core.Devices;

/// <summary>Относится ли устройство к USB.</summary>
public static class DeviceClassifier
{
    private const string UsbPrefix = @"USB\";

    /// <summary>Шина USB либо USB-предок в дереве устройств.</summary>
    public static bool IsUsb(RawDeviceProperties raw) =>
        string.Equals(raw.BusType?.Trim(), "USB", StringComparison.OrdinalIgnoreCase)
        || raw.ParentInstanceId?.StartsWith(UsbPrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Диск на USB: узел USBSTOR или диск (в том числе UASP), над которым есть USB-предок.</summary>
    public static bool IsUsbStorageNode(string pnpId, string? usbAncestorId) =>
        pnpId.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase)
        || usbAncestorId?.StartsWith(UsbPrefix, StringComparison.OrdinalIgnoreCase) == true;
}
