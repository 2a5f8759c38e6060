using ElmeNex.Core.Models;

namespace ElmeNex.Admin;

/// <summary>Русское название разрешения, которое показывается пользователю.</summary>
internal static class ActionText
{
    /// <summary>Возвращает название разрешения по-русски.</summary>
    public static string Of(DeviceAction action) =>
        action switch
        {
            DeviceAction.Allow => "разрешён",
            DeviceAction.ReadOnly => "только чтение",
            _ => "запрещён",
        };
}
