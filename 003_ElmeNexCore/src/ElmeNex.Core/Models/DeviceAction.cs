namespace ElmeNex.Core.Models;

/// <summary>
/// A simple device access control action.
/// </summary>
public enum DeviceAction
{
    /// <summary>
    /// Allow the use of the device.
    /// </summary>
    Allow,

    /// <summary>
    /// Allow the device to be read without writing.
    /// </summary>
    ReadOnly,

    /// <summary>
    /// Ban on use.
    /// </summary>
    Block,
}
