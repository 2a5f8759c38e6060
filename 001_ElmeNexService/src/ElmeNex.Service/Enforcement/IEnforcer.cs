using ElmeNex.Core.Models;
using ElmeNex.Service.Interop;

namespace ElmeNex.Service.Enforcement;

/// <summary>Применение решения к носителю.</summary>
public interface IEnforcer
{
    EnforcementOutcome Apply(DeviceInfo device, DeviceAction action);

    EnforcementOutcome ReleaseReadOnly(DeviceInfo device);

    /// <summary>Служба останавливается: новые применения прерываются.</summary>
    void Stop();
}

/// <summary>Размонтирование томов носителя.</summary>
internal delegate DismountReport DismountVolumes(IReadOnlyList<VolumeInfo> volumes);

/// <summary>Отключение узла устройства по экземпляру.</summary>
internal delegate NodeResult DisableNode(string instanceId);

/// <summary>Включение узла устройства по экземпляру.</summary>
internal delegate NodeResult EnableNode(string instanceId);

/// <summary>Метка «только чтение» на физическом диске.</summary>
internal delegate EnforcementOutcome SetDiskReadOnly(string physicalDrivePath);

/// <summary>Снятие метки «только чтение» с физического диска.</summary>
internal delegate EnforcementOutcome ClearDiskReadOnly(string physicalDrivePath);

/// <summary>USB-предок узла; null — его нет.</summary>
internal delegate string? FindUsbAncestor(string instanceId);

/// <summary>USB-интерфейсы устройства узла.</summary>
internal delegate IReadOnlyList<string> ReadUsbInterfaces(string instanceId);
