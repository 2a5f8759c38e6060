using ElmeNex.Core.Devices;
using ElmeNex.Core.Models;

namespace ElmeNex.Service.Devices;

/// <summary>
/// Чтение устройств для обработчика и применения: диски, тома, имена и узлы дерева устройств.
/// </summary>
public interface IDeviceReader
{
    /// <summary>Свойства диска; null — диска с таким экземпляром нет.</summary>
    RawDeviceProperties? TryReadDisk(string instanceId);

    PnpNames TryReadNames(string instanceId);

    /// <summary>Путь вида <c>\\.\PHYSICALDRIVE1</c>; null — диска нет.</summary>
    string? TryReadPhysicalDrivePath(string instanceId);

    IReadOnlyList<VolumeInfo> ReadVolumes(string instanceId);

    string? TryFindStorageChildId(string usbInstanceId);

    bool IsNodeDisabled(string instanceId);

    string? TryFindUsbAncestorId(string instanceId);

    IReadOnlyList<string> ReadInterfaces(string instanceId);

    bool HasDeviceInterface(string instanceId, Guid interfaceClass);

    IReadOnlyList<string> ReadNodesWithInterface(Guid interfaceClass);

    /// <summary>Экземпляры подключённых USB-дисков.</summary>
    IReadOnlyList<string> ReadAttachedDiskIds();
}
