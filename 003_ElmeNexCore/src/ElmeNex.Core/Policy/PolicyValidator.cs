/*
 * Turns a deserialized policy DTO into either a built PolicyDocument or a list of error messages.
 * Validate runs the header checks, the per-class default actions, the per-rule checks and the
 * install window parse in turn, and every stage appends to one shared errors list rather than
 * stopping. The document is constructed only when that list is still empty at the end. Rule match
 * values are normalized to trimmed upper case, and interface entries to lower case, before they
 * are compared or checked.
 */
using ElmeNex.Core.Models;
using ElmeNex.Core.Updates;

namespace ElmeNex.Core.Policy;

/// <summary>
/// Validates a deserialized policy and builds the operational model. Errors are collected in full -
/// a reviewer should see the whole list, not fix one problem per save.
/// </summary>
internal static class PolicyValidator
{
    public static PolicyParseResult Validate(PolicyParser.PolicyDto dto)
    {
        var errors = new List<string>();

        ValidateHeader(dto, errors);

        // flash and external_hdd are required. A missing key records an error and yields Allow as
        // a placeholder, which never reaches a built policy because that error discards the
        // result.
        var defaults = new Dictionary<DeviceClass, DeviceAction>
        {
            [DeviceClass.Flash] = ParseAction(dto.Defaults, "flash", errors),
            [DeviceClass.ExternalHdd] = ParseAction(dto.Defaults, "external_hdd", errors),
            // "other" is optional and defaults to allow.
            [DeviceClass.Other] = dto.Defaults is not null && dto.Defaults.ContainsKey("other")
                ? ParseAction(dto.Defaults, "other", errors)
                : DeviceAction.Allow,
        };

        var rules = new List<PolicyRule>();
        // Ids are compared ignoring case, so "R1" and "r1" count as duplicates.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ruleIndex = 0;
        // A null Rules list is treated as empty, so a policy with no rules can pass. ruleIndex is
        // 1-based and also counts null entries, so the number in the message matches the entry's
        // position.
        foreach (PolicyParser.RuleDto? r in dto.Rules ?? [])
        {
            ruleIndex++;
            if (r is null)
            {
                errors.Add($"Правило №{ruleIndex}: пустая запись в списке правил");
                continue;
            }
            // A rule with errors other than a missing id is still returned and added, but any
            // recorded error discards the whole result at the end.
            PolicyRule? rule = ValidateRule(r, seenIds, errors);
            if (rule is not null)
            {
                rules.Add(rule);
            }
        }

        InstallWindow? installWindow = null;
        // A blank or whitespace install_updates means no install window, not an error.
        if (!string.IsNullOrWhiteSpace(dto.InstallUpdates))
        {
            if (InstallWindow.TryParse(dto.InstallUpdates, out InstallWindow parsedWindow))
            {
                installWindow = parsedWindow;
            }
            else
            {
                errors.Add($"Поле install_updates: окно «{dto.InstallUpdates}» не разбирается, " +
                                 $"ожидается «ЧЧ:ММ-ЧЧ:ММ», например «02:00-05:00»");
            }
        }
        if (errors.Count > 0)
        {
            return new PolicyParseResult(null, errors);
        }

        // Version is known to be above zero here, because a null or non-positive value already
        // produced an error. A null enforcement mode becomes Audit. NotifyUser and CheckUpdates
        // fall back to true, StrictMode to false, and retention to 90 days.
        var policy = new PolicyDocument(
            Version: dto.Version ?? 0,
            UpdatedUtc: dto.UpdatedUtc,
            UpdatedBy: dto.UpdatedBy,
            EnforcementMode: string.Equals(dto.EnforcementMode, "enforce", StringComparison.OrdinalIgnoreCase)
                ? EnforcementMode.Enforce
                : EnforcementMode.Audit,
            StrictMode: dto.StrictMode ?? false,
            NotifyUser: dto.NotifyUser ?? true,
            Defaults: defaults,
            Rules: rules,
            Log: new LogSettings(dto.Log?.RetentionDays ?? 90, dto.Log?.SharePath),
            CheckUpdates: dto.CheckUpdates ?? true,
            InstallUpdates: installWindow);

        return new PolicyParseResult(policy, []);
    }

