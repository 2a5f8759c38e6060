using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;

namespace ElmeNex.Service;

/// <summary>Options for the ElmeNex LocalSystem service (bound from configuration + install settings).</summary>
public sealed class ServiceOptions
{
    public const string SectionName = "ElmeNex";

    /// <summary>Machine-wide data directory (LocalSystem profile): logs, policy cache, state.</summary>
    public string DataDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductInfo.FolderName);

    /// <summary>UNC path to the policy.json the installer pointed this machine at.</summary>
    public string PolicyPath { get; set; } = PolicyStore.PlaceholderPath;

    /// <summary>How often to reload the policy (minutes).</summary>
    public int PolicyPollMinutes { get; set; } = 5;

    /// <summary>How often to ship queued events to the server (minutes).</summary>
    public int ShipIntervalMinutes { get; set; } = 15;

    /// <summary>Whether to check the public updates repo (toggle configured at install).</summary>
    public bool CheckUpdates { get; set; } = true;

    public int UpdateCheckHours { get; set; } = 24;
    public int UpdateRetryMinutes { get; set; } = 60;

    public string LogDirectory => Path.Combine(DataDirectory, "logs");
    public string PolicyCachePath => Path.Combine(DataDirectory, "policy.cache.json");

    /// <summary>Registry backup location.</summary>
    public string RestrictionBackupPath => Path.Combine(DataDirectory, "registry-backup");

    /// <summary>Durable ledger of devices this install disabled.</summary>
    public string DisabledNodesPath => Path.Combine(DataDirectory, "disabled-nodes.json");

    /// <summary>Durable ledger of volumes set read-only.</summary>
    public string ReadOnlyDisksPath => Path.Combine(DataDirectory, "readonly-disks.json");
}
