using ElmeNex.Core.Agent;
using ElmeNex.Core.Journal;
using ElmeNex.Core.Policy;
using ElmeNex.Service.Agent;
using ElmeNex.Service.Enforcement;
using ElmeNex.Service.Interop;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElmeNex.Service.Tests;

public sealed class DeviceEventHandlerTests : IAsyncDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakeReader _reader = new();
    private readonly FakeEnforcer _enforcer = new();
    private readonly Agent _agent = new();
    private readonly PolicyStore _store;
    private readonly JournalWriter _journal;
    private readonly DeviceEventHandler _handler;

    public DeviceEventHandlerTests()
    {
        _store = new PolicyStore(_dir.File("policy.json"), _dir.File("cache.json"));
        _journal = new JournalWriter(_dir.File("logs"));
        _handler = new DeviceEventHandler(_store, _journal, _reader, _enforcer, NullLogger.Instance,
            volumeWindow: TimeSpan.Zero, diskWindow: TimeSpan.Zero, agent: _agent);
    }

    private sealed class Agent : IAgentChannel
    {
        public List<AgentMessage> Messages { get; } = [];
        public void Publish(AgentMessage message) => Messages.Add(message);
    }

    private void Policy(int version, string mode, string flash, string rules = "")
    {
        File.WriteAllText(_dir.File("policy.json"), $$"""
            { "version": {{version}}, "enforcement_mode": "{{mode}}",
              "defaults": { "flash": "{{flash}}", "external_hdd": "allow" }, "rules": [ {{rules}} ] }
            """);
        _store.Reload();
    }

    private Task Arrive(string serial) => _handler.HandleArrival(new DeviceArrivalEventArgs(
        string.Empty, _reader.Plug(serial).InstanceId, DeviceInterfaceWatcher.DiskInterface));

    private async Task<List<JournalEvent>> Journal()
    {
        await _journal.FlushAsync();
        var today = DateOnly.FromDateTime(DateTime.Now);
        return JournalReader.ReadDirectory(_dir.File("logs"), today, today).ToList();
    }

    [Fact]
    public async Task Audit_JournalsAttachWithDecisionAndAppliesNothing()
    {
        Policy(1, "audit", "block");

        await Arrive("AA");

        var attach = Assert.Single(await Journal());
        Assert.Equal(("attach", "AA", false), (attach.Event, attach.Device!.Serial, attach.Applied));
        Assert.Equal(Core.Models.DeviceAction.Block, attach.Decision!.Action);
        Assert.Empty(_enforcer.Calls);
        Assert.Equal(("attached", "block"), (_agent.Messages[0].Kind, _agent.Messages[0].Action));
    }

    [Fact]
    public async Task Enforce_AppliesDecisionsAndRetriesFailedApply()
    {
        Policy(1, "enforce", "block", """{ "id": "ro", "match": { "serial": "BB" }, "action": "readonly" }""");
        _enforcer.Outcomes.Enqueue(EnforcementOutcome.Ok);
        _enforcer.Outcomes.Enqueue(EnforcementOutcome.Failed("занят", 5));

        await Arrive("AA");
        await Arrive("BB");
        _handler.RetryPending();

        Assert.Equal(["block AA", "readonly BB", "readonly BB"], _enforcer.Calls);
        var events = await Journal();
        Assert.Equal(["attach", "apply_failed", "attach", "enforced"], events.Select(e => e.Event));
        Assert.True(events[0].Applied);
        Assert.Equal((false, true), (events[2].Applied, events[2].EnforcementFailed));
        Assert.Contains("код 5", events[1].Message);
        Assert.Equal("apply_failed", _agent.Messages[1].Kind);
    }

    [Fact]
    public async Task PolicyChange_LiftsReadOnlyMark_AndDetachIsJournalled()
    {
        Policy(1, "enforce", "readonly");
        await Arrive("AA");

        Policy(2, "enforce", "allow");
        _handler.ReapplyPolicy();
        var disk = _reader.Disks.Values.Single();
        await _handler.HandleRemoval(new DeviceArrivalEventArgs(string.Empty, disk.InstanceId, DeviceInterfaceWatcher.DiskInterface));

        Assert.Equal(["readonly AA", "release AA"], _enforcer.Calls);
        Assert.Equal(["attach", "restriction_lifted", "detach"], (await Journal()).Select(e => e.Event));
        Assert.Empty(_handler.Snapshot());
    }

    [Fact]
    public async Task PortableDevice_IsDecidedByModelRuleWithItsInterfaces()
    {
        Policy(1, "enforce", "allow", """{ "id": "phone", "match": { "vid": "18D1", "pid": "4EE1", "interfaces": ["06:01:01"] }, "action": "block" }""");
        const string phone = @"USB\VID_18D1&PID_4EE1\0A1B";
        _reader.Interfaces[phone] = ["06:01:01"];

        await _handler.HandleArrival(new DeviceArrivalEventArgs(string.Empty, phone, DeviceInterfaceWatcher.PortableDeviceInterface));

        Assert.Equal(["block 0A1B"], _enforcer.Calls);
        Assert.Equal("phone", Assert.Single(await Journal()).Decision!.RuleId);
    }

    public async ValueTask DisposeAsync()
    {
        await _journal.DisposeAsync();
        _dir.Dispose();
    }
}
