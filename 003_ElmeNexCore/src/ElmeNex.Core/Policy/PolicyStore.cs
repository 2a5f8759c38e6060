using System.Security.Cryptography;
using System.Text;
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Policy;

/// <summary>
/// Owns: holding the current policy, reloading it from its sources, and falling back
/// across three sources - the share, then the verified local copy, then built-in defaults.
/// Does NOT own: what the applied state means for devices (the service orchestrator responds
/// to `Current` changing).
/// </summary>
public sealed class PolicyStore
{
    /// <summary>The share path the installer writes when <c>POLICYPATH</c> is not supplied.</summary>
    public const string PlaceholderPath = @"\\server\elmenex$\policy.json";

    private readonly string _sharePath;
    private readonly string _cachePath;

    // Hash of the content last promoted to the verified copy - used to tell a fresh apply from a
    // forced re-apply of the same content (the service applies on hash change AND on queue change).
    private string? _appliedHash;

    public PolicyStore(string sharePath, string cachePath)
    {
        _sharePath = sharePath;
        _cachePath = cachePath;
        // Starts in fallback with no hash, so the first successful Reload always reports a change.
        Current = CreateFallback();
        State = PolicyState.Fallback;
        _appliedHash = null;
    }

    /// <summary>The policy from the highest-priority available source. Never null: goes to fallback if necessary.</summary>
    public PolicyDocument Current { get; private set; }

    public PolicyState State { get; private set; }

    /// <summary>The placeholder path means the policy is switched off, not broken - logged as such.</summary>
    public static bool IsPlaceholder(string path) =>
        string.Equals(path?.Trim(), PlaceholderPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Re-reads the policy: share (unless the path is the placeholder), then verified local copy,
    /// then built-in defaults. A valid policy from the share gets promoted to the local copy;
    /// unreadable or invalid files never leave the store in a broken state.
    /// </summary>
    public PolicyReloadResult Reload()
    {
        string? shareJson = null;
        string? shareError = null;

        if (!IsPlaceholder(_sharePath))
        {
            (shareJson, shareError) = TryRead(_sharePath);
        }
        else
        {
            shareError = $"Путь к политике не задан: программа установлена без параметра POLICYPATH, и по адресу-заглушке служба за политикой не ходит";
        }

        if (shareJson is not null)
        {
            PolicyParseResult shareResult = PolicyParser.Parse(shareJson);
            if (shareResult.IsValid)
            {
                string shareHash = ContentHash(shareJson);
                // Only the hash matters here: moving back from the local copy to identical share
                // content reports no change.
                var changed = shareHash != _appliedHash;
                Current = shareResult.Policy!;
                State = PolicyState.FromShare;
                _appliedHash = shareHash;
                // The local copy is written only after the share text parses as valid, so it only
                // ever holds verified content.
                TryWriteCache(shareJson);
                return new PolicyReloadResult(PolicyState.FromShare, changed);
            }
            else
            {
                // A parse failure replaces any read error as the reported share reason.
                shareError = string.Join("; ", shareResult.Errors);
            }
        }

        // Second source: verified local copy.
        (string? cacheJson, string? cacheError) = TryRead(_cachePath);
        if (cacheJson is not null)
        {
            PolicyParseResult cacheResult = PolicyParser.Parse(cacheJson);
            if (cacheResult.IsValid)
            {
                string cacheHash = ContentHash(cacheJson);
                // Also reports a change when switching to the local copy with the same content,
                // e.g. after the share becomes unreachable, because the state itself changed from
                // FromShare.
                var changed = cacheHash != _appliedHash || State != PolicyState.FromCache;
                Current = cacheResult.Policy!;
                State = PolicyState.FromCache;
                _appliedHash = cacheHash;
                return new PolicyReloadResult(PolicyState.FromCache, changed, shareError);
            }
            else
            {
                cacheError = string.Join("; ", cacheResult.Errors);
            }
        }

        // Policy unavailable: neither the share nor the local copy gave a valid policy; built-in defaults apply.
        var wasFallback = State == PolicyState.Fallback;
        Current = CreateFallback();
        State = PolicyState.Fallback;
        // Clearing the hash makes the next valid source count as changed, even if its content
        // matches what was applied before.
        _appliedHash = null;
        // A repeated fallback reports no change. The share error takes precedence over the local
        // copy error, and the generic message is used only when neither is set.
        return new PolicyReloadResult(PolicyState.Fallback, !wasFallback, shareError ?? cacheError ?? "Политика недоступна");
    }

    private static PolicyDocument CreateFallback() => new(
        Version: 0,
        UpdatedUtc: null,
        UpdatedBy: null,
        EnforcementMode: EnforcementMode.Audit,
        StrictMode: false,
        NotifyUser: true,
        Defaults: new Dictionary<DeviceClass, DeviceAction>
        {
            [DeviceClass.Flash] = DeviceAction.Allow,
            [DeviceClass.ExternalHdd] = DeviceAction.Allow,
            [DeviceClass.Other] = DeviceAction.Allow,
        },
        Rules: Array.Empty<PolicyRule>(),
        Log: new LogSettings(RetentionDays: 90, SharePath: null),
        CheckUpdates: false);

    /// <summary>
    /// Hashes the raw text, so a whitespace-only edit still counts as new content.
    /// </summary>
    private static string ContentHash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));

    private static (string? Json, string? Error) TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? (File.ReadAllText(path), null) : (null, $"Файл не найден: {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, $"Не удалось прочитать {path}: {ex.Message}");
        }
    }

    /// <summary>Best-effort promotion of a valid share copy to the local copy; failure is not fatal.</summary>
    private void TryWriteCache(string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // Writing to a side file and then moving it means an interrupted write damages only
            // the .tmp file, not the last verified copy.
            var temp = _cachePath + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, _cachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort. The verified copy is a cache: the share copy is already
            // promoted to Current/FromShare. If the local copy is not refreshed, the service falls back
            // to the last verified copy on the next restart.
        }
    }
}
