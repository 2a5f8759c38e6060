/*
 * Turns the raw bytes of a release manifest into a ReleaseManifest, or into a ManifestReadResult
 * with an error instead of throwing. Read checks the fields one by one and stops at the first bad
 * one. Text reads a property only when it is a JSON string, and Fail builds the prefixed error
 * result.
 */
using System.Globalization;
using System.Text.Json;

namespace ElmeNex.Core.Updates;

/// <summary>
/// Результат чтения манифеста: сам манифест либо причина отказа.
/// </summary>
public sealed record ManifestReadResult(ReleaseManifest? Manifest, string? Error);

/// <summary>
/// Манифест выпуска на сайте обновлений: версия, дата, размер и SHA-256 пакета, адрес пакета и,
/// по желанию, адрес заметок к выпуску. Ключи JSON: version, released, size, sha256, url, notes_url.
/// </summary>
public sealed record ReleaseManifest(
    ProductVersion Version,
    DateOnly Released,
    long Size,
    string Sha256,
    Uri Url,
    Uri? NotesUrl = null)
{
    /// <summary>
    /// Malformed JSON is caught as JsonException. The checks run in a fixed order, so the reported
    /// reason is always the first field that fails.
    /// </summary>
    public static ManifestReadResult Read(byte[] json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail("манифест не является объектом JSON");

            if (!ProductVersion.TryParse(Text(root, "version"), out var version))
                return Fail("нет версии выпуска или она записана неверно");
            if (!DateOnly.TryParseExact(Text(root, "released"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var released))
                return Fail("нет даты выпуска (released, ГГГГ-ММ-ДД)");
            // size must be a JSON number that fits in Int64 and is above zero, so a quoted "1024"
            // or a 0 is rejected.
            if (!root.TryGetProperty("size", out var sizeElement) || sizeElement.ValueKind != JsonValueKind.Number
                || !sizeElement.TryGetInt64(out var size) || size <= 0)
                return Fail("нет размера пакета (size)");
            var sha256 = Text(root, "sha256");
            // Exactly 64 hex digits in either case are accepted, and the value is stored
            // lower-cased when the manifest is built.
            if (sha256 is not { Length: 64 } || !sha256.All(Uri.IsHexDigit))
                return Fail("нет суммы SHA-256 пакета (sha256)");
            // url may be relative or absolute, unlike notes_url, which must be absolute.
            if (!Uri.TryCreate(Text(root, "url"), UriKind.RelativeOrAbsolute, out var url))
                return Fail("нет адреса пакета (url)");
            Uri? notes = null;
            // A missing or non-string notes_url leaves notes null. Only a present string that is
            // not an absolute URI fails.
            if (Text(root, "notes_url") is { } notesText && !Uri.TryCreate(notesText, UriKind.Absolute, out notes))
                return Fail("адрес заметок к выпуску (notes_url) записан неверно");

            return new ManifestReadResult(new ReleaseManifest(version, released, size, sha256.ToLowerInvariant(), url, notes), null);
        }
        catch (JsonException ex)
        {
            return Fail("манифест не разбирается как JSON: " + ex.Message);
        }
    }

    /// <summary>
    /// A present key of another kind, such as a number, reads as null, the same as an absent key.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static ManifestReadResult Fail(string reason) => new(null, "Манифест выпуска испорчен: " + reason + ".");
}
