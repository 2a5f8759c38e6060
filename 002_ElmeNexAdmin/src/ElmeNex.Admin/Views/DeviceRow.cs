using ElmeNex.Core.Journal;

namespace ElmeNex.Admin.Views;

/// <summary>
/// Строка таблицы «Устройства»: уже отформатированный для показа вид одного прибора.
/// <see cref="Source"/> — исходная строка сводки журнала, из которой собрана эта строка.
/// </summary>
public sealed record DeviceRow(
    string Key,
    string Serial,
    bool SerialTrusted,
    string VidPid,
    string Product,
    string Class,
    string User,
    string FirstSeen,
    string LastSeen,
    int AttachCount,
    string Status)
{
    /// <summary>
    /// Set only via initializer and may stay null; it still counts in the record's value equality.
    /// </summary>
    public DeviceSummaryRow? Source { get; init; }
}
