/*
 * Test helpers: a per-test temporary folder whose files are named relative to it, and a sample
 * policy in JSON with defaults, three rules, log settings and an update install window.
 */
namespace ElmeNex.Core.Tests;

/// <summary>A temporary folder removed after the test.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates its own uniquely named folder under the system temp directory,
    /// prefixed elmenex-test-.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("elmenex-test-").FullName;

    /// <summary>
    /// Only joins the path; no file is created.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public static class Policies
{
    /// <summary>
    /// r-iface repeats r-model's vid and pid, adds an interface list and gives a different action.
    /// </summary>
    public const string Minimal = """
        {
          "version": 3,
          "enforcement_mode": "enforce",
          "defaults": { "flash": "block", "external_hdd": "readonly" },
          "rules": [
            { "id": "r-model", "match": { "vid": "0781", "pid": "5581" }, "action": "readonly" },
            { "id": "r-serial", "match": { "serial": "4c530001" }, "action": "allow", "owner": "Иванов" },
            { "id": "r-iface", "match": { "vid": "0781", "pid": "5581", "interfaces": ["08:06:50"] }, "action": "block" }
          ],
          "log": { "retention_days": 30, "share_path": "\\\\srv\\logs" },
          "install_updates": "02:00-05:00"
        }
        """;
}
