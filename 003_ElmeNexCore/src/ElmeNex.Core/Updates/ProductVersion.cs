using System.Globalization;
using System.Reflection;

namespace ElmeNex.Core.Updates;

/// <summary>
/// Версия продукта из трех компонентов: Major.Minor.Build.
/// </summary>
public readonly record struct ProductVersion(int Major, int Minor, int Build)
    : IComparable<ProductVersion>
{
    private const int MaxPartLength = 9;

    /// <summary>
    /// Разбор строго по 3 или 4 десятичным компонентам; четвертый компонент
    /// проверяется, но отбрасывается. Ведущие нули и пустые компоненты —
    /// отказ.
    /// </summary>
    public static bool TryParse(string? text, out ProductVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(text))
            return false;
        var tokens = text.Split('.');
        if (tokens.Length is not (3 or 4))
            return false;
        if (tokens.Length == 4 && !TryParsePart(tokens[3], out _))
            return false;
        if (!TryParsePart(tokens[0], out var major) ||
            !TryParsePart(tokens[1], out var minor) ||
            !TryParsePart(tokens[2], out var build))
            return false;
        version = new ProductVersion(major, minor, build);
        return true;
    }

    /// <summary>
    /// Компонент версии: от одной до девяти цифр, без ведущих нулей.
    /// </summary>
    private static bool TryParsePart(string part, out int value)
    {
        value = 0;
        if (part.Length is > MaxPartLength or 0)
            return false;
        if (part.Length > 1 && part[0] == '0')
            return false;
        foreach (var symbol in part)
        {
            if (symbol is < '0' or > '9')
                return false;
        }
        return int.TryParse(
            part, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Версия самой запущенной программы по Version корневой сборки.
    /// </summary>
    public static ProductVersion? OfRunningProgram()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version is null
            ? null
            : new ProductVersion(version.Major, version.Minor, version.Build);
    }

    /// <summary>Строго новее другой. Равная версия обновлением не является.</summary>
    public bool IsNewerThan(ProductVersion other) => CompareTo(other) > 0;

    public int CompareTo(ProductVersion other)
    {
        var major = Major.CompareTo(other.Major);
        if (major != 0)
            return major;
        var minor = Minor.CompareTo(other.Minor);
        return minor != 0 ? minor : Build.CompareTo(other.Build);
    }

    public override string ToString() =>
        FormattableString.Invariant($"{Major}.{Minor}.{Build}");
}
