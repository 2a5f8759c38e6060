/*
 * Integration tests for the update client against a real HTTP server on loopback. Before each
 * test, a 300,000-byte package is published as release 2.1.0 into a temp site folder, and the
 * folder is served on a free port. The HttpClient the product builds for update checks is pointed
 * at that site. Tests then run UpdateChecker and UpdateDownload against it, and change the
 * manifest, signature or package files on disk between calls so that checks and downloads fail.
 * DisposeAsync stops the server before disposing the client and deleting the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElmeNex.Core.Updates;
using UpdateSite;

namespace ElmeNex.Core.Tests;

/// <summary>The checker and the download against the update-site stand-in on 127.0.0.1.</summary>
public sealed class UpdateTests : IAsyncLifetime
{
    private readonly TempDir _dir = new();
    private readonly CancellationTokenSource _stop = new();
    private Task _site = Task.CompletedTask;
    private HttpClient _http = null!;

    private string Site => _dir.File("site");

    public Task InitializeAsync()
    {
        // 300,000 'x' characters encode to exactly 300,000 UTF-8 bytes, the size the first test
        // expects in the manifest.
        File.WriteAllBytes(_dir.File("package.msi"), Encoding.UTF8.GetBytes(new string('x', 300_000)));
        SiteFolder.Publish(Site, _dir.File("package.msi"), "2.1.0");
        // Binding port 0 lets the OS choose a free port; the probe releases it at once so the site
        // can listen there.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The server loop runs in the background, and its task is awaited only in DisposeAsync.
        _site = SiteFolder.ServeAsync(Site, port, _stop.Token);
        // Create picks up the site address from this variable, which is cleared again once the
        // client exists.
        Environment.SetEnvironmentVariable(UpdateHttp.SiteVariable, $"http://127.0.0.1:{port}");
        _http = UpdateHttp.Create(UpdateHttp.CheckTimeout);
        Environment.SetEnvironmentVariable(UpdateHttp.SiteVariable, null);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Cancelling stops the listener and ends ServeAsync's loop; awaiting it before deleting
        // the folder means no request is still reading files.
        _stop.Cancel();
        await _site;
        _http.Dispose();
        _dir.Dispose();
    }

    private Task<UpdateCheckResult> Check(string installed) =>
        new UpdateChecker(_http).CheckAsync(Version(installed), CancellationToken.None);

    /// <summary>
    /// Unparsable text gives the default version instead of throwing.
    /// </summary>
    private static ProductVersion Version(string text) => ProductVersion.TryParse(text, out var v) ? v : default;

    [Fact]
    public async Task Check_ComparesSignedReleaseWithInstalledVersion()
    {
        var newer = await Check("2.0.9");
        Assert.Equal(UpdateOutcome.Available, newer.Outcome);
        Assert.Equal((Version("2.1.0"), 300_000L), (newer.Release!.Version, newer.Release.Size));

        var same = await Check("2.1.0");
        Assert.Equal(UpdateOutcome.UpToDate, same.Outcome);
        Assert.NotNull(same.Release);
    }

    [Fact]
    public async Task Check_FailsOnWrongSignatureDamagedManifestAndAbsentSite()
    {
        var manifest = File.ReadAllText(Path.Combine(Site, "manifest.json"));
        // Editing manifest.json without re-signing leaves the stored signature not matching the
        // new bytes.
        File.WriteAllText(Path.Combine(Site, "manifest.json"), manifest.Replace("2.1.0", "9.1.0"));
        var forged = await Check("2.0.0");
        Assert.Equal((UpdateOutcome.Failed, (ReleaseManifest?)null), (forged.Outcome, forged.Release));
        Assert.Contains("Подпись", forged.Error);

        // This manifest is validly signed but lacks the released, sha256 and url fields Publish
        // writes, so the check fails after the signature passes.
        SiteFolder.WriteSigned(Site, Encoding.UTF8.GetBytes("""{ "version": "2.1.0", "size": 10 }"""));
        var damaged = await Check("2.0.0");
        Assert.Equal(UpdateOutcome.Failed, damaged.Outcome);
        Assert.Contains("испорчен", damaged.Error);

        // With the signature file gone, the server answers 404 for it, which also makes the check
        // fail.
        File.Delete(Path.Combine(Site, "manifest.json.sig"));
        Assert.Equal(UpdateOutcome.Failed, (await Check("2.0.0")).Outcome);
    }

    [Fact]
    public async Task Download_ReportsProgressAndRefusesChangedPackage()
    {
        // Any successful check carries Release, and 1.0.0 is older than the published 2.1.0.
        var release = (await Check("1.0.0")).Release!;
        var reported = new List<int>();
        var path = _dir.File("download.msi");

        var result = await new UpdateDownload(_http).ToFileAsync(release, path, new SyncProgress(reported.Add), CancellationToken.None);

        Assert.Equal((path, (string?)null), (result.Path, result.Error));
        // The final report is 100, and more than one report shows that progress came in steps over
        // the 300,000-byte body.
        Assert.Equal(100, reported[^1]);
        Assert.True(reported.Count > 1);

        // One extra byte changes both the length and the hash, so Verify returns an error message
        // instead of null.
        File.AppendAllText(path, "!");
        Assert.NotNull(PackageInstall.Verify(path, release));
        // Url is the package's file name relative to the site. Different content of the same
        // length keeps the size but not the hash, so the new download is refused.
        File.WriteAllText(Path.Combine(Site, release.Url.OriginalString), new string('y', 300_000));
        var changed = await new UpdateDownload(_http).ToFileAsync(release, path, null, CancellationToken.None);
        Assert.Null(changed.Path);
        Assert.Contains("изменилось", changed.Error);
    }

    /// <summary>
    /// Calls the callback synchronously, unlike Progress&lt;T&gt;, which posts to a captured
    /// context and could deliver values after the await returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
