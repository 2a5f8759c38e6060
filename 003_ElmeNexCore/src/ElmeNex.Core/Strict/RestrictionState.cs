namespace ElmeNex.Core.Strict;

/// <summary>
/// Содержимое ветки ограничений установки устройств, которым управляет служба: переключатель и два списка.
/// </summary>
public sealed record RestrictionState(
    bool Enabled,
    IReadOnlyList<string> AllowedInstanceIds,
    IReadOnlyList<string> DeniedDeviceIds)
{
    public static readonly RestrictionState Disabled = new(false, [], []);

    /// <summary>Тот же переключатель и те же списки — в любом порядке и регистре.</summary>
    public bool Matches(RestrictionState other) =>
        Enabled == other.Enabled
        && SameSet(AllowedInstanceIds, other.AllowedInstanceIds)
        && SameSet(DeniedDeviceIds, other.DeniedDeviceIds);

    private static bool SameSet(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        new HashSet<string>(left, StringComparer.OrdinalIgnoreCase).SetEquals(
            new HashSet<string>(right, StringComparer.OrdinalIgnoreCase));
}
