using System.IO.Pipes;
using ElmeNex.Core.Agent;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Strict;
using ElmeNex.Service.Agent;
using ElmeNex.Service.Devices;
using ElmeNex.Service.Enforcement;
using ElmeNex.Service.Interop;
using ElmeNex.Service.Strict;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElmeNex.Service.Tests;

public class StrictModeManagerTests
{
    /// <summary>
    /// Apply sets every managed value to "1" and Clear removes them. Any other name left in Names
    /// is therefore a value this store never wrote.
    /// </summary>
    private sealed class MemoryStore : IRestrictionStore
    {
        public Dictionary<string, string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);
        public RestrictionState State { get; private set; } = RestrictionState.Disabled;
        public IReadOnlyCollection<string> ManagedValueNames => RegistryRestrictionStore.ManagedNames;
        /// <summary>
        /// Returns a copy of Names, so the manager cannot change the test's dictionary through the
        /// branch it reads.
        /// </summary>
        public RestrictionBranch Read() => new(new Dictionary<string, string>(Names), State);

        public void Apply(RestrictionState state)
        {
            foreach (var name in ManagedValueNames) Names[name] = "1";
            State = state;
        }

        public void Clear()
        {
            foreach (var name in ManagedValueNames) Names.Remove(name);
            State = RestrictionState.Disabled;
        }
    }

    /// <summary>
    /// Strict mode is on and both classes are allowed, so the only thing Sync has to enforce is the
    /// strict-mode branch.
    /// </summary>
    private static readonly PolicyDocument Strict = PolicyParser.Parse("""
        { "version": 1, "enforcement_mode": "enforce", "strict_mode": true,
          "defaults": { "flash": "allow", "external_hdd": "allow" } }
        """).Policy!;

    [Fact]
    public void Sync_BacksUpOnce_ReportsForeignValuesOnce_AndLiftsWhenTurnedOff()
    {
        using var dir = new TempDir();
        var store = new MemoryStore();
        var exports = 0;
        // Counts exports, so the test can check that the branch is backed up only once across
        // repeated applying Syncs.
        var backup = new RegistryBackup(path => { exports++; File.WriteAllText(path, "REGEDIT"); return null; });
        var manager = new StrictModeManager(store, backup, dir.Path, NullLogger.Instance);

        Assert.True(manager.Sync(Strict, []).Applied);
        Assert.True(store.State.Enabled);
        // A second Sync with the same policy still reports Applied but must not export again.
        Assert.True(manager.Sync(Strict, []).Applied);
        Assert.Equal(1, exports);

        // This name is written outside Apply. It is reported as a conflict, and IsNewConflict is
        // true only on the first Sync that sees it.
        store.Names["DenyRemovableDevices"] = "1";
        var first = manager.Sync(Strict, []);
        Assert.True(first.IsNewConflict);
        Assert.Equal(["DenyRemovableDevices"], first.Conflicts);
        Assert.False(manager.Sync(Strict, []).IsNewConflict);

        // Removed before strict mode is turned off, so Assert.Empty checks only what Clear itself
        // removes.
        store.Names.Remove("DenyRemovableDevices");
        // A copy with StrictMode off must report Cleared and put the store back to Disabled.
        Assert.True(manager.Sync(Strict with { StrictMode = false }, []).Cleared);
        Assert.False(store.State.Enabled);
        Assert.Empty(store.Names);
    }
}

public class WindowsEnforcerTests
{
    private static readonly DeviceInfo Flash = new(@"USBSTOR\DISK\AA&0", "AA", true, "0781", "5581", null, null,
        DeviceClass.Flash, [new VolumeInfo("E:", null, null, null, 1)]);

    /// <summary>
    /// Both ledgers live in the temp dir, so every enforcer built on the same dir sees what earlier
    /// ones wrote. A zero retry delay keeps the retry loop instant.
    /// </summary>
    private static WindowsEnforcer Enforcer(TempDir dir, DisableNode disable, SetDiskReadOnly setReadOnly) => new(
        new FakeReader { Disks = { [Flash.InstanceId] = new FakeReader().Plug("AA") } },
        new InstanceIdStore(dir.File("disabled.json"), NullLogger.Instance),
        new InstanceIdStore(dir.File("readonly.json"), NullLogger.Instance),
        NullLogger.Instance,
        _ => new DismountReport(1, 1, null),
        disable,
        setReadOnly,
        retryDelay: TimeSpan.Zero);

