using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ElmeNex.Core.Agent;
using ElmeNex.Core.Updates;
using ElmeNex.Service.Devices;
using ElmeNex.Service.Enforcement;
using ElmeNex.Service.Interop;
using ElmeNex.Service.Strict;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ElmeNex.Service;

/// <summary>
/// Everything the worker needs, bound once. Production wiring lives in
/// <see cref="Production"/>.
/// </summary>
internal sealed record WorkerDependencies
{
    public required IRestrictionStore RestrictionStore { get; init; }

    public required RegistryBackup Backup { get; init; }

    public required IDeviceReader Disks { get; init; }

    public required Func<InstanceIdStore, InstanceIdStore, IEnforcer> Enforcer { get; init; }

    public required Func<Action<DeviceArrivalEventArgs>, Action<DeviceArrivalEventArgs>, IDeviceWatcher> Watcher { get; init; }

    public required EnableNode EnableNode { get; init; }

    public required FindUsbAncestor FindUsbAncestor { get; init; }

    public required ReadUsbInterfaces ReadUsbInterfaces { get; init; }

    public required ClearDiskReadOnly ClearReadOnly { get; init; }

    public required DismountVolumes Dismount { get; init; }

    /// <summary>Name of the notification pipe.</summary>
    [SuppressMessage(
        "Design",
        "CA1056:URI-like properties should not be strings",
        Justification = "A pipe name, not an address; holding it as a string reads better than a URI.")]
    public string PipeName { get; init; } = AgentChannelContract.PipeName;

    /// <summary>Sweep cadence.</summary>
    public TimeSpan Tick { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long after a failed install <see cref="Worker"/> may
    /// launch again.
    /// </summary>
    [SuppressMessage(
        "Maintainability",
        "CA1508",
        Justification = "An initialiser, not a guard: it sets the default, so the worker never sees null or zero here")]
    public TimeSpan InstallRetryDelay { get; init; } = TimeSpan.FromHours(1);

    /// <summary>The newest published release; never throws, a failure is a result.</summary>
    public Func<CancellationToken, Task<UpdateCheckResult>> CheckUpdates { get; init; } =
        static _ => Task.FromResult(new UpdateCheckResult(UpdateOutcome.UpToDate, null, null));

    /// <summary>
    /// Obtains the installer for <paramref name="release"/>. Failures come
    /// back as a result rather than as exceptions.
    /// </summary>
    public Func<ReleaseManifest, CancellationToken, Task<DownloadResult>> DownloadUpdate { get; init; } =
        static (release, _) => Task.FromResult(new DownloadResult(PackageInstall.PathFor(release), null));

    /// <summary>
    /// Runs the downloaded installer; the result is the failure text, or null.
    /// </summary>
    public Func<string, ReleaseManifest, CancellationToken, Task<string?>> RunInstaller { get; init; } =
        static (_, _, _) => Task.FromResult<string?>(null);

    /// <summary>
    /// The only place that knows how to build each piece for real. Centralised
    /// to keep composition in one auditable spot.
    /// </summary>
    public static WorkerDependencies Production(ILogger logger)
    {
        var disks = new WmiDeviceReader();

        return WithProductionUpdates(new WorkerDependencies
        {
            RestrictionStore = new RegistryRestrictionStore(Registry.LocalMachine, RegistryBackup.BranchSubKey),
            Backup = new RegistryBackup(),
            Disks = disks,
            Enforcer = (disabledNodes, readOnlyDisks) => new WindowsEnforcer(disks, disabledNodes, readOnlyDisks, logger),
            Watcher = static (onArrival, onRemoval) => new DeviceInterfaceWatcher(onArrival, onRemoval),
            EnableNode = DeviceNode.TryEnable,
            FindUsbAncestor = DeviceNode.TryFindUsbAncestorId,
            ReadUsbInterfaces = DeviceNode.ReadUsbInterfaces,
            ClearReadOnly = DiskAttributes.TryClearReadOnly,
            Dismount = VolumeDismounter.TryDismount,
        });
    }

    /// <summary>
    /// The production update path: the update site, the download and a quiet Windows Installer run.
    /// </summary>
    internal static WorkerDependencies WithProductionUpdates(WorkerDependencies deps)
    {
        // Built once, not per check: creating an HttpClient per sweep would
        // fragment the connection pool.
        var http = UpdateHttp.Create(UpdateHttp.CheckTimeout);
        var checker = new UpdateChecker(http);

        return deps with
        {
            CheckUpdates = ct =>
            {
                var current = ProductVersion.OfRunningProgram();
                if (!current.HasValue)
                {
                    // Saying "up to date" here would be wrong: it is not a
                    // comparison that succeeded, there is nothing to compare.
                    return Task.FromResult(new UpdateCheckResult(
                        UpdateOutcome.Failed,
                        null,
                        "Версия установленной программы неизвестна: сравнивать с выпуском нечего."));
                }

                return checker.CheckAsync(current.Value, ct);
            },

            DownloadUpdate = async (release, ct) =>
            {
                // Built per download, not stored: the shared client above is
                // sized for the manifest.
                using var packages = UpdateHttp.Create(UpdateHttp.DownloadTimeout);

                return await new UpdateDownload(packages).ToFileAsync(release, PackageInstall.Prepare(release), null, ct);
            },

            RunInstaller = (path, release, ct) => PackageInstall.RunAsync(path, release, quiet: true, ct)
        };
    }
}
