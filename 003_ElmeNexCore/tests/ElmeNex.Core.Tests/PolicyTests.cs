using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;

namespace ElmeNex.Core.Tests;

public class PolicyTests
{
    /// <summary>
    /// The policy sets no "other" default, yet Defaults[Other] reads Allow, so the parser fills
    /// classes the file leaves out. Rules keep file order, and the serial written as "4c530001"
    /// reads back upper-cased.
    /// </summary>
    [Fact]
    public void Parse_ReadsEverySection()
    {
        var result = PolicyParser.Parse(Policies.Minimal);

        Assert.True(result.IsValid, string.Join("; ", result.Errors));
        var policy = result.Policy!;
        Assert.Equal(3, policy.Version);
        Assert.Equal(EnforcementMode.Enforce, policy.EnforcementMode);
        Assert.Equal(DeviceAction.Block, policy.Defaults[DeviceClass.Flash]);
        Assert.Equal(DeviceAction.Allow, policy.Defaults[DeviceClass.Other]);
        Assert.Equal("4C530001", policy.Rules[1].Match.Serial);
        Assert.Equal(["08:06:50"], policy.Rules[2].Match.Interfaces!);
        Assert.Equal(@"\\srv\logs", policy.Log.SharePath);
        Assert.Equal("02:00-05:00", policy.InstallUpdates.ToString());
    }

    /// <summary>
    /// Each case gives a word that one of the errors must contain, compared ignoring case: version
    /// 0, a token default, an unknown action, a missing external_hdd default, serial together with
    /// vid in one match, and hours past 23.
    /// </summary>
    [Theory]
    [InlineData("{ not json", "JSON")]
    [InlineData("""{ "version": 0, "defaults": { "flash": "allow", "external_hdd": "allow" } }""", "version")]
    [InlineData("""{ "version": 1, "defaults": { "flash": "allow", "external_hdd": "allow", "token": "block" } }""", "token")]
    [InlineData("""{ "version": 1, "defaults": { "flash": "deny", "external_hdd": "allow" } }""", "deny")]
    [InlineData("""{ "version": 1, "defaults": { "flash": "allow" } }""", "external_hdd")]
    [InlineData("""{ "version": 1, "defaults": { "flash": "allow", "external_hdd": "allow" }, "rules": [ { "id": "a", "match": { "serial": "1", "vid": "0781" }, "action": "allow" } ] }""", "одновременно")]
    [InlineData("""{ "version": 1, "defaults": { "flash": "allow", "external_hdd": "allow" }, "install_updates": "25:00-26:00" }""", "install_updates")]
    public void Parse_RefusesBrokenPolicyWithReason(string json, string reason)
    {
        var result = PolicyParser.Parse(json);

        Assert.False(result.IsValid);
        Assert.Contains(result.Errors, error => error.Contains(reason, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Store_FallsFromShareToCacheToDefaults()
    {
        using var dir = new TempDir();
        var share = dir.File("policy.json");
        var cache = dir.File("cache/policy.json");
        File.WriteAllText(share, Policies.Minimal);
        var store = new PolicyStore(share, cache);

        var first = store.Reload();
        Assert.Equal((PolicyState.FromShare, true), (first.State, first.Changed));
        // Reloading an unchanged share reports Changed false, so callers can skip re-applying the
        // policy.
        Assert.False(store.Reload().Changed);

        // The test never writes the cache, so the first good share read must have stored it,
        // creating the "cache" folder too.
        File.Delete(share);
        var cached = store.Reload();
        Assert.Equal((PolicyState.FromCache, true), (cached.State, cached.Changed));
        Assert.Equal(3, store.Current.Version);
        // Serving from the cache still reports why the share failed.
        Assert.NotNull(cached.Error);

        // With share and cache both unusable, the store falls back to built-in defaults: audit
        // mode and no log share.
        File.WriteAllText(cache, "{ broken");
        var fallback = store.Reload();
        Assert.Equal((PolicyState.Fallback, true), (fallback.State, fallback.Changed));
        Assert.Equal(EnforcementMode.Audit, store.Current.EnforcementMode);
        Assert.Null(store.Current.Log.SharePath);
    }

    [Fact]
    public void Writer_SavesNextVersionThatReadsBackTheSame()
    {
        using var dir = new TempDir();
        var path = dir.File("policy.json");
        File.WriteAllText(path, Policies.Minimal);
        var read = PolicyFile.Read(path);
        var edited = read.Policy! with { StrictMode = true, Rules = read.Policy.Rules.Take(2).ToList() };

        // Save takes the version and text the edit started from; on success it writes version 4
        // and stamps UpdatedUtc.
        var saved = PolicyWriter.Save(path, edited, 3, read.Text);

        Assert.True(saved.Saved, saved.Error);
        Assert.Equal(4, saved.CurrentVersion);
        var back = PolicyFile.Read(path).Policy!;
        Assert.Equal(4, back.Version);
        Assert.NotNull(back.UpdatedUtc);
        Assert.True(back.StrictMode);
        Assert.Equal(edited.Rules, back.Rules);
        Assert.Equal("Иванов", back.Rules[1].Owner);
        // Dictionary order need not survive a round trip, so both sides are sorted by key first.
        Assert.Equal(edited.Defaults.OrderBy(p => p.Key), back.Defaults.OrderBy(p => p.Key));
        Assert.Equal(edited.InstallUpdates, back.InstallUpdates);
    }

    [Fact]
    public void Writer_RefusesNewerVersionAndEditBehindTheWindow()
    {
        using var dir = new TempDir();
        var path = dir.File("policy.json");
        File.WriteAllText(path, Policies.Minimal);
        var read = PolicyFile.Read(path);

        // The caller's version 2 is behind the file's 3: conflict, reporting the file's version.
        var stale = PolicyWriter.Save(path, read.Policy!, 2, read.Text);
        Assert.Equal((false, true, 3), (stale.Saved, stale.Conflict, stale.CurrentVersion));

        // The text changes but the version stays 3, so Save must compare the text as well as the
        // version.
        File.WriteAllText(path, Policies.Minimal.Replace("readonly", "block"));
        var behind = PolicyWriter.Save(path, read.Policy!, 3, read.Text);
        Assert.Equal((false, true, 3), (behind.Saved, behind.Conflict, behind.CurrentVersion));

        // A missing file is an error, not a conflict.
        var missing = PolicyWriter.Save(dir.File("none.json"), read.Policy!, 3, read.Text);
        Assert.False(missing.Conflict);
        Assert.NotNull(missing.Error);
    }
}
