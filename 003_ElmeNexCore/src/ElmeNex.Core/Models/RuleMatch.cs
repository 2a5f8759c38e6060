using System;
using System.Collections.Generic;

namespace ElmeNex.Core.Models;

/// <summary>
/// A rule's identifying part. Serial is null for a (VID/PID) rule (<see cref="InterfacesMatch"/>
/// = Equals: plain hardware, no secret on a shared device; Contains: a JumpDrive-able part of a
/// combo device, eSATA port enclosures).
/// Equality otherwise by value (records). Matching = "a policy rule match" — relative to
/// a policy configuration, never to a device.
/// </summary>
public sealed record RuleMatch(string? Serial, string? Vid, string? Pid, IReadOnlyList<string>? Interfaces = null,
    InterfaceMatch InterfacesMatch = InterfaceMatch.Equals)
{
    /// <summary>true = exact serial match; false = (VID/VID+PID) hardware rule.</summary>
    public bool IsExact => Serial is not null;

    /// <summary>Same match subject apart from the interface axes (same rung of one hardware mask).</summary>
    public bool SameSubject(RuleMatch other) =>
        string.Equals(Serial, other.Serial, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Vid, other.Vid, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Pid, other.Pid, StringComparison.OrdinalIgnoreCase);
}
