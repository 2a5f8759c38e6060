namespace ElmeNex.Service.Devices;

/// <summary>
/// Изменение носителя устройства, найденное опросом.
/// </summary>
public sealed record MediaChange(string InstanceId, bool HasMedia);