    private static void ValidateHeader(PolicyParser.PolicyDto dto, List<string> errors)
    {
        if (dto.Version is null or <= 0)
        {
            errors.Add("Поле version обязательно и должно быть больше нуля");
        }

        // Unknown keys in defaults are otherwise ignored, but a token key is rejected outright.
        if (dto.Defaults?.ContainsKey("token") == true)
        {
            errors.Add("Класс token не настраивается политикой: токены никогда не блокируются");
        }

        // This is checked only when the value is present; an absent value later falls back to 90.
        if (dto.Log?.RetentionDays is <= 0)
        {
            errors.Add("Поле log.retention_days должно быть больше нуля");
        }

        if (dto.EnforcementMode is not null
            && !string.Equals(dto.EnforcementMode, "audit", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(dto.EnforcementMode, "enforce", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Неизвестный enforcement_mode '{dto.EnforcementMode}'. Допустимы: audit, enforce");
        }
    }

    private static PolicyRule? ValidateRule(
        PolicyParser.RuleDto r,
        HashSet<string> seenIds,
        List<string> errors)
    {
        // Without an id the rule is dropped immediately, and none of its other fields are checked.
        if (string.IsNullOrWhiteSpace(r.Id))
        {
            errors.Add("У правила отсутствует id");
            return null;
        }

        // HashSet.Add returns false for a repeat id; the duplicate rule is still built.
        if (!seenIds.Add(r.Id))
        {
            errors.Add($"Повторяющийся id правила: {r.Id}");
        }

        string? serial = Normalize(r.Match?.Serial);
        string? vid = Normalize(r.Match?.Vid);
        string? pid = Normalize(r.Match?.Pid);

        // Exactly one identity is allowed: serial alone, or vid and pid together. A serial plus a
        // pid hits the first branch. A lone vid with no serial hits the second.
        if (serial is not null && (vid is not null || pid is not null))
        {
            errors.Add($"Правило {r.Id}: serial и vid/pid нельзя задавать одновременно");
        }
        else if (serial is null && (vid is null || pid is null))
        {
            errors.Add($"Правило {r.Id}: нужно задать либо serial, либо пару vid+pid");
        }

        // This runs after Normalize, so " 0781 " becomes "0781" and passes, while "781" fails on
        // length.
        if (vid is not null && !IsHex4(vid))
        {
            errors.Add($"Правило {r.Id}: VID должен состоять из 4 шестнадцатеричных цифр");
        }
        if (pid is not null && !IsHex4(pid))
        {
            errors.Add($"Правило {r.Id}: PID должен состоять из 4 шестнадцатеричных цифр");
        }

        IReadOnlyList<string>? interfaces = ParseInterfaces(r, errors);
        InterfaceMatch interfacesMatch = ParseInterfacesMatch(r, errors);
        DeviceAction action = ParseActionValue(r.Action, errors);
        var match = new RuleMatch(serial, vid, pid, interfaces, interfacesMatch);
        return new PolicyRule(r.Id, match, action, r.Note, r.Owner, r.AddedUtc);
    }

    /// <summary>
    /// Parses the optional interface list of a rule: each entry is "class:subclass:protocol" in hex
    /// pairs, with "*" for any part. Entries are lower-cased and de-duplicated; a malformed entry is
    /// reported as an error.
    /// </summary>
    private static IReadOnlyList<string>? ParseInterfaces(PolicyParser.RuleDto r, List<string> errors)
    {
        List<string>? raw = r.Match?.Interfaces;
        if (raw is null or [])
        {
            return null;
        }

        var result = new List<string>();
        foreach (string? item in raw)
        {
            // A null item becomes an empty string, which splits into one part and fails. For
            // example, " 08:06:* " becomes the parts "08", "06" and "*".
            string[] parts = (item ?? string.Empty).Trim().ToLowerInvariant().Split(':');
            if (parts.Length != 3 || parts.Any(part => !IsInterfacePart(part)))
            {
                errors.Add($"Правило {r.Id}: интерфейс «{item}» записан неверно, " +
                                 $"нужно «класс:подкласс:протокол» шестнадцатеричными парами, звёздочка вместо любой доли");
                continue;
            }

            var normalized = string.Join(":", parts);
            // De-duplication happens after lower-casing, so "08:06:5A" and "08:06:5a" collapse
            // into one entry.
            if (!result.Contains(normalized))
            {
                result.Add(normalized);
            }
        }

        // If every entry was malformed, the result is null, and the errors are already recorded.
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a part is either "*" or exactly two hex digits; "8" and
    /// "**" both fail.
    /// </summary>
    private static bool IsInterfacePart(string part) =>
        part == "*" || part.Length == 2 && part.All(Uri.IsHexDigit);

    private static InterfaceMatch ParseInterfacesMatch(PolicyParser.RuleDto r, List<string> errors)
    {
        // A missing or blank value maps to Equals.
        var raw = r.Match?.InterfacesMatch?.Trim().ToLowerInvariant();
        return raw switch
        {
            null or "" or "equals" => InterfaceMatch.Equals,
            "none_of" => InterfaceMatch.NoneOf,
            var unknown => Fail(unknown),
        };

        // Records the error and returns Equals as a placeholder so that validation can continue.
        InterfaceMatch Fail(string? value)
        {
            errors.Add($"Правило {r.Id}: неизвестный вид сопоставления интерфейсов «{value}», " +
                             $"допустимы equals и none_of");
            return InterfaceMatch.Equals;
        }
    }

    /// <summary>Trims and upper-cases a match value; blank values become null.</summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    private static DeviceAction ParseAction(
        Dictionary<string, string>? defaults,
        string key,
        List<string> errors)
    {
        if (defaults is null || !defaults.TryGetValue(key, out var raw))
        {
            errors.Add($"В defaults не задано действие для класса '{key}'");
            return DeviceAction.Allow;
        }
        return ParseActionValue(raw, errors);
    }

    /// <summary>
    /// Lower-casing accepts "Block" or "ALLOW", but the value is not trimmed, so " block" falls
    /// through to Fail, as does null.
    /// </summary>
    private static DeviceAction ParseActionValue(string? raw, List<string> errors) => raw?.ToLowerInvariant() switch
    {
        "allow" => DeviceAction.Allow,
        "readonly" => DeviceAction.ReadOnly,
        "block" => DeviceAction.Block,
        _ => Fail(raw, errors),
    };

    /// <summary>
    /// Allow is only a placeholder; the recorded error prevents a policy from being built.
    /// </summary>
    private static DeviceAction Fail(string? raw, List<string> errors)
    {
        errors.Add($"Неизвестное действие '{raw}'. Допустимы: allow, readonly, block");
        return DeviceAction.Allow;
    }

    private static bool IsHex4(string value) => value.Length == 4 && value.All(Uri.IsHexDigit);
}
