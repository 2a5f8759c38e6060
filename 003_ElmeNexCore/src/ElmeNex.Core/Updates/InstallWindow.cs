using System.Globalization;

namespace ElmeNex.Core.Updates;

/// <summary>
/// Переданное в обновлении окно, в которое установщик запускается сам:
/// тихий запуск нужен только операторам, а им удобно получить накопительный
/// пакет. Интервал задается как "09:00-18:00" и может переходить через
/// полночь — тогда окном считается хвост одного дня и начало следующего.
/// </summary>
public readonly record struct InstallWindow(TimeOnly From, TimeOnly To)
{
    /// <summary>
    /// Разобрать интервал вида "09:00-18:00". Границы одинаковы или время не
    /// разобрано — мусор, окно не задано.
    /// </summary>
    public static bool TryParse(string? text, out InstallWindow window)
    {
        window = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var parts = text.Split('-');
        if (parts.Length != 2)
            return false;
        if (!TryParseTime(parts[0], out var from) || !TryParseTime(parts[1], out var to))
            return false;
        if (from == to)
            return false;
        window = new InstallWindow(from, to);
        return true;
    }

    /// <summary>Время с ведущим нулем в часах.</summary>
    private const string HoursMinutes = "HH:mm";

    /// <summary>Время без ведущего нуля в часах.</summary>
    private const string Hours = "H:mm";

    private static bool TryParseTime(string text, out TimeOnly time) =>
        TimeOnly.TryParseExact(
            text.Trim(),
            [HoursMinutes, Hours],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out time);

    /// <summary>Вошло ли в окно время суток заданного момента.</summary>
    public bool Contains(DateTimeOffset moment)
    {
        var now = TimeOnly.FromTimeSpan(moment.TimeOfDay);
        return From < To ? now >= From && now < To : now >= From || now < To;
    }

    /// <summary>Интервал обратно строкой, с ведущими нулями.</summary>
    public override string ToString() =>
        $"{From.ToString(HoursMinutes, CultureInfo.InvariantCulture)}-{To.ToString(HoursMinutes, CultureInfo.InvariantCulture)}";
}
