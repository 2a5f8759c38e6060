using ElmeNex.Core.Models;

namespace ElmeNex.Admin;

/// <summary>Русское название класса устройства, которое показывается пользователю.</summary>
internal static class DeviceClassText
{
    /// <summary>Возвращает название класса устройства по-русски.</summary>
    public static string Of(DeviceClass value) =>
        value switch
        {
            DeviceClass.Flash => "флешка",
            DeviceClass.ExternalHdd => "внешний диск",
            DeviceClass.Token => "токен",
            DeviceClass.Unknown => "не определён",
            _ => "прочее",
        };
}
