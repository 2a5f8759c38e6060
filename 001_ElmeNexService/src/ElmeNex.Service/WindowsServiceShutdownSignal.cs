using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElmeNex.Service;

/// <summary>
/// <see cref="IShutdownSignal"/> over the Windows Service host: <see cref="OnShutdown"/> flips
/// the flag only when the Service Control Manager signals a system shutdown. A manual stop or
/// test construction leaves the flag unset.
/// </summary>
public sealed class WindowsServiceShutdownSignal : WindowsServiceLifetime, IShutdownSignal
{
    public WindowsServiceShutdownSignal(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> hostOptions,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptions)
        : base(environment, applicationLifetime, loggerFactory, hostOptions, windowsServiceOptions)
    {
    }

    /// <summary>
    /// Only OnShutdown sets this, and nothing resets it.
    /// </summary>
    public bool IsMachineShuttingDown { get; private set; }

    protected override void OnShutdown()
    {
        // Set before base.OnShutdown, which starts stopping the host, so code running during the
        // stop already sees a machine shutdown.
        IsMachineShuttingDown = true;
        base.OnShutdown();
    }
}
