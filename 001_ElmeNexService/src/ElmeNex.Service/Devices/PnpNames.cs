namespace ElmeNex.Service.Devices;

/// <summary>
/// Имена, под которыми устройство объявило себя на шине: изготовитель и название модели.
/// </summary>
/// <remarks>
/// Оба поля необязательны: устройство может не назвать ни изготовителя, ни модель.
/// </remarks>
public sealed record PnpNames(string? Vendor, string? Product);
