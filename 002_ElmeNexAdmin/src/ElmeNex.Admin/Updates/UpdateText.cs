/*
 * Builds the Russian display strings for update status from a release manifest and an optional
 * installed version.
 */
using System.Globalization;
using ElmeNex.Core.Updates;

namespace ElmeNex.Admin.Updates;

public static class UpdateText
{
    /// <summary>
    /// Formats with invariant culture and then swaps the point for a comma, so the result ignores
    /// the current culture; 1572864 bytes gives "1,5 МБ".
    /// </summary>
    public static string Size(long bytes) =>
        (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " МБ";

    public static string Available(ReleaseManifest release) => $"Доступна версия {release.Version}";

    public static string UpToDate(ReleaseManifest release) => $"Установлена последняя версия {release.Version}";

    public static string Details(ReleaseManifest release, ProductVersion? installed)
    {
        // A null installed version drops the trailing installed part.
        if (installed is not { } version)
            return $"от {release.Released}, {Size(release.Size)}";
        return $"от {release.Released}, {Size(release.Size)} · установлена {version}";
    }

    public static string ReleasedOn(ReleaseManifest release) => $"от {release.Released}";

    public static string Installed(ProductVersion? version) =>
        version is { } value ? $"Установлена версия {value}" : "Версия установленной программы неизвестна";
}
