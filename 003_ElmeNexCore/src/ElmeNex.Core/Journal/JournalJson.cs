using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeNex.Core.Journal;

/// <summary>
/// Одна форма JSON для записи и чтения журнала: имена snake_case, перечисления именами, устройство
/// с томами и решение вложены. Файл дня — <c>elmenex-yyyy-MM-dd.jsonl</c>.
/// </summary>
internal static class JournalJson
{
    public const string FilePrefix = "elmenex-";
    public const string FileSuffix = ".jsonl";
    public const string DateFormat = "yyyy-MM-dd";

    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string FileName(DateOnly day) =>
        FilePrefix + day.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture) + FileSuffix;
}
