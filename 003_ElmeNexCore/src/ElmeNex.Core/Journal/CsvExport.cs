using System.Globalization;
using System.Text;
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Journal;

// Экспорт журнала для аудитора — CSV.
//
// Формат под Excel как есть: разделитель «;», перевод строки CRLF, кодировка
// UTF-8 с меткой порядка байт. Без метки Excel читает как системную кодовую
// страницу и кириллица превращается в «кракозябры».
//
// Сырое JSONL-тело экспортом не является: там серийник и том устройства
// вложены в объект, в ячейке получилась бы склейка всего. Поэтому CSV строится
// из типизированной записи [JournalEvent].
public static class CsvExport
{
    private const char Separator = ';';
    private const string RecordSeparator = "\r\n";
    /// <summary>
    /// Formatted with the invariant culture, so the timestamp does not depend on the system locale.
    /// The offset is not written.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    private static readonly Encoding Utf8WithBom = new UTF8Encoding(true);

    private static readonly string[] Header =
    [
        "Время", "Событие", "Компьютер", "Пользователь", "Класс", "Серийник",
        "Серийник доверен", "VID", "PID", "Производитель", "Модель", "Тома",
        "Решение", "Правило", "Причина", "Режим", "Применено", "Отказ применения",
        "Версия политики",
    ];

    public static void Write(IEnumerable<JournalEvent> events, Stream target)
    {
        // leaveOpen: the stream belongs to the caller, so disposing the writer must not close it.
        using var writer = new StreamWriter(target, Utf8WithBom, leaveOpen: true);
        writer.Write(Row(Header));
        foreach (JournalEvent e in events)
            writer.Write(Row(Cells(e)));
        writer.Flush();
    }

    // Порядок и состав ячеек — ровно как в заголовке.
    private static string[] Cells(JournalEvent e) =>
    [
        e.Ts.ToString(TimeFormat, CultureInfo.InvariantCulture),
        e.Event,
        e.Computer,
        e.User ?? string.Empty,
        e.Device is null ? string.Empty : DeviceClassNames.Of(e.Device.Class),
        e.Device?.Serial ?? string.Empty,
        e.Device is null ? string.Empty : YesNo(e.Device.SerialTrusted),
        e.Device?.Vid ?? string.Empty,
        e.Device?.Pid ?? string.Empty,
        e.Device?.Vendor ?? string.Empty,
        e.Device?.Product ?? string.Empty,
        Volumes(e.Device),
        e.Decision is null ? string.Empty : ActionNames.Of(e.Decision.Action),
        e.Decision?.RuleId ?? string.Empty,
        e.Decision?.Reason ?? string.Empty,
        e.Mode switch
        {
            null => string.Empty,
            EnforcementMode.Enforce => "enforce",
            _ => "audit",
        },
        e.Applied is bool applied ? YesNo(applied) : string.Empty,
        e.EnforcementFailed is bool failed ? YesNo(failed) : string.Empty,
        e.PolicyVersion?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
    ];

    /// <summary>
    /// Blank letters are dropped: letters "E:", "", "F:" give "E:, F:". The comma does not clash
    /// with the «;» separator.
    /// </summary>
    private static string Volumes(DeviceInfo? device) =>
        device is null
            ? string.Empty
            : string.Join(", ", device.Volumes.Select(v => v.Letter).Where(letter => !string.IsNullOrWhiteSpace(letter)));

    private static string Row(IReadOnlyList<string> cells) =>
        string.Join(Separator, cells.Select(Escape)) + RecordSeparator;

    // Значения из системы могут начинаться с «=», «+», «-», «@»: Excel открывает
    // такую ячейку как формулу, поля устройств приходят от самого накопителя.
    private static string Escape(string value)
    {
        // The apostrophe is added before the quoting check, so a value that also needs quotes
        // keeps the apostrophe inside them.
        if (StartsLikeFormula(value))
            value = "'" + value;

        // Quotes only when the value holds a separator, a quote or a line break. Inner quotes are
        // doubled, so a"b becomes "a""b".
        if (!value.Any(c => c is Separator or '"' or '\n' or '\r'))
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Tab and CR also count as formula starters, besides the four signs named above.
    /// </summary>
    private static bool StartsLikeFormula(string value) =>
        value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r';

    private static string YesNo(bool value) => value ? "да" : "нет";
}
