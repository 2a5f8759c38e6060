using ElmeNex.Core.Devices;
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Rules;

/// <summary>
/// Решение для устройства по политике: токены не ограничиваются никогда; затем правило по серийнику
/// (только для доверенного серийника), правило по VID+PID с интерфейсами, правило по VID+PID без них;
/// иначе действие по умолчанию для класса. Из равных по точности правил действует первое в списке.
/// </summary>
public static class RuleEngine
{
    public static Decision Decide(DeviceInfo device, PolicyDocument policy)
    {
        if (device.Class == DeviceClass.Token)
            return new Decision(DeviceAction.Allow, null, "token");

        PolicyRule? best = null;
        var bestRank = 0;
        foreach (var rule in policy.Rules)
        {
            var rank = Rank(device, rule.Match);
            if (rank > bestRank)
            {
                best = rule;
                bestRank = rank;
            }
        }

        if (best is not null)
            return new Decision(best.Action, best.Id, best.Match.IsExact ? "serial_rule" : "model_rule");

        return policy.Defaults.TryGetValue(device.Class, out var action)
            ? new Decision(action, null, "default")
            : new Decision(DeviceAction.Allow, null, "no_default");
    }

    /// <summary>0 — правило не подходит; чем больше, тем точнее совпадение.</summary>
    private static int Rank(DeviceInfo device, RuleMatch match)
    {
        if (match.IsExact)
            return device.SerialTrusted && Same(device.Serial, match.Serial) ? 3 : 0;

        if (!Same(device.Vid, match.Vid) || !Same(device.Pid, match.Pid))
            return 0;
        if (match.Interfaces is not { Count: > 0 } interfaces)
            return 1;
        return UsbInterfaces.Matches(device.Interfaces!, interfaces, match.InterfacesMatch) ? 2 : 0;
    }

    private static bool Same(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && string.Equals(left.Trim(), right, StringComparison.OrdinalIgnoreCase);
}