    [Fact]
    public void Block_RetriesUntilTheNodeIsDisabled_AndVanishedNodeIsGone_AndALockedLedgerIsNotOverwritten()
    {
        using var dir = new TempDir();
        var attempts = 0;
        // Disable fails twice with code 23 and succeeds on the third call. The test expects
        // success after exactly three attempts.
        var blocked = Enforcer(dir, _ => ++attempts < 3 ? NodeResult.Failed(23, "CM_Disable_DevNode") : NodeResult.Ok,
            _ => EnforcementOutcome.Ok).Apply(Flash, DeviceAction.Block);

        Assert.Equal((true, 3), (blocked.Succeeded, attempts));
        Assert.Equal([Flash.InstanceId], new InstanceIdStore(dir.File("disabled.json"), NullLogger.Instance).ReadAll());

        // NoDevice is reported as DeviceGone, not as a plain failure.
        var gone = Enforcer(dir, _ => NodeResult.NoDevice, _ => EnforcementOutcome.Ok).Apply(Flash, DeviceAction.Block);
        Assert.True(gone.DeviceGone);

        // A failure that never clears ends with Succeeded and DeviceGone both false, and the
        // native code 5 is passed through.
        var never = Enforcer(dir, _ => NodeResult.Failed(5, "CM_Disable_DevNode"), _ => EnforcementOutcome.Ok).Apply(Flash, DeviceAction.Block);
        Assert.Equal((false, false, 5), (never.Succeeded, never.DeviceGone, never.NativeCode));

        // FileShare.None keeps the enforcer from writing the ledger while BB is blocked. After the
        // lock is released, the ledger still holds only AA.
        using (new FileStream(dir.File("disabled.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Enforcer(dir, _ => NodeResult.Ok, _ => EnforcementOutcome.Ok).Apply(Flash with { InstanceId = @"USBSTOR\DISK\BB&0" }, DeviceAction.Block);
        Assert.Equal([Flash.InstanceId], new InstanceIdStore(dir.File("disabled.json"), NullLogger.Instance).ReadAll());
    }

    [Fact]
    public void ReadOnly_FailedMarkIsNotKeptInTheLedger()
    {
        using var dir = new TempDir();
        // Read-only marking fails with code 19. The outcome shows neither success nor a mark left,
        // and the readonly ledger stays empty.
        var outcome = Enforcer(dir, _ => NodeResult.Ok, _ => EnforcementOutcome.Failed("отказ", 19)).Apply(Flash, DeviceAction.ReadOnly);

        Assert.Equal((false, false), (outcome.Succeeded, outcome.MarkLeft));
        Assert.Empty(new InstanceIdStore(dir.File("readonly.json"), NullLogger.Instance).ReadAll());
    }
}

public class MediaPollerTests
{
    [Fact]
    public void DeviceForgottenDuringAPollPassIsNotWatchedAgain()
    {
        var reader = new FakeReader();
        var raw = reader.Plug("AA");
        // An infinite interval means only the explicit PollOnce below runs a pass.
        using var poller = new MediaPoller(reader, NullLogger.Instance, Timeout.InfiniteTimeSpan);
        var changes = new List<MediaChange>();
        poller.Start(changes.Add);
        poller.Watch(raw.InstanceId, hasMedia: false);

        reader.Disks[raw.InstanceId] = raw with { HasMedia = true };
        // The reader calls Forget while the pass is reading the disk. The media change seen in
        // that pass must be neither reported nor watched again.
        reader.Reading = poller.Forget;
        poller.PollOnce();

        Assert.Equal((0, 0), (poller.WatchedCount, changes.Count));
    }
}

public class AgentChannelServerTests
{
    [Fact]
    public async Task NewAgentGetsSnapshotThenLiveLines()
    {
        // A unique pipe name per run keeps tests running at the same time from meeting on one
        // pipe.
        var name = "elmenex-test-" + Guid.NewGuid().ToString("N");
        var snapshot = new AgentMessage("attached", @"USBSTOR\A", "Cruzer", "E:", "block", true, true);
        await using var server = new AgentChannelServer(NullLogger.Instance, () => [snapshot], name);
        server.Start();

        await using var client = new NamedPipeClientStream(".", name, PipeDirection.In);
        await client.ConnectAsync(5000);
        using var reader = new StreamReader(client);
        Assert.Equal(snapshot, AgentMessage.Parse((await reader.ReadLineAsync())!));

        // The snapshot is written after the agent's queue is registered: a live line now reaches it.
        var live = snapshot with { Kind = "detached", Detail = null };
        server.Publish(live);
        // WaitAsync bounds the wait, so a lost live line fails the test after 5 s instead of
        // hanging it.
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(live, AgentMessage.Parse(line!));
    }

    [Fact]
    public async Task PipeThatCannotBeCreatedDoesNotFailTheStop()
    {
        var name = "elmenex-test-" + Guid.NewGuid().ToString("N");
        // Here the pipe is a socket file in the temp folder: a directory in its place fails its creation.
        var socket = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name));
        var server = new AgentChannelServer(NullLogger.Instance, () => [], name);
        server.Start();
        // Gives the server time to hit the failing pipe creation before it is disposed.
        await Task.Delay(300);

        // Must complete without throwing, even though the pipe was never created.
        await server.DisposeAsync();
        socket.Delete();
    }
}
