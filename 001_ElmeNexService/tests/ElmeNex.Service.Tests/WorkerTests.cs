using ElmeNex.Core.Journal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindowsHost;

namespace ElmeNex.Service.Tests;

/// <summary>The real Worker on the stand-in Windows host, as the README starts it.</summary>
public class WorkerTests
{
    [Fact]
    public async Task BlockedFlashIsDisabledWhileRunningAndEnabledOnStop()
    {
        using var dir = new TempDir();
        var busFolder = Directory.CreateDirectory(dir.File("bus")).FullName;
        File.WriteAllText(dir.File("policy.json"), """
            { "version": 1, "enforcement_mode": "enforce", "defaults": { "flash": "block", "external_hdd": "allow" } }
            """);
        var options = new ServiceOptions { DataDirectory = dir.File("data"), PolicyPath = dir.File("policy.json") };
        var bus = new SimulatedBus(busFolder);
        var worker = new Worker(NullLogger<Worker>.Instance, Options.Create(options), null,
            HostDependencies.Create(bus, dir.File("branch.json"), TimeSpan.FromMilliseconds(200), NullLogger.Instance)
                with { PipeName = "elmenex-test-" + Guid.NewGuid().ToString("N") });

        await worker.StartAsync(CancellationToken.None);
        File.WriteAllText(Path.Combine(busFolder, "flash.json"), SimulatedBus.Write(new BusDevice(
            "disk", @"USB\VID_0781&PID_5581\AA01", @"USBSTOR\DISK&VEN_X\AA01&0", "SanDisk", "Cruzer")));
        var attach = await WaitFor(options.LogDirectory, "attach");
        var disabledWhileRunning = bus.IsNodeDisabled(@"USBSTOR\DISK&VEN_X\AA01&0");
        await worker.StopAsync(CancellationToken.None);

        Assert.True(attach.Applied);
        Assert.Equal(Core.Models.DeviceAction.Block, attach.Decision!.Action);
        Assert.True(disabledWhileRunning);
        Assert.False(bus.IsNodeDisabled(@"USBSTOR\DISK&VEN_X\AA01&0"));
        Assert.Equal("service_stopping", Read(options.LogDirectory)[^1].Event);
    }

    [Fact]
    public async Task ReadOnlyMarkOfADiskLeftBlockedAtShutdownIsLiftedOnceTheDiskIsBack()
    {
        using var dir = new TempDir();
        var busFolder = Directory.CreateDirectory(dir.File("bus")).FullName;
        var policy = dir.File("policy.json");
        // The policy file is rewritten while the worker runs, and the test waits for an "enforced"
        // event after the change.
        var options = new ServiceOptions { DataDirectory = dir.File("data"), PolicyPath = policy, PolicyPollMinutes = 0 };
        var bus = new SimulatedBus(busFolder);
        Worker Create(IShutdownSignal? shutdown) => new(NullLogger<Worker>.Instance, Options.Create(options), shutdown,
            HostDependencies.Create(bus, dir.File("branch.json"), TimeSpan.FromMilliseconds(200), NullLogger.Instance)
                with { PipeName = "elmenex-test-" + Guid.NewGuid().ToString("N") });
        void Policy(int version, string flash) => File.WriteAllText(policy, $$"""
            { "version": {{version}}, "enforcement_mode": "enforce", "defaults": { "flash": "{{flash}}", "external_hdd": "allow" } }
            """);

        // The drive is first marked read-only, then version 2 blocks it. It is still blocked and
        // marked when the first worker stops under a machine shutdown.
        Policy(1, "readonly");
        var first = Create(new MachineShutdown());
        await first.StartAsync(CancellationToken.None);
        File.WriteAllText(Path.Combine(busFolder, "flash.json"), SimulatedBus.Write(new BusDevice(
            "disk", @"USB\VID_0781&PID_5581\AA01", @"USBSTOR\DISK&VEN_X\AA01&0", "SanDisk", "Cruzer")));
        await WaitFor(options.LogDirectory, "attach");
        Policy(2, "block");
        await WaitFor(options.LogDirectory, "enforced");
        await first.StopAsync(CancellationToken.None);

        Policy(3, "allow");
        // The second worker starts under allow. Both the disabled node and the AA01 read-only mark
        // must be gone after it stops.
        var second = Create(null);
        await second.StartAsync(CancellationToken.None);
        // nth 2 is the attach logged by the second worker, in the same journal directory as the
        // first.
        Assert.Equal(Core.Models.DeviceAction.Allow, (await WaitFor(options.LogDirectory, "attach", nth: 2)).Decision!.Action);
        await second.StopAsync(CancellationToken.None);

        Assert.False(bus.IsNodeDisabled(@"USBSTOR\DISK&VEN_X\AA01&0"));
        Assert.DoesNotContain("AA01", File.ReadAllText(bus.ReadOnlyPath));
    }

    private sealed class MachineShutdown : IShutdownSignal
    {
        public bool IsMachineShuttingDown => true;
    }

    private static List<JournalEvent> Read(string logs)
    {
        // Reads only today by local date. A run that crosses midnight would miss events written
        // before it.
        var today = DateOnly.FromDateTime(DateTime.Now);
        return JournalReader.ReadDirectory(logs, today, today).ToList();
    }

    private static async Task<JournalEvent> WaitFor(string logs, string kind, int nth = 1)
    {
        // Polls up to 100 times at 100 ms, about 10 s, before giving up with TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            // ElementAtOrDefault stays null until the nth event of this kind is in the journal.
            if (Read(logs).Where(e => e.Event == kind).ElementAtOrDefault(nth - 1) is { } found)
                return found;
            await Task.Delay(100);
        }
        throw new TimeoutException($"no {kind} in the journal");
    }
}
