/*
 * Tracks removable devices from arrival to removal and enforces policy decisions on them. Each
 * arrival is accepted once per instance id and processed on the thread pool. Processing picks a
 * path by interface class: smart card reader, portable device, a USB node whose storage child is
 * disabled, or a disk. The device is then built, passed to RuleEngine with the current policy,
 * enforced through IEnforcer under _enforcementGate, journaled, and published to the agent. All
 * state lives in case-insensitive concurrent dictionaries keyed by instance id. A removal that
 * races an unfinished arrival is deferred and completed in that arrival's finally block.
 * StopApplying or DrainAsync must be called before shutdown so that no enforcement follows it.
 */
using System.Collections.Concurrent;
using System.Management;
using ElmeNex.Core.Agent;
using ElmeNex.Core.Devices;
using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Rules;
using ElmeNex.Service.Agent;
using ElmeNex.Service.Devices;
using ElmeNex.Service.Enforcement;
using ElmeNex.Service.Interop;
using Microsoft.Extensions.Logging;

namespace ElmeNex.Service;

/// <summary>
/// Entry points are called by device watchers, the media poller and the policy reload. These
/// include HandleArrival, HandleRemoval, HandleMediaChange, RetryPending and ReapplyPolicy.
/// </summary>
public sealed class DeviceEventHandler
{
    /// <summary>
    /// Portable-device ids that do not start with this prefix are released and ignored.
    /// </summary>
    private const string UsbNodePrefix = @"USB\";

    /// <summary>
    /// Default limit for polling a disk's volumes before registering it without any.
    /// </summary>
    private static readonly TimeSpan DefaultVolumeWindow = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Default limit for retrying the disk read and for waiting on a USB node's storage child.
    /// </summary>
    private static readonly TimeSpan DefaultDiskWindow = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Pause between polls; with a 2 s window this gives about ten attempts.
    /// </summary>
    private static readonly TimeSpan RetryStep = TimeSpan.FromMilliseconds(200);

    private readonly PolicyStore _policyStore;

    private readonly JournalWriter _journal;

    private readonly IDeviceReader _reader;

    private readonly IEnforcer _enforcer;

    private readonly ILogger _logger;

    private readonly IAgentChannel? _agent;

    private readonly MediaPoller? _media;

    /// <summary>
    /// Only used to look up the class of a disabled disk. Without it, blocked disks are recorded as
    /// Flash.
    /// </summary>
    private readonly InstanceIdStore? _disabledNodes;

    private readonly string _computerName = Environment.MachineName;

    private readonly TimeSpan _volumeWindow;

    private readonly TimeSpan _diskWindow;

    /// <summary>
    /// Serialises registration, media-change detach, retries and policy reapply. This way _known,
    /// _applied and _pending change together and _stopping is checked just before enforcing.
    /// </summary>
    private readonly object _enforcementGate = new();

    /// <summary>
    /// Ids accepted by HandleArrival. While an id is here, further arrivals for it are dropped. For
    /// a registered device it stays set until removal. It is released on read failure, non-USB
    /// disks, exceptions and removal, so a later notification is processed again.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registered devices. Blocked storage is keyed by the disk id, not by the USB node id that
    /// reported it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceInfo> _known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Markers left by HandleRemoval when the arrival for the same id had not finished.
    /// CompleteRemovalIfPending consumes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _removedWhileProcessing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ids whose ProcessArrival is running now.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _processing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Devices whose enforcement failed while the device was still present; RetryPending works
    /// through them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Action treated as in effect per device. ReapplyOne compares against it; a missing entry
    /// means Allow, and Block is never changed by a policy reapply.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceAction> _applied = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// USB node id mapped to the disabled disk beneath it, so the node's removal can detach the
    /// disk entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _blockedByUsb = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Latest agent message per device, served by Snapshot. A Detached message removes the entry
    /// instead.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentMessage> _lastMessages = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Result of probing a USB node. The default value (no disk id, both flags false) means there
    /// is nothing for the blocked path to register.
    /// </summary>
    private readonly record struct UsbNodeContents(
        string? DiskId = null,
        bool Portable = false,
        bool SmartCard = false)
    {
    }

    /// <summary>
    /// Both windows fall back to 2 s. Agent, media poller and disabled-node store are optional, and
    /// their calls are skipped when they are null.
    /// </summary>
    public DeviceEventHandler(
        PolicyStore policyStore,
        JournalWriter journal,
        IDeviceReader reader,
        IEnforcer enforcer,
        ILogger logger,
        TimeSpan? volumeWindow = null,
        TimeSpan? diskWindow = null,
        IAgentChannel? agent = null,
        MediaPoller? media = null,
        InstanceIdStore? disabledNodes = null)
    {
        _policyStore = policyStore;
        _journal = journal;
        _reader = reader;
        _enforcer = enforcer;
        _logger = logger;
        _agent = agent;
        _media = media;
        _disabledNodes = disabledNodes;
        _volumeWindow = volumeWindow ?? DefaultVolumeWindow;
        _diskWindow = diskWindow ?? DefaultDiskWindow;
    }

