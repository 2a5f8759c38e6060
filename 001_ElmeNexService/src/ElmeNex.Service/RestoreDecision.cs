using ElmeNex.Core.Devices;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Rules;

namespace ElmeNex.Service;

/// <summary>
/// The restore loop's pure decisions, with no registry/OS writes so the tests can drive every
/// branch. These helpers decide <em>whether</em> a device should be restored.
/// </summary>
internal static class RestoreDecision
{
    /// <summary>
    /// A device is re-evaluated only when the policy actually changed to a <em>servable</em> state:
    /// reloading the same content is a no-op, and a failed load is graceful degradation — the
    /// fail-closed default evaluates every device as blocked and would wrongly restore all of them.
    /// </summary>
    public static bool ShouldRevisit(PolicyReloadResult result) =>
        result.Changed && result.State != PolicyState.Fallback;

    /// <summary>
    /// Whether the current policy still blocks the device in Enforce mode (Audit never blocks).
    /// </summary>
    public static bool StillBlocked(
        string instanceId,
        DeviceClass? deviceClass,
        string? usbAncestorId,
        IReadOnlyList<string> interfaces,
        PolicyDocument policy)
    {
        if (policy.EnforcementMode != EnforcementMode.Enforce || deviceClass is not { } cls) return false;

        // Vid/Pid come from the device's own instance id when it is a USB id, otherwise from its
        // USB ancestor.
        var (vid, pid) = (instanceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase)
            ? instanceId
            : usbAncestorId) is { } usbId
            ? DeviceIdentity.ParseUsbVidPid(usbId)
            : (null, null);
        var info = new DeviceInfo(
            instanceId,
            DeviceIdentity.ExtractSerial(instanceId),
            DeviceIdentity.HasTrustedSerial(instanceId),
            vid,
            pid,
            Vendor: null,
            Product: null,
            cls,
            Array.Empty<VolumeInfo>(),
            interfaces);
        return RuleEngine.Decide(info, policy).Action == DeviceAction.Block;
    }
}
