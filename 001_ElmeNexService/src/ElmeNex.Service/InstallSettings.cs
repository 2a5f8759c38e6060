using Microsoft.Win32;

namespace ElmeNex.Service;

/// <summary>
/// Reads the service's per-machine configuration from the registry. The service runs as
/// LocalSystem, so this read is allowed.
/// </summary>
/// <remarks>
/// The registry key keeps its original name <c>SOFTWARE\ElmeNex</c> so that existing
/// installs keep finding their settings.
/// </remarks>
internal static class InstallSettings
{
    // Key and value names deliberately keep their original form so upgrades keep working unchanged.
    private const string KeyPath = @"SOFTWARE\ElmeNex";
    private const string PolicyPathValue = "PolicyPath";
    private const string UpdateCheckValue = "UpdateCheck";

    /// <summary>The policy UNC path the installer recorded, or null if not configured.</summary>
    public static string? TryReadPolicyPath()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
            string? path = key?.GetValue(PolicyPathValue) as string;
            // An empty value counts as not configured, just like a missing one.
            return path is { Length: > 0 } ? path : null;
        }
        catch (Exception)
        {
            return null; // key missing or unreadable — "not configured", not an error
        }
    }

    /// <summary>
    /// The update-check toggle: looser than <see cref="TryReadPolicyPath"/> because the installer
    /// writes it as either a DWORD or the literal string "0".
    /// </summary>
    public static bool? TryReadUpdateCheck()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
            object? raw = key?.GetValue(UpdateCheckValue);
            // After Trim, only "0" means off: " 0 " is false, while "1" or "no" is true. REG_DWORD
            // comes back as int; any other type gives null.
            if (raw is string s) return !string.Equals(s.Trim(), "0", StringComparison.Ordinal);
            if (raw is int i) return i != 0;
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
