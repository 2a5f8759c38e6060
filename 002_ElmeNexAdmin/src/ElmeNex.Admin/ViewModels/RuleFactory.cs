/*
 * Builds a new policy rule from a monitoring row, either by serial or by VID and PID. It
 * normalizes the match values and gives the rule an id that no existing rule uses.
 */
using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;

namespace ElmeNex.Admin.ViewModels;

/// <summary>
/// Правило для носителя из сводки «Мониторинга»: по серийнику (только доверенному) или по модели (VID и PID).
/// </summary>
public static class RuleFactory
{
    public static PolicyRule ForSerial(DeviceSummaryRow row, DeviceAction action, string? owner, IReadOnlyList<PolicyRule> existing)
    {
        // Refused here because RuleEngine only matches serial rules against trusted serials.
        if (!row.SerialTrusted || string.IsNullOrWhiteSpace(row.Serial))
            throw new InvalidOperationException(
                "У носителя нет доверенного серийного номера: правило по серийнику для него не совпадёт никогда. " +
                "Выберите правило по модели.");
        // Trimmed and upper-cased; for example, " ab12 " becomes "AB12".
        return Create(new RuleMatch(row.Serial.Trim().ToUpperInvariant(), null, null), action, owner, existing);
    }

    public static PolicyRule ForModel(DeviceSummaryRow row, DeviceAction action, string? owner, IReadOnlyList<PolicyRule> existing)
    {
        if (string.IsNullOrWhiteSpace(row.Vid) || string.IsNullOrWhiteSpace(row.Pid))
            throw new InvalidOperationException("У носителя не известны VID и PID: правило по модели составить нельзя.");
        return Create(new RuleMatch(null, row.Vid.Trim().ToUpperInvariant(), row.Pid.Trim().ToUpperInvariant()),
            action, owner, existing);
    }

    private static PolicyRule Create(RuleMatch match, DeviceAction action, string? owner, IReadOnlyList<PolicyRule> existing)
    {
        string id;
        // Ids are compared ignoring case; on a collision, another GUID is drawn.
        do
        {
            id = Guid.NewGuid().ToString();
        }
        while (existing.Any(rule => string.Equals(rule.Id, id, StringComparison.OrdinalIgnoreCase)));

        // A blank owner is stored as null, and the timestamp is taken in UTC.
        return new PolicyRule(id, match, action,
            Owner: string.IsNullOrWhiteSpace(owner) ? null : owner.Trim(),
            AddedUtc: DateTimeOffset.UtcNow);
    }
}
