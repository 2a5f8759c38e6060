namespace ElmeNex.Core.Models;

/// <summary>
/// Matching of the device interface set to the rule interface set.
/// </summary>
public enum InterfaceMatch
{
    /// <summary>
    /// The device set of interfaces exactly matches the rule set of interfaces.
    /// </summary>
    Equals,

    /// <summary>
    /// The set of device interfaces does not contain a single rule interface.
    /// </summary>
    NoneOf,
}