    /// <summary>
    /// Counts disk arrivals dropped because the disk read never succeeded within _diskWindow.
    /// </summary>
    private long _lostDiskNotifications;

    /// <summary>
    /// Arrivals started but not finished. It rises in HandleArrival and falls in ProcessArrival's
    /// finally; DrainAsync waits for zero.
    /// </summary>
    private int _queuedArrivals;

    public long LostDiskNotificationCount => Interlocked.Read(ref _lostDiskNotifications);

    /// <summary>
    /// Feeds disks already present through the normal arrival path one at a time. Each await waits
    /// for that disk's processing, or returns at once if the id is already in flight.
    /// </summary>
    public async Task ScanAttached()
    {
        foreach (var diskId in _reader.ReadAttachedDiskIds())
        {
            await HandleArrival(new DeviceArrivalEventArgs(
                string.Empty, diskId, DeviceInterfaceWatcher.DiskInterface));
        }
    }

    /// <summary>
    /// Same start-up pass for nodes exposing the portable-device or smart-card-reader interface.
    /// </summary>
    public async Task ScanInterfaceDevices()
    {
        foreach (var interfaceClass in new[]
                     { DeviceInterfaceWatcher.PortableDeviceInterface, DeviceInterfaceWatcher.SmartCardReaderInterface })
        {
            foreach (var nodeId in _reader.ReadNodesWithInterface(interfaceClass))
            {
                await HandleArrival(new DeviceArrivalEventArgs(string.Empty, nodeId, interfaceClass));
            }
        }
    }

    /// <summary>
    /// The counter is raised before Task.Run so DrainAsync cannot miss a queued task. If Task.Run
    /// itself throws, ProcessArrival's finally will never run, so the counter is lowered here.
    /// </summary>
    public Task HandleArrival(DeviceArrivalEventArgs args)
    {
        if (!_inFlight.TryAdd(args.InstanceId, 0))
        {
            return Task.CompletedTask;
        }

        Interlocked.Increment(ref _queuedArrivals);
        try
        {
            return Task.Run(() => ProcessArrival(args));
        }
        catch
        {
            Interlocked.Decrement(ref _queuedArrivals);
            throw;
        }
    }

    /// <summary>
    /// After this, RegisterArrival records devices without enforcing, and RetryPending and
    /// ReapplyPolicy do nothing.
    /// </summary>
    public void StopApplying()
    {
        _stopping = true;
        _enforcer.Stop();
    }

    private volatile bool _stopping;

    /// <summary>
    /// Polls every 50 ms until no arrival remains or the timeout passes; for example, 5 s allows
    /// about 100 checks. Arrivals still running are only reported, because StopApplying has already
    /// barred them from enforcing.
    /// </summary>
    public async Task DrainAsync(TimeSpan timeout)
    {
        StopApplying();
        var deadline = DateTimeOffset.Now + timeout;
        while (Volatile.Read(ref _queuedArrivals) > 0 && DateTimeOffset.Now < deadline)
        {
            await Task.Delay(50);
        }

        var left = Volatile.Read(ref _queuedArrivals);
        if (left > 0)
        {
            _logger.LogWarning(
                "Обработчиков подключения за {Seconds} с не завершилось: {Count}. Применение им уже запрещено, систему они не тронут",
                timeout.TotalSeconds, left);
        }
    }

