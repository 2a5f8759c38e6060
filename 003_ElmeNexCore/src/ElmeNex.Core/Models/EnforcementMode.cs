namespace ElmeNex.Core.Models;

/// <summary>
/// Mode of application of access rights rules.
/// </summary>
public enum EnforcementMode
{
    /// <summary>
    /// Observation: The policy and device configuration are analyzed, but are not applied.
    /// </summary>
    Audit,

    /// <summary>
    /// Enforcement: the restrictions are really applied.
    /// </summary>
    Enforce,
}
