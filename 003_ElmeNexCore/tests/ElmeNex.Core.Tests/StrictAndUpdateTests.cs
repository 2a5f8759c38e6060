using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Strict;

namespace ElmeNex.Core.Tests;

public class StrictTests
{
    /// <summary>
    /// Every row counts as seen and allowed; only instance id and serial differ.
    /// </summary>
    private static DeviceSummaryRow Row(string instanceId, string serial) => new(
        serial, instanceId, serial, true, "0781", "5581", null, null, DeviceClass.Flash, null,
        DateTimeOffset.Now, DateTimeOffset.Now, 1, true, DeviceAction.Allow);

    [Fact]
    public void Plan_AllowsSeenDevicesThePolicyDoesNotBlock()
    {
        var policy = PolicyParser.Parse(Policies.Minimal).Policy! with { StrictMode = true };
        var seen = new[] { Row(@"USBSTOR\A\4C530001&0", "4C530001"), Row(@"USBSTOR\A\OTHER&0", "OTHER") };
        // Both rows match the blocking model rule; only the row whose serial the serial rule
        // allows may stay allowed.
        var blockedModel = policy with { Rules = [policy.Rules[1], new PolicyRule("b", new RuleMatch(null, "0781", "5581"), DeviceAction.Block)] };

        var plan = RestrictionPlan.Build(blockedModel, seen);

        Assert.True(plan.Enabled);
        Assert.Equal([@"USBSTOR\A\4C530001&0"], plan.AllowedInstanceIds);
        Assert.Contains(@"USBSTOR\Disk", plan.DeniedDeviceIds);
        // Matches ignores case and order of the ids.
        Assert.True(plan.Matches(plan with { AllowedInstanceIds = [@"usbstor\a\4c530001&0"], DeniedDeviceIds = plan.DeniedDeviceIds.Reverse().ToList() }));
        Assert.False(plan.Matches(RestrictionState.Disabled));
        // Strict restrictions apply only in enforce mode with StrictMode on.
        Assert.Equal(RestrictionState.Disabled, RestrictionPlan.Build(policy with { EnforcementMode = EnforcementMode.Audit }, seen));
        Assert.Equal(RestrictionState.Disabled, RestrictionPlan.Build(policy with { StrictMode = false }, seen));
    }

    [Fact]
    public void Audit_SplitsOwnAndForeignNames()
    {
        var names = new Dictionary<string, string> { ["denydeviceids"] = "1", ["DenyRemovableDevices"] = "1" };
        string[] managed = ["DenyDeviceIDs", "AllowInstanceIDs"];

        // Own names are matched ignoring case and returned as the branch spells them.
        Assert.Equal(["denydeviceids"], RestrictionAudit.FindOwn(names, managed));
        Assert.Equal(["DenyRemovableDevices"], RestrictionAudit.FindForeign(names, managed));
    }
}
