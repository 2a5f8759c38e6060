namespace ElmeNex.Core.Models;

/// <summary>A volume of a device: the drive letter as Win32_LogicalDisk.DeviceID holds it ("E:").</summary>
public sealed record VolumeInfo(
    string? Letter,
    string? Label,
    string? FileSystem,
    string? VolumeSerial,
    long Size);
