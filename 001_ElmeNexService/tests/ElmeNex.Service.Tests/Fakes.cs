using ElmeNex.Core.Devices;
using ElmeNex.Core.Models;
using ElmeNex.Service.Devices;
using ElmeNex.Service.Enforcement;

namespace ElmeNex.Service.Tests;

/// <summary>A temporary folder removed after the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("elmenex-service-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Disks the test plugs in by hand.</summary>
internal sealed class FakeReader : IDeviceReader
{
    public Dictionary<string, RawDeviceProperties> Disks { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, IReadOnlyList<string>> Interfaces { get; } = new(StringComparer.OrdinalIgnoreCase);

    public RawDeviceProperties Plug(string serial, bool removable = true)
    {
        var raw = new RawDeviceProperties($@"USBSTOR\DISK&VEN_X&PROD_Y\{serial}&0", $@"USB\VID_0781&PID_5581\{serial}",
            null, null, "SanDisk", "Cruzer", serial, removable, false, "USB");
        Disks[raw.InstanceId] = raw;
        return raw;
    }

    public Action<string>? Reading { get; set; }

    public RawDeviceProperties? TryReadDisk(string instanceId)
    {
        Reading?.Invoke(instanceId);
        return Disks.GetValueOrDefault(instanceId);
    }

    public PnpNames TryReadNames(string instanceId) => new("SanDisk", "Cruzer");
    public string? TryReadPhysicalDrivePath(string instanceId) => Disks.ContainsKey(instanceId) ? @"\\.\PHYSICALDRIVE1" : null;
    public IReadOnlyList<VolumeInfo> ReadVolumes(string instanceId) => [new("E:", null, "FAT32", null, 1)];
    public string? TryFindStorageChildId(string usbInstanceId) => null;
    public bool IsNodeDisabled(string instanceId) => false;
    public string? TryFindUsbAncestorId(string instanceId) => Disks.GetValueOrDefault(instanceId)?.ParentInstanceId;
    public IReadOnlyList<string> ReadInterfaces(string instanceId) => Interfaces.GetValueOrDefault(instanceId) ?? [];
    public bool HasDeviceInterface(string instanceId, Guid interfaceClass) => false;
    public IReadOnlyList<string> ReadNodesWithInterface(Guid interfaceClass) => [];
    public IReadOnlyList<string> ReadAttachedDiskIds() => Disks.Keys.ToList();
}

/// <summary>Records what the handler asks to apply; answers with the queued outcomes, then Ok.</summary>
internal sealed class FakeEnforcer : IEnforcer
{
    public List<string> Calls { get; } = [];
    public Queue<EnforcementOutcome> Outcomes { get; } = new();

    public EnforcementOutcome Apply(DeviceInfo device, DeviceAction action)
    {
        Calls.Add($"{ActionNames.Of(action)} {device.Serial}");
        return Outcomes.TryDequeue(out var outcome) ? outcome : EnforcementOutcome.Ok;
    }

    public EnforcementOutcome ReleaseReadOnly(DeviceInfo device)
    {
        Calls.Add($"release {device.Serial}");
        return EnforcementOutcome.Ok;
    }

    public void Stop() => Calls.Add("stop");
}
