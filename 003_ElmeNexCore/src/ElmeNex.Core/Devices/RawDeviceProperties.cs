namespace ElmeNex.Core.Devices;

/// <summary>
/// Raw device properties, whatever the collecting layer happened to provide.
/// </summary>
public sealed record RawDeviceProperties
{   
    //Windows instanceId/deviceId. Always present
	public string InstanceId { get; init; }
    //Windows parentInstanceId; can be empty
	public string ParentInstanceId { get; init; }
    //Hex, uppercase, without the 0x prefix; can be empty
	public string Vid { get; init; }
    //Hex, uppercase, without the 0x prefix; can be empty
	public string Pid { get; init; }
    //Human-readable UsbVendor or PID/VID brand; can be empty
	public string Vendor { get; init; }
    //Human-readable UsbProduct; can be empty.
	public string Product { get; init; }
    //UsbSerial; can be empty, but it's the basis for the strict-USB restriction.
	public string Serial { get; init; }
    //Whether the device supports removable media. If false, the device will not be configured.
	public bool RemovableMedia { get; init; }
    //Whether there is a PC / SC smart card reader interface among the device's interfaces.
	public bool IsSmartCardReader { get; init; }
    //Bus type (USB); can be empty.
	public string BusType { get; init; }
    
    /// <summary>
    /// Whether it is a removable volume with media inserted.
    /// </summary>
    public bool HasMedia { get; init; }

    /// <summary>
    /// The device's interfaces, normalized and without duplicates.
    ///
    /// null — the collecting layer did not provide an interface layout (for example, it could not find a DEVPROP_TYPE_STRING_LIST in an "Property not found" property).
    /// An empty list is a known device with no interfaces, but a machine-readable reason is required for diagnostics.
    /// </summary>
    public IReadOnlyList<string> Interfaces { get; init; }

    /// <summary>
    /// Portable device (WPD: phone, player, camera), announced through the portable device interface.
    /// </summary>
    public bool IsPortable { get; init; }

    public RawDeviceProperties(//Windows instanceId/deviceId. Always present
		string InstanceId,
        //Windows parentInstanceId; can be empty
        string ParentInstanceId,
        //Hex, uppercase, without the 0x prefix; can be empty
        string Vid,
        //Hex, uppercase, without the 0x prefix; can be empty
        string Pid,
        //Human-readable UsbVendor or PID/VID brand; can be empty
        string Vendor,
        //Human-readable UsbProduct; can be empty.
        string Product,
        //UsbSerial; can be empty, but it's the basis for the strict-USB restriction.
        string Serial,
        //Whether the device supports removable media. If false, the device will not be configured.
        bool RemovableMedia,
        //Whether there is a PC / SC smart card reader interface among the device's interfaces.
        bool IsSmartCardReader,
        //Bus type (USB); can be empty.
        string BusType,
        bool HasMedia = true,
        IReadOnlyList<string> Interfaces = null,
        bool IsPortable = false)
    {
        this.InstanceId = InstanceId;
		this.ParentInstanceId = ParentInstanceId;
		this.Vid = Vid;
		this.Pid = Pid;
		this.Vendor = Vendor;
		this.Product = Product;
		this.Serial = Serial;
		this.RemovableMedia = RemovableMedia;
		this.IsSmartCardReader = IsSmartCardReader;
		this.BusType = BusType;
		this.HasMedia = HasMedia;
		this.Interfaces = Interfaces;
		this.IsPortable = IsPortable;
    }
}
