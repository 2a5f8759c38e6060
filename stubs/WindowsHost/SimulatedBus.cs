// Stand-in for Windows: a simulated USB bus in a folder. Each *.json file there is one plugged device;
// a file appearing is a plug-in, a file removed an unplug. Node and disk operations act on this bus as
// CfgMgr32 and the disk IOCTLs act on Windows; their state is kept in the folder .host/ beside the devices.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElmeNex.Core.Devices;
using ElmeNex.Core.Models;
using ElmeNex.Service.Devices;
using ElmeNex.Service.Enforcement;
using ElmeNex.Service.Interop;

namespace WindowsHost;

/// <summary>One device file: kind "disk", "smartcard" or "portable".</summary>
public sealed record BusDevice(
    string Kind,
    string UsbInstanceId,
    string? DiskInstanceId,
    string? Vendor,
    string? Product,
    bool Removable = true,
    bool HasMedia = true,
    IReadOnlyList<VolumeInfo>? Volumes = null,
    IReadOnlyList<IReadOnlyList<string>>? CompatibleIds = null);

public sealed class SimulatedBus : IDeviceReader, IDeviceWatcher
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _folder;
    private readonly string _state;
    private readonly object _gate = new();
    private readonly Dictionary<string, BusDevice> _plugged = new();
    private readonly ConcurrentDictionary<string, int> _driveNumbers = new(StringComparer.OrdinalIgnoreCase);
    private Action<DeviceArrivalEventArgs> _onArrival = _ => { };
    private Action<DeviceArrivalEventArgs> _onRemoval = _ => { };
    private Timer? _timer;
    private long _notifications;
    private long _callbackErrors;
    private volatile bool _disposed;

    public SimulatedBus(string folder)
    {
        _folder = Path.GetFullPath(folder);
        _state = Path.Combine(_folder, ".host");
        Directory.CreateDirectory(_state);
        Scan(raise: false);
    }

    /// <summary>Nodes disabled, kept across replugs and restarts as Windows keeps them.</summary>
    public string DisabledPath => Path.Combine(_state, "disabled-nodes.txt");

    /// <summary>Physical drives marked read-only, by disk instance id.</summary>
    public string ReadOnlyPath => Path.Combine(_state, "readonly-disks.txt");

    /// <summary>Each dismount, one line: time and drive letters.</summary>
    public string DismountLogPath => Path.Combine(_state, "dismounts.log");

    public static string Write(BusDevice device) => JsonSerializer.Serialize(device, Json);

    /// <summary>The watcher: binds the callbacks; <see cref="Start"/> begins polling the folder.</summary>
    public IDeviceWatcher Watch(Action<DeviceArrivalEventArgs> onArrival, Action<DeviceArrivalEventArgs> onRemoval)
    {
        _onArrival = onArrival;
        _onRemoval = onRemoval;
        return this;
    }

    /// <summary>
    /// Changes are found by polling the folder every 250 ms, so events can lag a file change by up
    /// to that long. On Windows, CM_Register_Notification delivers them as the change happens.
    /// </summary>
    public void Start() => _timer = new Timer(_ => Scan(raise: true), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(250));

    public long NotificationCount => Interlocked.Read(ref _notifications);

    public long CallbackErrorCount => Interlocked.Read(ref _callbackErrors);

    /// <summary>Notifications stop, as CM_Unregister_Notification stops them.</summary>
    public void Dispose()
    {
        // This returns without waiting for a callback that is already running, whereas
        // CM_Unregister_Notification on Windows waits for running callbacks to finish.
        _disposed = true;
        _timer?.Dispose();
    }

    private void Scan(bool raise)
    {
        var events = new List<(bool Arrival, DeviceArrivalEventArgs Args)>();
        lock (_gate)
        {
            var seen = new Dictionary<string, BusDevice>();
            foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
            {
                try
                {
                    if (JsonSerializer.Deserialize<BusDevice>(File.ReadAllText(file), Json) is { } device)
                        seen[file] = device;
                }
                catch (Exception e) when (e is JsonException or IOException)
                {
                    // A file still being written is read on the next pass.
                    if (_plugged.TryGetValue(file, out var known))
                        seen[file] = known;
                }
            }

            foreach (var (file, device) in _plugged.Where(p => !seen.ContainsKey(p.Key)).ToList())
            {
                _plugged.Remove(file);
                events.AddRange(Interfaces(device).Select(args => (false, args)));
            }
            foreach (var (file, device) in seen)
            {
                if (!_plugged.ContainsKey(file))
                    events.AddRange(Interfaces(device).Select(args => (true, args)));
                _plugged[file] = device;
            }
        }

        if (raise)
            events.ForEach(e => Raise(e.Arrival, e.Args));
    }

    /// <summary>The interfaces a device has: its USB device interface, then its function's interface.</summary>
    private IEnumerable<DeviceArrivalEventArgs> Interfaces(BusDevice device)
    {
        yield return new(string.Empty, device.UsbInstanceId, DeviceInterfaceWatcher.UsbDeviceInterface);
        if (Function(device) is { } function)
            yield return function;
    }

    /// <summary>The interface of the device's function, while neither its node nor its USB node is disabled.</summary>
    private DeviceArrivalEventArgs? Function(BusDevice device)
    {
        var (node, interfaceClass) = device.Kind switch
        {
            "smartcard" => (device.UsbInstanceId, DeviceInterfaceWatcher.SmartCardReaderInterface),
            "portable" => (device.UsbInstanceId, DeviceInterfaceWatcher.PortableDeviceInterface),
            _ => (device.DiskInstanceId, DeviceInterfaceWatcher.DiskInterface),
        };
        return node is null || IsNodeDisabled(node) || IsNodeDisabled(device.UsbInstanceId)
            ? null
            : new(string.Empty, node, interfaceClass);
    }

    private void Raise(bool arrival, DeviceArrivalEventArgs args)
    {
        if (_disposed)
            return;
        Interlocked.Increment(ref _notifications);
        try
        {
            (arrival ? _onArrival : _onRemoval)(args);
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _callbackErrors);
        }
    }

    private BusDevice? Find(string instanceId)
    {
        lock (_gate)
        {
            return _plugged.Values.FirstOrDefault(d =>
                string.Equals(d.UsbInstanceId, instanceId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.DiskInstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
        }
    }

    private BusDevice? Disk(string diskId) =>
        Find(diskId) is { Kind: "disk" } device
        && string.Equals(Function(device)?.InstanceId, diskId, StringComparison.OrdinalIgnoreCase)
            ? device
            : null;

    public RawDeviceProperties? TryReadDisk(string instanceId) =>
        Disk(instanceId) is { } d
            ? new RawDeviceProperties(instanceId, d.UsbInstanceId, null, null, d.Vendor, d.Product, null,
                d.Removable, false, "USB", d.HasMedia, ReadInterfaces(instanceId))
            : null;

    public PnpNames TryReadNames(string instanceId) =>
        Find(instanceId) is { } d ? new PnpNames(d.Vendor, d.Product) : new PnpNames(null, null);

    public string? TryReadPhysicalDrivePath(string instanceId) =>
        Disk(instanceId) is null
            ? null
            : @"\\.\PHYSICALDRIVE" + _driveNumbers.GetOrAdd(instanceId, _ => _driveNumbers.Count + 1);

    public IReadOnlyList<VolumeInfo> ReadVolumes(string instanceId) =>
        Disk(instanceId) is { HasMedia: true, Volumes: { } volumes } ? volumes : [];

    public string? TryFindStorageChildId(string usbInstanceId) =>
        Find(usbInstanceId) is { Kind: "disk" } d ? d.DiskInstanceId : null;

    public bool IsNodeDisabled(string instanceId) => ReadSet(DisabledPath).Contains(instanceId);

    public string? TryFindUsbAncestorId(string instanceId) =>
        Find(instanceId) is { } d && !string.Equals(d.UsbInstanceId, instanceId, StringComparison.OrdinalIgnoreCase)
            ? d.UsbInstanceId
            : null;

    public IReadOnlyList<string> ReadInterfaces(string instanceId) =>
        (Find(instanceId)?.CompatibleIds ?? [])
            .Select(UsbInterfaces.TryParseNode)
            .Where(parsed => parsed is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()!;

    public bool HasDeviceInterface(string instanceId, Guid interfaceClass) =>
        Find(instanceId) is { } d && Interfaces(d).Any(args =>
            args.InterfaceClass == interfaceClass
            && string.Equals(args.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<string> ReadNodesWithInterface(Guid interfaceClass)
    {
        lock (_gate)
        {
            return _plugged.Values.SelectMany(Interfaces)
                .Where(args => args.InterfaceClass == interfaceClass)
                .Select(args => args.InstanceId)
                .ToList();
        }
    }

    public IReadOnlyList<string> ReadAttachedDiskIds() => ReadNodesWithInterface(DeviceInterfaceWatcher.DiskInterface);

    /// <summary>As CM_Disable_DevNode: the node stays disabled and its function's interface goes (a removal is raised).</summary>
    internal NodeResult DisableNode(string instanceId) =>
        Find(instanceId) is null ? NodeResult.NoDevice : SetDisabled(instanceId, disabled: true);

    /// <summary>As CM_Enable_DevNode: a plugged device's function interface comes back (an arrival is raised).</summary>
    internal NodeResult EnableNode(string instanceId) =>
        !IsNodeDisabled(instanceId) && Find(instanceId) is null ? NodeResult.NoDevice : SetDisabled(instanceId, disabled: false);

    private NodeResult SetDisabled(string instanceId, bool disabled)
    {
        var device = Find(instanceId);
        var before = device is null ? null : Function(device);
        Update(DisabledPath, instanceId, add: disabled);
        var after = device is null ? null : Function(device);
        if (before is null != after is null)
            Raise(!disabled, before ?? after!);
        return NodeResult.Ok;
    }

    internal EnforcementOutcome SetReadOnly(string physicalDrivePath) => Mark(physicalDrivePath, add: true);

    internal EnforcementOutcome ClearReadOnly(string physicalDrivePath) => Mark(physicalDrivePath, add: false);

    /// <summary>As FSCTL_LOCK_VOLUME and FSCTL_DISMOUNT_VOLUME: only the volumes of a plugged, enabled disk with
    /// media are there to dismount; opening any other letter fails (code 2, as ERROR_FILE_NOT_FOUND).</summary>
    internal DismountReport Dismount(IReadOnlyList<VolumeInfo> volumes)
    {
        // Nothing is locked or dismounted here: matching letters are only logged. The lock never
        // fails because of open handles, as FSCTL_LOCK_VOLUME can on Windows.
        var letters = volumes.Select(v => v.Letter).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        var mounted = ReadAttachedDiskIds().SelectMany(ReadVolumes).Select(v => v.Letter)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var done = letters.Where(mounted.Contains).ToList();
        if (done.Count > 0)
            File.AppendAllText(DismountLogPath, $"{DateTimeOffset.Now:O} {string.Join(" ", done)}\n");
        var missing = letters.FirstOrDefault(l => !mounted.Contains(l));
        return new DismountReport(letters.Count, done.Count, missing is null ? null : $"{missing} не удалось открыть том (код 2)");
    }

    private EnforcementOutcome Mark(string physicalDrivePath, bool add)
    {
        var disk = _driveNumbers.FirstOrDefault(p => @"\\.\PHYSICALDRIVE" + p.Value == physicalDrivePath).Key;
        if (disk is null || Disk(disk) is null)
            return EnforcementOutcome.Gone;
        // Read-only is only recorded in this file, and writes to the disk are not refused, unlike
        // a disk marked read-only on Windows.
        Update(ReadOnlyPath, disk, add);
        return EnforcementOutcome.Ok;
    }

    private HashSet<string> ReadSet(string path)
    {
        lock (_gate)
        {
            return File.Exists(path)
                ? new HashSet<string>(File.ReadAllLines(path).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Update(string path, string instanceId, bool add)
    {
        lock (_gate)
        {
            var set = ReadSet(path);
            if (add ? set.Add(instanceId) : set.Remove(instanceId))
                File.WriteAllLines(path, set.Order());
        }
    }
}