    /// <summary>
    /// Chooses one of four paths. It defers if the arrival is unfinished; clears a known device and
    /// writes its detach off-thread; clears a USB node mapping and its blocked disk; or just
    /// releases the id.
    /// </summary>
    public Task HandleRemoval(DeviceArrivalEventArgs args)
    {
        if (_processing.ContainsKey(args.InstanceId) || IsQueued(args.InstanceId))
        {
            // DeferRemoval returns false only when the arrival finished and left the marker
            // unconsumed. In that case removal continues here with the normal path.
            if (DeferRemoval(args.InstanceId))
            {
                return Task.CompletedTask;
            }
        }

        if (_known.TryRemove(args.InstanceId, out var device))
        {
            _inFlight.TryRemove(args.InstanceId, out _);
            _pending.TryRemove(args.InstanceId, out _);
            _applied.TryRemove(args.InstanceId, out _);
            _media?.Forget(args.InstanceId);
            return Task.Run(() => WriteDetach(device));
        }

        if (_blockedByUsb.TryRemove(args.InstanceId, out var diskId))
        {
            _inFlight.TryRemove(args.InstanceId, out _);
            if (!_known.TryRemove(diskId, out var blocked))
            {
                return Task.CompletedTask;
            }

            _applied.TryRemove(diskId, out _);
            return Task.Run(() => WriteDetach(blocked));
        }

        _inFlight.TryRemove(args.InstanceId, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepted but not yet registered, either as a device or as a blocked USB node, so its arrival
    /// is still queued or running.
    /// </summary>
    private bool IsQueued(string instanceId)
    {
        return _inFlight.ContainsKey(instanceId) && !_known.ContainsKey(instanceId)
                                                 && !_blockedByUsb.ContainsKey(instanceId);
    }

    /// <summary>
    /// The marker is set first and the state checked afterwards, to close the race with
    /// ProcessArrival's finally. If the arrival is still active, its finally will see the marker.
    /// If the marker has already been taken, the finally handled the removal. Only if we take it
    /// back ourselves must the caller remove the device.
    /// </summary>
    private bool DeferRemoval(string instanceId)
    {
        _removedWhileProcessing[instanceId] = 0;
        return _processing.ContainsKey(instanceId) || IsQueued(instanceId)
            || !_removedWhileProcessing.TryRemove(instanceId, out _);
    }

    /// <summary>
    /// Once a disk registers normally, any USB node entry pointing to it is stale. The node's id is
    /// also released from _inFlight so a later arrival of that node is accepted again. Removing
    /// entries while enumerating a ConcurrentDictionary is allowed.
    /// </summary>
    private void ForgetBlockedRegistration(string diskId)
    {
        foreach (var (usbId, registeredDisk) in _blockedByUsb)
        {
            if (!string.Equals(registeredDisk, diskId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (_blockedByUsb.TryRemove(usbId, out _))
            {
                _inFlight.TryRemove(usbId, out _);
            }
        }
    }

    /// <summary>
    /// True when ReadOnly is in effect. It is also true while the device's state is unsettled,
    /// meaning a pending retry, a running arrival or a queued one, whatever action that will turn
    /// out to be.
    /// </summary>
    public bool HoldsReadOnly(string instanceId)
    {
        if (_applied.TryGetValue(instanceId, out var applied)
            && applied == DeviceAction.ReadOnly)
        {
            return true;
        }

        return _pending.ContainsKey(instanceId) || _processing.ContainsKey(instanceId)
                                                || IsQueued(instanceId);
    }

    /// <summary>
    /// Re-registers a known disk after a media change: its entry is detached under the lock, then
    /// it arrives again so volumes are re-read. An arrival still in progress, or an unknown id, is
    /// left alone. _inFlight is cleared so the new HandleArrival passes its TryAdd.
    /// </summary>
    public Task HandleMediaChange(MediaChange change)
    {
        var instanceId = change.InstanceId;
        lock (_enforcementGate)
        {
            if (_inFlight.ContainsKey(instanceId) && !_known.ContainsKey(instanceId))
            {
                return Task.CompletedTask;
            }

            if (!_known.TryRemove(instanceId, out var device))
            {
                return Task.CompletedTask;
            }

            _pending.TryRemove(instanceId, out _);
            _applied.TryRemove(instanceId, out _);
            _inFlight.TryRemove(instanceId, out _);
            WriteDetach(device);
        }

        return HandleArrival(new DeviceArrivalEventArgs(
            string.Empty, instanceId, DeviceInterfaceWatcher.DiskInterface));
    }

    /// <summary>
    /// Failures are logged rather than thrown, because this runs inside Task.Run, inside the lock,
    /// or from a finally block.
    /// </summary>
    private void WriteDetach(DeviceInfo device)
    {
        try
        {
            _journal.Enqueue(new JournalEvent
            {
                Ts = DateTimeOffset.Now,
                Event = JournalEventKind.Detach,
                Computer = _computerName,
                User = CurrentUser(),
                Device = device,
                PolicyVersion = _policyStore.Current.Version
            });
            // Detached publishes without a notification and deletes the device's entry from
            // _lastMessages.
            Publish(AgentMessageKind.Detached, device, null, null, applied: false, notify: false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка записи события отключения устройства {InstanceId}",
                device.InstanceId);
        }
    }

    /// <summary>
    /// The first matching interface class picks the handler. Any other class, including
    /// DiskInterface, takes the disk path.
    /// </summary>
    private void ProcessArrival(DeviceArrivalEventArgs args)
    {
        DeviceInfo? attached = null;
        // Marked before any work so a concurrent HandleRemoval defers instead of clearing state
        // this method is about to write.
        _processing[args.InstanceId] = 0;
        try
        {
            if (args.InterfaceClass == DeviceInterfaceWatcher.SmartCardReaderInterface)
            {
                attached = HandleSmartCardArrival(args);
                return;
            }

            if (args.InterfaceClass == DeviceInterfaceWatcher.PortableDeviceInterface)
            {
                attached = HandlePortableDeviceArrival(args);
                return;
            }

            if (args.InterfaceClass == DeviceInterfaceWatcher.UsbDeviceInterface)
            {
                attached = HandleBlockedDeviceArrival(args);
                return;
            }

            // A null result means the disk could not be read. Releasing the id lets a later
            // notification try again.
            var raw = ReadDisk(args);
            if (raw is null)
            {
                _inFlight.TryRemove(args.InstanceId, out _);
                return;
            }

            if (!DeviceClassifier.IsUsb(raw))
            {
                _inFlight.TryRemove(args.InstanceId, out _);
                return;
            }

            // May block up to _volumeWindow waiting for volumes before the policy decision is
            // made.
            var info = DeviceInfoBuilder.Build(raw, WaitForVolumes(args.InstanceId));
            RegisterArrival(info);
            attached = info;
            // Watching starts only after registration, so the poller reports changes for a device
            // already in _known.
            _media?.Watch(args.InstanceId, raw.HasMedia);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка обработки устройства {InstanceId}", args.InstanceId);
            _inFlight.TryRemove(args.InstanceId, out _);
        }
        finally
        {
            // _processing is cleared before checking the removal marker, and the counter is
            // lowered last, so DrainAsync does not return before this cleanup finishes.
            _processing.TryRemove(args.InstanceId, out _);
            CompleteRemovalIfPending(args.InstanceId, attached);
            Interlocked.Decrement(ref _queuedArrivals);
        }
    }

    /// <summary>
    /// Does nothing unless HandleRemoval left a marker. It clears every piece of state for the id,
    /// including a blocked-disk mapping when the id is a USB node. A detach is written only if this
    /// arrival produced a device.
    /// </summary>
    private void CompleteRemovalIfPending(string instanceId, DeviceInfo? attached)
    {
        if (!_removedWhileProcessing.TryRemove(instanceId, out _))
        {
            return;
        }

        _inFlight.TryRemove(instanceId, out _);
        _known.TryRemove(instanceId, out _);
        _pending.TryRemove(instanceId, out _);
        _applied.TryRemove(instanceId, out _);
        _media?.Forget(instanceId);
        if (_blockedByUsb.TryRemove(instanceId, out var diskId))
        {
            _known.TryRemove(diskId, out _);
            _applied.TryRemove(diskId, out _);
        }

        if (attached is not null)
        {
            WriteDetach(attached);
        }
    }

    /// <summary>
    /// The first read is immediate. Only DiskInterface arrivals retry, every RetryStep until
    /// _diskWindow ends, for about ten attempts at 2 s. A timeout is counted in
    /// LostDiskNotificationCount.
    /// </summary>
    private RawDeviceProperties? ReadDisk(DeviceArrivalEventArgs args)
    {
        var raw = _reader.TryReadDisk(args.InstanceId);
        if (raw is not null)
        {
            return raw;
        }

        if (args.InterfaceClass != DeviceInterfaceWatcher.DiskInterface)
        {
            return null;
        }

        var end = DateTimeOffset.Now + _diskWindow;
        while (DateTimeOffset.Now < end)
        {
            Thread.Sleep(RetryStep);
            raw = _reader.TryReadDisk(args.InstanceId);
            if (raw is not null)
            {
                return raw;
            }
        }

        Interlocked.Increment(ref _lostDiskNotifications);
        _logger.LogWarning("WMI не отдал сведения о диске {InstanceId} за {Seconds} с: событие подключения потеряно",
            args.InstanceId, _diskWindow.TotalSeconds);
        return null;
    }

    /// <summary>
    /// Builds the device from the node id alone. VID/PID are parsed from the id, names are read
    /// best-effort, and there are no volumes. It then goes through the same policy and enforcement
    /// path as a disk.
    /// </summary>
    private DeviceInfo? HandlePortableDeviceArrival(DeviceArrivalEventArgs args)
    {
        if (!args.InstanceId.StartsWith(UsbNodePrefix, StringComparison.OrdinalIgnoreCase))
        {
            _inFlight.TryRemove(args.InstanceId, out _);
            return null;
        }

        var (vid, pid) = DeviceIdentity.ParseUsbVidPid(args.InstanceId);
        var names = ReadNames(args.InstanceId);
        var raw = new RawDeviceProperties(args.InstanceId, null, vid, pid, names.Vendor, names.Product,
            null, false, false, null, Interfaces: _reader.ReadInterfaces(args.InstanceId), IsPortable: true);
        var info = DeviceInfoBuilder.Build(raw, Array.Empty<VolumeInfo>());
        RegisterArrival(info);
        return info;
    }

    /// <summary>
    /// The device is put in _known before enforcing, so a retry or reapply finds it. When stopping,
    /// the outcome is null, and the attach is journaled as not applied and not failed.
    /// </summary>
    private void RegisterArrival(DeviceInfo device)
    {
        lock (_enforcementGate)
        {
            var policy = _policyStore.Current;
            var decision = RuleEngine.Decide(device, policy);
            _known[device.InstanceId] = device;
            ForgetBlockedRegistration(device.InstanceId);
            var outcome = _stopping ? null : ApplyDecision(device, decision, policy);
            // Only a failure with the device still present is queued for retry; a device that
            // vanished is not.
            if (outcome is not null && !outcome.Succeeded && !outcome.DeviceGone)
            {
                _pending[device.InstanceId] = 0;
            }
            RecordApplied(device.InstanceId, decision, outcome);
            WriteAttach(device, decision, policy,
                applied: outcome?.Succeeded == true,
                enforcementFailed: outcome is { Succeeded: false, DeviceGone: false });
        }
    }

    /// <summary>
    /// A failure flagged MarkLeft still counts as applied, so a later reapply treats the action as
    /// in effect. Any other result, including a null outcome, removes the entry, which ReapplyOne
    /// reads as Allow.
    /// </summary>
    private void RecordApplied(string instanceId, Decision decision, EnforcementOutcome? outcome)
    {
        if (outcome is { Succeeded: true } || outcome is { Succeeded: false, MarkLeft: true })
        {
            _applied[instanceId] = decision.Action;
        }
        else
        {
            _applied.TryRemove(instanceId, out _);
        }
    }

    /// <summary>
    /// Handles a USB node. If it exposes a portable or smart card interface, it is handled as that
    /// under the node's id. If its storage child is disabled, the disk is recorded as blocked
    /// unless already known. Otherwise the node id is released.
    /// </summary>
    private DeviceInfo? HandleBlockedDeviceArrival(DeviceArrivalEventArgs args)
    {
        var contents = WaitForUsbNodeContents(args.InstanceId);
        if (contents.Portable)
        {
            return HandlePortableDeviceArrival(args);
        }
        if (contents.SmartCard)
        {
            return HandleSmartCardArrival(args);
        }

        if (contents.DiskId is null)
        {
            _inFlight.TryRemove(args.InstanceId, out _);
            return null;
        }

        if (_known.ContainsKey(contents.DiskId))
        {
            _inFlight.TryRemove(args.InstanceId, out _);
            return null;
        }

        return RegisterBlocked(contents.DiskId, args.InstanceId);
    }

    /// <summary>
    /// Each pass checks the storage child first. A disabled child yields its id. A readable child
    /// yields default, leaving it to the disk path. The time check comes after the probes, so even
    /// a zero window probes once.
    /// </summary>
    private UsbNodeContents WaitForUsbNodeContents(string usbId)
    {
        var end = DateTimeOffset.Now + _diskWindow;
        while (true)
        {
            var childId = _reader.TryFindStorageChildId(usbId);
            if (childId is not null)
            {
                if (_reader.IsNodeDisabled(childId))
                {
                    return new UsbNodeContents(childId);
                }

                if (_reader.TryReadDisk(childId) is not null)
                {
                    return default;
                }
            }

            if (_reader.HasDeviceInterface(usbId, DeviceInterfaceWatcher.PortableDeviceInterface))
            {
                return new UsbNodeContents(Portable: true);
            }

            if (_reader.HasDeviceInterface(usbId, DeviceInterfaceWatcher.SmartCardReaderInterface))
            {
                return new UsbNodeContents(SmartCard: true);
            }

            if (DateTimeOffset.Now >= end)
            {
                return default;
            }

            Thread.Sleep(RetryStep);
        }
    }

    /// <summary>
    /// Registers each given disk under its USB ancestor; disks with no such ancestor are skipped.
    /// An error on one disk is logged and the loop moves on.
    /// </summary>
    public void ScanBlocked(IReadOnlyList<string> diskIds)
    {
        foreach (var diskId in diskIds)
        {
            try
            {
                var usbId = _reader.TryFindUsbAncestorId(diskId);
                if (usbId is null)
                {
                    continue;
                }

                RegisterBlocked(diskId, usbId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка учёта отключённого носителя {InstanceId}", diskId);
            }
        }
    }

    /// <summary>
    /// Records storage that stays disabled without consulting RuleEngine: the action is set to
    /// Block and the device is journaled as AttachBlocked. TryAdd guards against a concurrent
    /// registration of the same disk. Only the winner sets the mapping and writes events.
    /// </summary>
    private DeviceInfo? RegisterBlocked(string diskId, string usbId)
    {
        if (_known.ContainsKey(diskId))
        {
            return null;
        }

        var (vid, pid) = DeviceIdentity.ParseUsbVidPid(usbId);
        var names = ReadNames(usbId);
        var device = new DeviceInfo(
            diskId,
            DeviceIdentity.ExtractSerial(diskId),
            DeviceIdentity.HasTrustedSerial(diskId),
            vid,
            pid,
            names.Vendor,
            names.Product,
            _disabledNodes?.TryReadClass(diskId) ?? DeviceClass.Flash,
            Array.Empty<VolumeInfo>(),
            _reader.ReadInterfaces(diskId));

        if (!_known.TryAdd(diskId, device))
        {
            return null;
        }

        _blockedByUsb[usbId] = diskId;
        _applied[diskId] = DeviceAction.Block;
        _journal.Enqueue(new JournalEvent
        {
            Ts = DateTimeOffset.Now,
            Event = JournalEventKind.AttachBlocked,
            Computer = _computerName,
            User = CurrentUser(),
            Device = device,
            PolicyVersion = _policyStore.Current.Version,
            Message = "носитель подключён, узел остаётся отключённым"
        });
        Publish(AgentMessageKind.Attached, device, null, DeviceAction.Block, applied: true,
            notify: _policyStore.Current.NotifyUser);
        return device;
    }

    /// <summary>
    /// Registers the reader and journals its decision without any enforcement call. The agent
    /// message therefore reports it as not applied.
    /// </summary>
    private DeviceInfo HandleSmartCardArrival(DeviceArrivalEventArgs args)
    {
        var names = ReadNames(args.InstanceId);
        var raw = new RawDeviceProperties(args.InstanceId, args.InstanceId, null, null, names.Vendor,
            names.Product, null, false, true, "USB", IsPortable: true);
        var info = DeviceInfoBuilder.Build(raw, Array.Empty<VolumeInfo>());
        var policy = _policyStore.Current;
        var decision = RuleEngine.Decide(info, policy);
        _known[args.InstanceId] = info;
        WriteAttach(info, decision, policy);
        return info;
    }

    /// <summary>
    /// A name read failure yields empty names instead of aborting registration.
    /// </summary>
    private PnpNames ReadNames(string instanceId)
    {
        try
        {
            return _reader.TryReadNames(instanceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось прочитать имя устройства {InstanceId}", instanceId);
            return new PnpNames(null, null);
        }
    }

    /// <summary>
    /// Returns the first non-empty volume list. If the window runs out, the device is registered
    /// with no volumes, and with a zero window that happens at once.
    /// </summary>
    private IReadOnlyList<VolumeInfo> WaitForVolumes(string instanceId)
    {
        var end = DateTimeOffset.Now + _volumeWindow;
        while (DateTimeOffset.Now < end)
        {
            var volumes = _reader.ReadVolumes(instanceId);
            if (volumes.Count > 0)
            {
                return volumes;
            }

            Thread.Sleep(RetryStep);
        }

        return Array.Empty<VolumeInfo>();
    }

    /// <summary>
    /// Returns null when nothing needs enforcing. A failure is journaled and published only when
    /// the device is still present; a vanished device is just logged.
    /// </summary>
    private EnforcementOutcome? ApplyDecision(DeviceInfo device, Decision decision, PolicyDocument policy)
    {
        if (!RequiresEnforcement(device, decision, policy))
        {
            return null;
        }

        var outcome = TryApply(device, decision.Action);
        if (outcome.Succeeded)
        {
            return outcome;
        }

        if (outcome.DeviceGone)
        {
            _logger.LogInformation("Носитель {InstanceId} извлечён до применения решения {Action}",
                device.InstanceId, decision.Action);
            return outcome;
        }

        WriteApplyFailed(device, decision, policy, outcome);
        return outcome;
    }

    /// <summary>
    /// Enforcement happens only in Enforce mode, for non-Token devices, with a non-Allow action.
    /// Anything else is treated as needing no change on the system.
    /// </summary>
    private static bool RequiresEnforcement(DeviceInfo device, Decision decision, PolicyDocument policy)
    {
        return policy.EnforcementMode == EnforcementMode.Enforce
            && device.Class != DeviceClass.Token
            && decision.Action != DeviceAction.Allow;
    }

    /// <summary>
    /// Keys is a snapshot, so entries added or removed during the pass are safe. The lock is taken
    /// per device so arrivals can interleave, and _stopping is checked for each one.
    /// </summary>
    public void RetryPending()
    {
        foreach (var instanceId in _pending.Keys)
        {
            try
            {
                lock (_enforcementGate)
                {
                    if (!_stopping)
                    {
                        RetryOne(instanceId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка повторного применения решения для {InstanceId}", instanceId);
            }
        }
    }

    /// <summary>
    /// Drops the entry if the device is gone or the current policy no longer requires enforcement.
    /// A failed attempt stays pending, recording the action only when MarkLeft is set. Success
    /// journals Enforced.
    /// </summary>
    private void RetryOne(string instanceId)
    {
        if (!_known.TryGetValue(instanceId, out var device))
        {
            _pending.TryRemove(instanceId, out _);
            return;
        }

        var policy = _policyStore.Current;
        var decision = RuleEngine.Decide(device, policy);
        if (!RequiresEnforcement(device, decision, policy))
        {
            _pending.TryRemove(instanceId, out _);
            return;
        }

        var outcome = TryApply(device, decision.Action);
        if (!outcome.Succeeded)
        {
            if (outcome.MarkLeft)
            {
                _applied[instanceId] = decision.Action;
            }
            return;
        }

        _applied[instanceId] = decision.Action;
        _pending.TryRemove(instanceId, out _);
        WriteEnforced(device, decision, policy);
    }

    /// <summary>
    /// The callback runs under the lock before devices are re-evaluated, and not at all once
    /// stopping. An error on one device is logged without halting the rest.
    /// </summary>
    public void ReapplyPolicy(Action? restoreDisabledNodes = null)
    {
        lock (_enforcementGate)
        {
            if (_stopping)
            {
                return;
            }
            restoreDisabledNodes?.Invoke();
            var policy = _policyStore.Current;
            foreach (var (instanceId, device) in _known)
            {
                try
                {
                    ReapplyOne(instanceId, device, policy);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ошибка пересмотра решения для {InstanceId}", instanceId);
                }
            }
        }
    }

    /// <summary>
    /// Compares the wanted action with the recorded one. For example, ReadOnly recorded and Allow
    /// wanted leads to lifting the restriction. Allow recorded and ReadOnly wanted leads to
    /// applying it. Equal actions, or a recorded Block, are left as they are.
    /// </summary>
    private void ReapplyOne(
        string instanceId,
        DeviceInfo device,
        PolicyDocument policy)
    {
        var decision = RuleEngine.Decide(device, policy);
        var wanted = RequiresEnforcement(device, decision, policy)
            ? decision.Action
            : DeviceAction.Allow;
        var current = _applied.TryGetValue(instanceId, out var applied) ? applied : DeviceAction.Allow;
        if (current == DeviceAction.Block)
        {
            return;
        }

        if (wanted == current)
        {
            return;
        }

        if (wanted == DeviceAction.Allow)
        {
            LiftRestriction(instanceId, device, decision, policy, current);
            return;
        }

        // wanted is decision.Action here, since every non-enforcing case has already returned.
        var outcome = TryApply(device, decision.Action);
        if (outcome.DeviceGone)
        {
            return;
        }

        if (!outcome.Succeeded)
        {
            WriteApplyFailed(device, decision, policy, outcome);
            _pending[instanceId] = 0;
            if (outcome.MarkLeft)
            {
                _applied[instanceId] = decision.Action;
            }
            return;
        }

        _applied[instanceId] = decision.Action;
        _pending.TryRemove(instanceId, out _);
        WriteEnforced(device, decision, policy);
    }

    /// <summary>
    /// Only a ReadOnly mark can be released. On failure _applied keeps ReadOnly, so the next
    /// reapply tries again.
    /// </summary>
    private void LiftRestriction(
        string instanceId,
        DeviceInfo device,
        Decision decision,
        PolicyDocument policy,
        DeviceAction applied)
    {
        if (applied != DeviceAction.ReadOnly)
        {
            return;
        }

        var outcome = TryReleaseReadOnly(device);
        if (!outcome.Succeeded)
        {
            _logger.LogError("Не удалось снять метку «только чтение» с {InstanceId}: {Error}. Носитель останется недоступным для записи до извлечения",
                instanceId, outcome.Error);
            return;
        }

        _applied.TryRemove(instanceId, out _);
        WriteRestrictionLifted(device, decision, policy);
    }

    /// <summary>
    /// Exceptions are logged and turned into a failed outcome, so callers handle a single result
    /// type.
    /// </summary>
    private EnforcementOutcome TryReleaseReadOnly(DeviceInfo device)
    {
        try
        {
            return _enforcer.ReleaseReadOnly(device);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка снятия метки «только чтение» с {InstanceId}", device.InstanceId);
            return EnforcementOutcome.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Same conversion for Apply, so ApplyDecision, RetryOne and ReapplyOne never see an exception
    /// from the enforcer.
    /// </summary>
    private EnforcementOutcome TryApply(DeviceInfo device, DeviceAction action)
    {
        try
        {
            return _enforcer.Apply(device, action);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка применения решения для {InstanceId}", device.InstanceId);
            return EnforcementOutcome.Failed(ex.Message);
        }
    }

    private void WriteEnforced(DeviceInfo device, Decision decision, PolicyDocument policy)
    {
        _journal.Enqueue(new JournalEvent
        {
            Ts = DateTimeOffset.Now,
            Event = JournalEventKind.Enforced,
            Computer = _computerName,
            User = CurrentUser(),
            Device = device,
            Decision = decision,
            Mode = policy.EnforcementMode,
            Applied = true,
            PolicyVersion = policy.Version
        });
        Publish(AgentMessageKind.Attached, device, VolumeLetters(device), decision.Action, applied: true, notify: policy.NotifyUser);
    }

    private void WriteRestrictionLifted(DeviceInfo device, Decision decision, PolicyDocument policy)
    {
        _journal.Enqueue(new JournalEvent
        {
            Ts = DateTimeOffset.Now,
            Event = JournalEventKind.RestrictionLifted,
            Computer = _computerName,
            User = CurrentUser(),
            Device = device,
            Decision = decision,
            Mode = policy.EnforcementMode,
            Applied = false,
            PolicyVersion = policy.Version,
            Message = "новая политика носитель больше не ограничивает"
        });
        Publish(AgentMessageKind.Attached, device, VolumeLetters(device), decision.Action, applied: false, notify: policy.NotifyUser);
    }

    private void WriteApplyFailed(
        DeviceInfo device,
        Decision decision,
        PolicyDocument policy,
        EnforcementOutcome outcome)
    {
        // With a native code the detail gets a suffix, for example error "x" and code 5 give "x
        // (код 5)".
        var detail = outcome.NativeCode is { } code ? $"{outcome.Error} (код {code})" : outcome.Error;
        _logger.LogError("Не удалось применить решение {Action} для {InstanceId}: {Error}",
            decision.Action, device.InstanceId, detail);
        _journal.Enqueue(new JournalEvent
        {
            Ts = DateTimeOffset.Now,
            Event = JournalEventKind.ApplyFailed,
            Computer = _computerName,
            User = CurrentUser(),
            Device = device,
            Decision = decision,
            Mode = policy.EnforcementMode,
            PolicyVersion = policy.Version,
            Message = detail
        });
        // Failures always notify, whatever the policy's NotifyUser says.
        Publish(AgentMessageKind.ApplyFailed, device, detail, decision.Action, applied: false, notify: true);
    }

    /// <summary>
    /// Uses the first non-blank of Product, Vendor and Serial, and the instance id if all are
    /// blank.
    /// </summary>
    private static string Title(DeviceInfo device)
    {
        foreach (var candidate in new[] { device.Product, device.Vendor, device.Serial })
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }
        }

        return device.InstanceId;
    }

    /// <summary>
    /// Joins the non-blank letters with a comma, for example E and F give "E, F"; it returns null
    /// when there are none.
    /// </summary>
    private static string? VolumeLetters(DeviceInfo device)
    {
        var letters = device.Volumes
            .Select(v => v.Letter)
            .Where(letter => !string.IsNullOrWhiteSpace(letter))
            .ToList();
        return letters.Count > 0 ? string.Join(", ", letters) : null;
    }

    /// <summary>
    /// Copies the last message per device that has not detached.
    /// </summary>
    public IReadOnlyList<AgentMessage> Snapshot()
    {
        return _lastMessages.Values.ToList();
    }

    /// <summary>
    /// detail holds the volume letters for attach messages and the error text for failures. Errors
    /// while building or sending are logged and do not reach the caller.
    /// </summary>
    private void Publish(string kind, DeviceInfo device, string? detail, DeviceAction? action, bool applied,
        bool notify)
    {
        try
        {
            var message = new AgentMessage(
                kind,
                device.InstanceId,
                Title(device),
                detail,
                action is null ? null : ActionNames.Of(action.Value),
                applied,
                notify);
            if (kind == AgentMessageKind.Detached)
            {
                _lastMessages.TryRemove(device.InstanceId, out _);
            }
            else
            {
                _lastMessages[device.InstanceId] = message;
            }
            _agent?.Publish(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось отправить уведомление агенту о {InstanceId}", device.InstanceId);
        }
    }

    /// <summary>
    /// EnforcementFailed is set to null rather than false when enforcement did not fail.
    /// </summary>
    private void WriteAttach(DeviceInfo device, Decision decision, PolicyDocument policy,
        bool applied = false, bool enforcementFailed = false)
    {
        _journal.Enqueue(new JournalEvent
        {
            Ts = DateTimeOffset.Now,
            Event = JournalEventKind.Attach,
            Computer = _computerName,
            User = CurrentUser(),
            Device = device,
            Decision = decision,
            Mode = policy.EnforcementMode,
            Applied = applied,
            EnforcementFailed = enforcementFailed ? true : null,
            PolicyVersion = policy.Version
        });
        Publish(AgentMessageKind.Attached, device, VolumeLetters(device), decision.Action,
            applied: applied, notify: policy.NotifyUser);
    }

    /// <summary>
    /// Queries WMI on every call and returns the first row's UserName. It gives null when the value
    /// is blank, when there are no rows, or when the query throws.
    /// </summary>
    private static string? CurrentUser()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT UserName FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            foreach (ManagementObject entry in results)
            {
                using var obj = entry;
                var user = obj["UserName"] as string;
                return string.IsNullOrWhiteSpace(user) ? null : user;
            }
        }
        catch (Exception)
        {
            return null;
        }

        return null;
    }
}
