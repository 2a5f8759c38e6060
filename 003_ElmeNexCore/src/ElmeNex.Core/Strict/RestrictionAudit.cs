/*
 * Splits the names in a restrictions branch into those listed as managed and the rest, ignoring
 * case; each key ends up in exactly one of the two sorted lists.
 */
namespace ElmeNex.Core.Strict;

/// <summary>Чьи имена лежат в ветке ограничений: службы (управляемые ею) или чужие.</summary>
public static class RestrictionAudit
{
    public static IReadOnlyList<string> FindOwn(
        IReadOnlyDictionary<string, string> branchNames, IReadOnlyCollection<string> managedNames) =>
        Select(branchNames, managedNames, own: true);

    public static IReadOnlyList<string> FindForeign(
        IReadOnlyDictionary<string, string> branchNames, IReadOnlyCollection<string> managedNames) =>
        Select(branchNames, managedNames, own: false);

    /// <summary>
    /// Only the keys are read; the values are ignored.
    /// </summary>
    private static List<string> Select(
        IReadOnlyDictionary<string, string> branchNames, IReadOnlyCollection<string> managedNames, bool own) =>
        branchNames.Keys
            .Where(name => managedNames.Contains(name, StringComparer.OrdinalIgnoreCase) == own)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
