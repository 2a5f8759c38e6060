namespace ElmeNex.Core.Models;

/// <summary>
/// Device class for the policy's defaults and the journal.
/// </summary>
public enum DeviceClass
{
    /// <summary>
    /// USB flash drive.
    /// </summary>
    Flash,

    /// <summary>
    /// External HDD / eSATA.
    /// </summary>
    ExternalHdd,

    /// <summary>
    /// USB token / smart card / card reader.
    /// </summary>
    Token,

    /// <summary>
    /// Other USB devices.
    /// </summary>
    Other,

    /// <summary>
    /// The device type cannot be defined.
    /// </summary>
    Unknown,
}
