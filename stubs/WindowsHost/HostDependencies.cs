// Stand-in for Windows: the service's dependencies wired to the simulated bus and the branch file instead
// of WMI, CfgMgr32, the disk IOCTLs and the registry; the update path is WorkerDependencies.Production's own.
using ElmeNex.Service;
using ElmeNex.Service.Enforcement;
using ElmeNex.Service.Strict;
using Microsoft.Extensions.Logging;

namespace WindowsHost;

internal static class HostDependencies
{
    public static WorkerDependencies Create(SimulatedBus bus, string branchPath, TimeSpan tick, ILogger logger)
    {
        var store = new FileRestrictionStore(branchPath);
        return WorkerDependencies.WithProductionUpdates(new WorkerDependencies
        {
            RestrictionStore = store,
            Backup = new RegistryBackup(store.Export),
            Disks = bus,
            Enforcer = (disabledNodes, readOnlyDisks) => new WindowsEnforcer(
                bus, disabledNodes, readOnlyDisks, logger, bus.Dismount, bus.DisableNode, bus.SetReadOnly,
                clearReadOnly: bus.ClearReadOnly),
            Watcher = bus.Watch,
            EnableNode = bus.EnableNode,
            FindUsbAncestor = bus.TryFindUsbAncestorId,
            ReadUsbInterfaces = bus.ReadInterfaces,
            ClearReadOnly = bus.ClearReadOnly,
            Dismount = bus.Dismount,
            Tick = tick,
        });
    }
}
