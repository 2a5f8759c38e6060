// Stand-in for Windows: the device-installation restriction branch
// (HKLM\SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions) kept as a JSON file, with the same
// managed names and switches as RegistryRestrictionStore. Values under "values", list subkeys under "lists".
using System.Text.Json;
using ElmeNex.Core.Strict;
using ElmeNex.Service.Strict;

namespace WindowsHost;

public sealed class FileRestrictionStore : IRestrictionStore
{
    private const string DenyIds = "DenyDeviceIDs";
    private const string AllowInstances = "AllowInstanceIDs";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _path;

    public FileRestrictionStore(string path)
    {
        _path = path;
    }

    public IReadOnlyCollection<string> ManagedValueNames => RegistryRestrictionStore.ManagedNames;

    private sealed class Branch
    {
        public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<string>> Lists { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public RestrictionBranch Read()
    {
        var branch = Load();
        var names = new Dictionary<string, string>(branch.Values, StringComparer.OrdinalIgnoreCase);
        foreach (var list in branch.Lists.Keys)
            names.TryAdd(list, "(подраздел)");
        var enabled = ManagedValueNames.All(name => branch.Values.GetValueOrDefault(name) == "1");
        return new RestrictionBranch(names, new RestrictionState(enabled,
            branch.Lists.GetValueOrDefault(AllowInstances) ?? [], branch.Lists.GetValueOrDefault(DenyIds) ?? []));
    }

    public void Apply(RestrictionState state)
    {
        if (!state.Enabled)
            throw new ArgumentException("Выключенное состояние снимается Clear, а не пишется в ветку", nameof(state));
        var branch = Load();
        // Each list is kept as one JSON array; in the registry, a list subkey holds one string
        // value per entry, named 1, 2, 3 and so on.
        branch.Lists[DenyIds] = state.DeniedDeviceIds.ToList();
        branch.Lists[AllowInstances] = state.AllowedInstanceIds.ToList();
        foreach (var name in ManagedValueNames)
            branch.Values[name] = "1";
        Save(branch);
    }

    public void Clear()
    {
        if (!File.Exists(_path))
            return;
        var branch = Load();
        foreach (var name in ManagedValueNames)
        {
            branch.Values.Remove(name);
            branch.Lists.Remove(name);
        }
        Save(branch);
    }

    /// <summary>RegistryBackup's export: the branch's content as it is now.</summary>
    public string? Export(string target)
    {
        File.WriteAllText(target, File.Exists(_path) ? File.ReadAllText(_path) : "{}");
        return null;
    }

    private Branch Load()
    {
        if (!File.Exists(_path))
            return new Branch();
        var branch = JsonSerializer.Deserialize<Branch>(File.ReadAllText(_path), Json) ?? new Branch();
        return new Branch
        {
            Values = new(branch.Values, StringComparer.OrdinalIgnoreCase),
            Lists = new(branch.Lists, StringComparer.OrdinalIgnoreCase),
        };
    }

    private void Save(Branch branch)
    {
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(branch, Json));
        File.Move(temp, _path, overwrite: true);
    }
}
