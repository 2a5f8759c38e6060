/*
 * Watches five device interface classes and passes each interface arrival or removal to the two
 * callbacks given to the constructor. Start registers one notification per class. The native
 * callback turns the event data into DeviceArrivalEventArgs and counts notifications and failures.
 * Delegates and handles are kept in lists so that Dispose can unregister each registration and
 * only then release the delegates.
 */
using System.Runtime.InteropServices;
using ElmeNex.Core.Devices;

namespace ElmeNex.Service.Interop;

/// <summary>
/// SymbolicLink is the string carried by the notification, InstanceId is derived from it, and
/// InterfaceClass comes from the event header.
/// </summary>
public sealed record DeviceArrivalEventArgs(string SymbolicLink, string InstanceId, Guid InterfaceClass);

/// <summary>
/// Подписка на подключение и отключение устройств по их интерфейсным классам.
/// </summary>
public sealed class DeviceInterfaceWatcher : IDeviceWatcher, IDisposable
{
    public static readonly Guid DiskInterface = new("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
    public static readonly Guid VolumeInterface = new("53f5630d-b6bf-11d0-94f2-00a0c91efb8b");
    public static readonly Guid SmartCardReaderInterface = new("50dd5230-ba8a-11d1-bf5d-0000f805f530");
    public static readonly Guid PortableDeviceInterface = new("6ac27878-a6fa-4155-ba85-f98f491d4f33");
    public static readonly Guid UsbDeviceInterface = new("a5dcbf10-6530-11d2-901f-00c04fb951ed");

    private readonly Action<DeviceArrivalEventArgs> _onArrival;
    private readonly Action<DeviceArrivalEventArgs> _onRemoval;
    private readonly List<IntPtr> _handles = new();
    /// <summary>
    /// Each delegate handed to native code is kept here so the garbage collector cannot reclaim it
    /// while its registration can still call it.
    /// </summary>
    private readonly List<NativeMethods.CM_NOTIFY_CALLBACK> _callbacks = new();

    /// <summary>
    /// Both counters are incremented on the notification callback thread and read through
    /// Interlocked.
    /// </summary>
    private long _callbackErrors;

    private long _notifications;

    public DeviceInterfaceWatcher(Action<DeviceArrivalEventArgs> onArrival, Action<DeviceArrivalEventArgs> onRemoval)
    {
        _onArrival = onArrival;
        _onRemoval = onRemoval;
    }

    public void Start()
    {
        Subscribe(DiskInterface);
        Subscribe(VolumeInterface);
        Subscribe(SmartCardReaderInterface);
        Subscribe(PortableDeviceInterface);
        // A failed registration throws and skips the classes after it, but handles that were
        // already added stay in _handles for Dispose.
        Subscribe(UsbDeviceInterface);
    }

    public long CallbackErrorCount => Interlocked.Read(ref _callbackErrors);

    public long NotificationCount => Interlocked.Read(ref _notifications);

    private void Subscribe(Guid interfaceClass)
    {
        var filter = new NativeMethods.CM_NOTIFY_FILTER
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.CM_NOTIFY_FILTER>(),
            Flags = 0,
            FilterType = NativeMethods.CM_NOTIFY_FILTER_TYPE.DeviceInterface,
            Reserved = 0,
            ClassGuid = interfaceClass,
            Padding = new byte[384],
        };

        var callback = new NativeMethods.CM_NOTIFY_CALLBACK(OnNotify);
        _callbacks.Add(callback);
        // Any nonzero return code is treated as a failure, and no handle is stored for that class.
        var result = NativeMethods.CM_Register_Notification(ref filter, IntPtr.Zero, callback, out var handle);
        if (result != 0)
            throw new InvalidOperationException($"CM_Register_Notification вернул код {result} для интерфейса {interfaceClass}");
        _handles.Add(handle);
    }

    private int OnNotify(IntPtr hNotify, IntPtr context, NativeMethods.CM_NOTIFY_ACTION action, IntPtr eventData, uint eventDataSize)
    {
        try
        {
            var header = Marshal.PtrToStructure<NativeMethods.CM_NOTIFY_EVENT_DATA_HEADER>(eventData);
            var headerSize = Marshal.SizeOf<NativeMethods.CM_NOTIFY_EVENT_DATA_HEADER>();
            // The symbolic link is read as a null-terminated UTF-16 string that starts right after
            // the header struct.
            var symbolicLink = Marshal.PtrToStringUni(eventData + headerSize) ?? string.Empty;
            // The count is taken before dispatch, so actions other than arrival and removal are
            // counted but otherwise ignored.
            Interlocked.Increment(ref _notifications);

            var args = new DeviceArrivalEventArgs(symbolicLink, DeviceIdentity.InstanceIdFromSymbolicLink(symbolicLink), header.ClassGuid);
            if (action == NativeMethods.CM_NOTIFY_ACTION.DeviceInterfaceArrival)
                _onArrival(args);
            else if (action == NativeMethods.CM_NOTIFY_ACTION.DeviceInterfaceRemoval)
                _onRemoval(args);
        }
        catch
        {
            // Exceptions from parsing or from either callback are swallowed and counted so they
            // never propagate into the native caller; 0 is returned in every case.
            Interlocked.Increment(ref _callbackErrors);
        }
        return 0;
    }

    public void Dispose()
    {
        // Unregistering before clearing _callbacks keeps each delegate reachable until its
        // registration is gone.
        foreach (var handle in _handles)
            NativeMethods.CM_Unregister_Notification(handle);
        _handles.Clear();
        _callbacks.Clear();
    }
}
