using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Win32;
using ElmeNex.Core.Strict;

namespace ElmeNex.Service.Strict;

/// <summary>
/// What was under the branch, kept verbatim.
/// </summary>
public sealed record RestrictionBranch(
    IReadOnlyDictionary<string, string> Names,
    RestrictionState State);

/// <summary>
/// Windows Device Installation policy, Microsoft's official mechanism for
/// blocking direct-connect device installation. Allow-by-instance with deny
/// layering: IDs in DenyDeviceIDs stay denied even when their instance ID also
/// appears in the allow list.
/// </summary>
public interface IRestrictionStore
{
    /// <summary>
    /// Everything present under the branch, names and codes kept apart.
    /// State.Enabled says whether all switches this store manages are set -
    /// not whether the branch holds anything at all.
    /// </summary>
    RestrictionBranch Read();

    /// <summary>Writes the managed subset; leaves any name this product does not own untouched.</summary>
    void Apply(RestrictionState state);

    /// <summary>Deletes only the managed values and list entries; a list subkey left empty goes.</summary>
    void Clear();

    /// <summary>Names this store writes and <see cref="Clear"/> removes; anything else in the branch is foreign.</summary>
    IReadOnlyCollection<string> ManagedValueNames { get; }
}

public sealed class RegistryRestrictionStore : IRestrictionStore
{
    private const string DenyIds = "DenyDeviceIDs";
    private const string DenyRetroactive = "DenyDeviceIDsRetroactive";
    private const string AllowInstances = "AllowInstanceIDs";
    private const string Layered = "AllowDenyLayered";

    // What a subkey's name maps to in Read, so it cannot be mistaken for a
    // value holding a list.
    private const string SubKeyMark = "(подраздел)";

    /// <summary>
    /// Registry value names this store writes and <see cref="Clear"/> removes.
    /// </summary>
    public static readonly IReadOnlyCollection<string> ManagedNames =
        [DenyIds, DenyRetroactive, AllowInstances, Layered];

    private readonly RegistryKey _root;
    private readonly string _path;

    public RegistryRestrictionStore(RegistryKey root, string subKeyPath)
    {
        _root = root;
        _path = subKeyPath;
    }

    /// <summary>Same as <see cref="ManagedNames"/>.</summary>
    public IReadOnlyCollection<string> ManagedValueNames => ManagedNames;

    /// <inheritdoc/>
    public RestrictionBranch Read()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using var key = _root.OpenSubKey(_path);

        // An absent key is the normal state, not an error.
        if (key is null)
        {
            return new RestrictionBranch(names, RestrictionState.Disabled);
        }

        foreach (var value in key.GetValueNames())
        {
            names[value] = key.GetValue(value)?.ToString() ?? string.Empty;
        }

        // Subkeys have names too and a key can hold nothing BUT subkeys -
        // listing values alone makes such a branch read as absent.
        foreach (var sub in key.GetSubKeyNames())
        {
            if (!names.ContainsKey(sub))
            {
                names[sub] = SubKeyMark;
            }
        }

