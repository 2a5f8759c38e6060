using System.Collections.Generic;

namespace ElmeNex.Core.Models;

/// <summary>A USB device as observed on the client (stable axis: VID/PID/Serial).</summary>
public sealed record DeviceInfo(
    string InstanceId,
    string? Serial,
    bool SerialTrusted,
    string? Vid,
    string? Pid,
    string? Vendor,
    string? Product,
    DeviceClass Class,
    IReadOnlyList<VolumeInfo> Volumes,
    IReadOnlyList<string>? Interfaces = null); // USB interfaces as "class:subclass:protocol"
