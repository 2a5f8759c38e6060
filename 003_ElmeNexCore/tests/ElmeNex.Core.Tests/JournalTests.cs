using System.Text;
using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Tests;

public class JournalTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;

    private static DeviceInfo Flash(string serial, bool trusted = true) => new(
        $@"USBSTOR\DISK&VEN_X\{serial}&0", serial, trusted, "0781", "5581", "SanDisk", "=Cruzer;1",
        DeviceClass.Flash, [new VolumeInfo("E:", "DATA", "FAT32", "1234", 1000)]);

    private static JournalEvent Event(string kind, DeviceInfo? device, DateTimeOffset ts, DeviceAction? action = null,
        string? user = null, bool? applied = null) => new()
        {
            Ts = ts, Event = kind, Computer = "PC1", User = user, Device = device,
            Decision = action is { } a ? new Decision(a, null, "default") : null,
            Mode = action is null ? null : EnforcementMode.Enforce, Applied = applied,
        };

    [Fact]
    public async Task Writer_WritesDayFilesThatReaderReadsBackAndPurges()
    {
        using var dir = new TempDir();
        var writer = new JournalWriter(dir.Path);
        writer.Enqueue(Event("attach", Flash("AA"), Now.AddDays(-1), DeviceAction.Block, "DOM\\ivan", true));
        writer.Enqueue(Event("detach", Flash("AA"), Now));
        await writer.FlushAsync();

        var today = DateOnly.FromDateTime(DateTime.Now);
        Assert.Single(JournalReader.ReadDirectory(dir.Path, today, today));
        File.AppendAllText(dir.File($"elmenex-{today:yyyy-MM-dd}.jsonl"), "{ damaged\n");
        var events = JournalReader.ReadDirectory(dir.Path, today.AddDays(-1), today);

        Assert.Equal(["attach", "detach"], events.Select(e => e.Event));
        Assert.Equal(Flash("AA").Volumes, events[0].Device!.Volumes);
        Assert.Equal(DeviceAction.Block, events[0].Decision!.Action);
        Assert.Equal(0, writer.DroppedCount + writer.WriteFailureCount);
        Assert.Contains("\"event\":\"attach\"", File.ReadAllText(dir.File($"elmenex-{today.AddDays(-1):yyyy-MM-dd}.jsonl")));

        writer.PurgeOld(0);
        Assert.Equal(["detach"], JournalReader.ReadDirectory(dir.Path, today.AddDays(-1), today).Select(e => e.Event));
        await writer.DisposeAsync();
        Assert.Empty(JournalReader.ReadDirectory(dir.File("missing"), today, today));
    }

    [Fact]
    public void Csv_WritesExcelReadyRowsWithEscapedCells()
    {
        using var stream = new MemoryStream();
        CsvExport.Write([Event("attach", Flash("AA"), Now, DeviceAction.ReadOnly, "ivan", true)], stream);

        var bytes = stream.ToArray();
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n");
        Assert.StartsWith("Время;Событие", lines[0]);
        var cells = lines[1];
        Assert.Contains(";flash;AA;да;0781;5581;SanDisk;\"'=Cruzer;1\";E:;readonly;;default;enforce;да;", cells);
    }

    [Fact]
    public void Summary_GroupsByTrustedSerialAndTracksConnection()
    {
        var events = new[]
        {
            Event("attach", Flash("AA"), Now.AddHours(-3), DeviceAction.Block, "ivan", false),
            Event("detach", Flash("AA"), Now.AddHours(-2)),
            Event("attach", Flash("AA") with { InstanceId = @"USBSTOR\OTHERPORT\AA&0" }, Now.AddHours(-1), DeviceAction.Allow, "petr"),
            Event("attach", Flash("7&1") with { Serial = "7&1", SerialTrusted = false }, Now, DeviceAction.ReadOnly, applied: true),
            Event("service_started", null, Now),
        };

        var rows = DeviceSummary.Build(events);

        Assert.Equal(2, rows.Count);
        var aa = rows.Single(r => r.Key == "AA");
        Assert.Equal((2, true, "petr", DeviceAction.Allow), (aa.AttachCount, aa.Connected, aa.LastUser, aa.LastDecision));
        var untrusted = rows.Single(r => r.Key != "AA");
        Assert.Equal(@"USBSTOR\DISK&VEN_X\7&1&0", untrusted.Key);
        Assert.True(untrusted.LastApplied);
    }
}
