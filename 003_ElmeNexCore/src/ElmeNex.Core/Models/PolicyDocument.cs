using ElmeNex.Core.Updates;

namespace ElmeNex.Core.Models;

// Документ политики, передаётся целиком (JSON в реестре/файле).
public sealed record PolicyDocument(
    int Version,
    DateTimeOffset? UpdatedUtc,
    string UpdatedBy,
    EnforcementMode EnforcementMode,
    bool StrictMode,
    bool NotifyUser,
    IReadOnlyDictionary<DeviceClass, DeviceAction> Defaults,
    IReadOnlyList<PolicyRule> Rules,
    LogSettings Log,
    bool CheckUpdates = true,
    InstallWindow? InstallUpdates = null);
