/*
 * Turns policy JSON into a PolicyParseResult without throwing on bad input. Malformed JSON and a
 * literal null each become a result with one error, and anything else goes through
 * PolicyValidator. The DTO classes map the file's keys through explicit property names. Every
 * value is nullable, so a missing key stays distinguishable from a default.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeNex.Core.Policy;

/// <summary>Результат разбора политики: документ либо полный список ошибок.</summary>
public sealed record PolicyParseResult(Models.PolicyDocument? Policy, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Both conditions are needed: a document that has errors, or errors without a document, is not
    /// valid.
    /// </summary>
    public bool IsValid => Policy is not null && Errors.Count == 0;
}

/// <summary>Итог перечитывания политики: откуда она теперь, сменилась ли и почему не с шары.</summary>
public sealed record PolicyReloadResult(PolicyState State, bool Changed, string? Error = null);

/// <summary>
/// Разбор файла политики (JSON, ключи snake_case) во вложенные DTO и проверка их валидатором.
/// Повреждённый JSON — недействительный результат с причиной, а не исключение.
/// </summary>
public static class PolicyParser
{
    /// <summary>
    /// Comments and trailing commas are tolerated so a hand-edited file still parses; the write
    /// settings apply only when serializing with these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static PolicyParseResult Parse(string json)
    {
        PolicyDto? dto;
        try
        {
            // Empty or truncated text also throws JsonException here, so it ends up as a parse
            // error.
            dto = JsonSerializer.Deserialize<PolicyDto>(json, Options);
        }
        catch (JsonException ex)
        {
            return new PolicyParseResult(null, [$"Файл политики не разбирается как JSON: {ex.Message}"]);
        }

        // Null comes back for a file whose whole content is the JSON literal null.
        return dto is null
            ? new PolicyParseResult(null, ["Файл политики пуст"])
            : PolicyValidator.Validate(dto);
    }

    internal sealed class PolicyDto
    {
        [JsonPropertyName("version")] public int? Version { get; set; }
        [JsonPropertyName("updated_utc")] public DateTimeOffset? UpdatedUtc { get; set; }
        [JsonPropertyName("updated_by")] public string? UpdatedBy { get; set; }
        /// <summary>
        /// Modes and actions stay strings here, so an unknown value does not fail deserialization;
        /// the whole DTO then goes to PolicyValidator.
        /// </summary>
        [JsonPropertyName("enforcement_mode")] public string? EnforcementMode { get; set; }
        [JsonPropertyName("strict_mode")] public bool? StrictMode { get; set; }
        [JsonPropertyName("notify_user")] public bool? NotifyUser { get; set; }
        [JsonPropertyName("defaults")] public Dictionary<string, string>? Defaults { get; set; }
        /// <summary>
        /// The element type is marked nullable: the array may contain null entries, which reach the
        /// validator as null.
        /// </summary>
        [JsonPropertyName("rules")] public List<RuleDto?>? Rules { get; set; }
        [JsonPropertyName("log")] public LogDto? Log { get; set; }
        [JsonPropertyName("check_updates")] public bool? CheckUpdates { get; set; }
        [JsonPropertyName("install_updates")] public string? InstallUpdates { get; set; }
    }

    internal sealed class RuleDto
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("match")] public MatchDto? Match { get; set; }
        [JsonPropertyName("action")] public string? Action { get; set; }
        [JsonPropertyName("note")] public string? Note { get; set; }
        [JsonPropertyName("owner")] public string? Owner { get; set; }
        [JsonPropertyName("added_utc")] public DateTimeOffset? AddedUtc { get; set; }
    }

    internal sealed class MatchDto
    {
        [JsonPropertyName("serial")] public string? Serial { get; set; }
        [JsonPropertyName("vid")] public string? Vid { get; set; }
        [JsonPropertyName("pid")] public string? Pid { get; set; }
        [JsonPropertyName("interfaces")] public List<string>? Interfaces { get; set; }
        [JsonPropertyName("interfaces_match")] public string? InterfacesMatch { get; set; }
    }

    internal sealed class LogDto
    {
        [JsonPropertyName("retention_days")] public int? RetentionDays { get; set; }
        [JsonPropertyName("share_path")] public string? SharePath { get; set; }
    }
}
