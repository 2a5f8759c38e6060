using ElmeNex.Core.Devices;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Rules;

namespace ElmeNex.Core.Tests;

public class RuleAndIdentityTests
{
    /// <summary>
    /// Parsed once and shared by all tests; each test derives its changes with "with".
    /// </summary>
    private static readonly PolicyDocument Policy = PolicyParser.Parse(Policies.Minimal).Policy!;

    /// <summary>
    /// Serial and its trust come from the instance id, as DeviceInfoBuilder derives them.
    /// </summary>
    private static DeviceInfo Device(string instanceId, DeviceClass cls = DeviceClass.Flash, string? vid = "0781",
        string? pid = "5581", IReadOnlyList<string>? interfaces = null) =>
        new(instanceId, DeviceIdentity.ExtractSerial(instanceId), DeviceIdentity.HasTrustedSerial(instanceId),
            vid, pid, null, null, cls, [], interfaces);

    [Fact]
    public void Decide_PrefersSerialThenInterfacesThenModelThenDefault()
    {
        // This device matches the model, interface and serial rules at once; the serial rule wins
        // although it is not first in the file.
        Assert.Equal(("r-serial", "serial_rule"), Pick(Device(@"USBSTOR\DISK&VEN_X\4C530001&0", interfaces: ["08:06:50"])));
        Assert.Equal("r-iface", Pick(Device(@"USBSTOR\DISK&VEN_X\99&0", interfaces: ["08:06:50"])).Item1);
        // Interface 08:06:62 misses r-iface, so the plain model rule applies.
        Assert.Equal("r-model", Pick(Device(@"USBSTOR\DISK&VEN_X\99&0", interfaces: ["08:06:62"])).Item1);

        // VID 1234 matches no rule, so the external_hdd default applies and RuleId is null.
        var byDefault = RuleEngine.Decide(Device(@"USBSTOR\DISK&VEN_X\99&0", DeviceClass.ExternalHdd, "1234"), Policy);
        Assert.Equal((DeviceAction.ReadOnly, (string?)null), (byDefault.Action, byDefault.RuleId));
    }

    [Fact]
    public void Decide_NeverRestrictsTokensNorTrustsMadeUpSerials()
    {
        var blocking = Policy with { Rules = [new PolicyRule("b", new RuleMatch(null, "0781", "5581"), DeviceAction.Block)] };
        // A token stays allowed even under a rule that blocks its exact model.
        Assert.Equal(DeviceAction.Allow, RuleEngine.Decide(Device(@"USB\VID_0781&PID_5581\1", DeviceClass.Token), blocking).Action);

        // Windows made this id up (a "&" in the serial part): the serial rule must not match it.
        var madeUp = Device(@"USBSTOR\DISK&VEN_X\4C530001&1&0", vid: null, pid: null);
        // With vid and pid null the model rules cannot match either, so only the flash default,
        // Block, is left.
        Assert.Equal(DeviceAction.Block, RuleEngine.Decide(madeUp with { Serial = "4C530001" }, Policy).Action);
    }

    private static (string?, string) Pick(DeviceInfo device)
    {
        var decision = RuleEngine.Decide(device, Policy);
        return (decision.RuleId, decision.Reason);
    }

    [Fact]
    public void Identity_ReadsInstanceIdsAndSerials()
    {
        // Upper-cased, "#" becomes "\", and the "\\?\" prefix and the interface GUID are dropped.
        Assert.Equal(@"USB\VID_0781&PID_5581\4C530001",
            DeviceIdentity.InstanceIdFromSymbolicLink(@"\\?\usb#vid_0781&pid_5581#4c530001#{a5dcbf10-6530-11d2-901f-00c04fb951ed}"));
        // The PID comes back upper-cased; an id without VID_/PID_ gives two nulls.
        Assert.Equal(("0781", "55AB"), DeviceIdentity.ParseUsbVidPid(@"USB\vid_0781&pid_55ab\1"));
        Assert.Equal((null, null), DeviceIdentity.ParseUsbVidPid(@"SCSI\DISK\1"));
        // The serial is the last path segment up to its first "&".
        Assert.Equal("4C530001", DeviceIdentity.ExtractSerial(@"USBSTOR\DISK&VEN_SANDISK&PROD_CRUZER\4C530001&0"));
        Assert.True(DeviceIdentity.HasTrustedSerial(@"USBSTOR\DISK&VEN_SANDISK\4C530001&0"));
        Assert.False(DeviceIdentity.HasTrustedSerial(@"USBSTOR\DISK&VEN_SANDISK\7&1A2B3C&0"));
        Assert.False(DeviceIdentity.HasTrustedSerial(@"USBSTOR\DISK"));
    }

    [Theory]
    [InlineData(false, false, true, DeviceClass.Flash)]
    [InlineData(false, false, false, DeviceClass.ExternalHdd)]
    [InlineData(true, false, true, DeviceClass.Token)]
    [InlineData(false, true, false, DeviceClass.Other)]
    public void Builder_ClassifiesAndTakesIdsFromUsbAncestor(bool smartCard, bool portable, bool removable, DeviceClass expected)
    {
        // The disk's own id is USBSTOR, so VID and PID must come from the USB parent id. A smart
        // card gives Token even when removable, and portable gives Other.
        var raw = new RawDeviceProperties(@"USBSTOR\DISK&VEN_X\4C530001&0", @"USB\VID_0781&PID_5581\4C530001",
            null, null, "SanDisk", "Cruzer", "ignored", removable, smartCard, "USB", IsPortable: portable);

        var info = DeviceInfoBuilder.Build(raw, []);

        Assert.Equal(expected, info.Class);
        Assert.Equal(("4C530001", true, "0781", "5581"), (info.Serial, info.SerialTrusted, info.Vid, info.Pid));
        Assert.True(DeviceClassifier.IsUsb(raw));
        // Without a USB parent and on a SATA bus the device is not USB.
        Assert.False(DeviceClassifier.IsUsb(raw with { ParentInstanceId = null, BusType = "SATA" }));
    }
}