        return new RestrictionBranch(names, ReadState(key, names));
    }

    /// <inheritdoc/>
    public void Apply(RestrictionState state)
    {
        if (!state.Enabled)
        {
            throw new ArgumentException(
                "Выключенное состояние снимается Clear, а не пишется в ветку",
                nameof(state));
        }

        using var key = _root.CreateSubKey(_path, writable: true)
            ?? throw new InvalidOperationException("Не удалось открыть ветку ограничений на запись");

        WriteList(key, DenyIds, state.DeniedDeviceIds);
        WriteList(key, AllowInstances, state.AllowedInstanceIds);

        // The switches that turn the lists above into policy.
        key.SetValue(Layered, 1, RegistryValueKind.DWord);
        key.SetValue(AllowInstances, 1, RegistryValueKind.DWord);
        key.SetValue(DenyRetroactive, 1, RegistryValueKind.DWord);
        key.SetValue(DenyIds, 1, RegistryValueKind.DWord);
    }

    /// <inheritdoc/>
    public void Clear()
    {
        using var key = _root.OpenSubKey(_path, writable: true);
        if (key is null)
        {
            return;
        }

        foreach (var name in ManagedNames)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }

        ClearList(key, DenyIds);
        ClearList(key, AllowInstances);
    }

    // Enabled only when all four switches are set.
    private static RestrictionState ReadState(RegistryKey key, IReadOnlyDictionary<string, string> names)
    {
        var enabledGenerators =
            IsSet(names, DenyIds)
            && IsSet(names, DenyRetroactive)
            && IsSet(names, AllowInstances)
            && IsSet(names, Layered);

        return new RestrictionState(
            enabledGenerators,
            ReadList(key, AllowInstances),
            ReadList(key, DenyIds));
    }

    private static bool IsSet(IReadOnlyDictionary<string, string> names, string name) =>
        names.TryGetValue(name, out var value) && value == "1";

    /// <returns>
    /// An empty list when the subkey is absent.
    /// </returns>
    [SuppressMessage(
        "Usage",
        "CA2000:Dispose objects before losing scope",
        Justification = "OpenSubKey returns null when the subkey is absent - the normal case, not an error.")]
    private static IReadOnlyList<string> ReadList(RegistryKey parent, string name)
    {
        using var sub = parent.OpenSubKey(name);
        if (sub is null)
        {
            return Array.Empty<string>();
        }

        var values = new List<string>();
        for (var number = 1;; number++)
        {
            var entry = sub.GetValue(Entry(number));
            if (entry is null)
            {
                break;
            }

            values.Add(entry.ToString() ?? string.Empty);
        }

        return values;
    }

    /// <summary>
    /// Entry names follow the policy documentation: "1", "2", ... with nothing
    /// else in the subkey.
    /// </summary>
    private static void WriteList(RegistryKey parent, string name, IReadOnlyList<string> values)
    {
        using var sub = parent.CreateSubKey(name, writable: true)
            ?? throw new InvalidOperationException($"Не удалось создать подраздел {name}");

        for (var index = 0; index < values.Count; index++)
        {
            sub.SetValue(Entry(index + 1), values[index], RegistryValueKind.String);
        }

        // A list that shrank must not leave its old entries behind - a stray
        // "2" in an allow list is itself a grant the user never made.
        foreach (var leftover in sub.GetValueNames())
        {
            if (!IsEntryWithin(leftover, values.Count))
            {
                sub.DeleteValue(leftover, throwOnMissingValue: false);
            }
        }
    }

    /// <summary>
    /// Removes only the entries this list's name owns, and the subkey itself
    /// only when it is then empty.
    /// </summary>
    [SuppressMessage(
        "Usage",
        "CA2000:Dispose objects before losing scope",
        Justification = "OpenSubKey returns null when the subkey is absent - the normal state, not an error.")]
    private static void ClearList(RegistryKey parent, string name)
    {
        using (var sub = parent.OpenSubKey(name, writable: true))
        {
            if (sub is null)
            {
                return;
            }

            foreach (var value in sub.GetValueNames())
            {
                if (IsEntryWithin(value, int.MaxValue))
                {
                    sub.DeleteValue(value, throwOnMissingValue: false);
                }
            }

            if (sub.ValueCount > 0 || sub.SubKeyCount > 0)
            {
                return;
            }
        }

        parent.DeleteSubKey(name, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Entry names follow the policy documentation (see <see cref="WriteList"/>):
    /// decimal, no sign - what <see cref="Entry"/> writes. A parse that
    /// accepted "+1" or " 1" would delete a value this store never wrote.
    /// </summary>
    private static bool IsEntryWithin(string name, int count) =>
        int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
        && number >= 1
        && number <= count;

    /// <summary>
    /// Entry names follow the policy documentation: plain decimal, no sign,
    /// no leading zero - exactly what <see cref="IsEntryWithin"/> parses back.
    /// A culture-dependent digit format would write names the reader cannot
    /// find, leaving the lists permanently short.
    /// </summary>
    private static string Entry(int number) =>
        number.ToString(CultureInfo.InvariantCulture);
}
