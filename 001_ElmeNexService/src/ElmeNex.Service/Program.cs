/*
 * Builds a generic host and runs it as the Windows service. Install-time settings for policy path
 * and update checks are layered over configuration before options are bound. Under the service
 * control manager, one object serves as both the host lifetime and the shutdown signal.
 */
using System;
using System.Collections.Generic;
using ElmeNex.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging.EventLog;

var builder = Host.CreateApplicationBuilder(args);

var policyPath = InstallSettings.TryReadPolicyPath();
if (policyPath != null)
{
    // Added after the default sources, so this value overrides the same key from appsettings or
    // environment.
    builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["ElmeNex:PolicyPath"] = policyPath,
    });
}

if (InstallSettings.TryReadUpdateCheck() is bool checkUpdates)
{
    builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["ElmeNex:CheckUpdates"] = checkUpdates ? "true" : "false",
    });
}

builder.Services.Configure<ServiceOptions>(builder.Configuration.GetSection(ServiceOptions.SectionName));

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "ElmeNex";
});

builder.Services.Configure<HostOptions>(options =>
{
    options.ShutdownTimeout = TimeSpan.FromSeconds(60);
});

if (WindowsServiceHelpers.IsWindowsService())
{
    builder.Services.AddSingleton<WindowsServiceShutdownSignal>();
    // Both interfaces resolve to the same singleton, so the lifetime and the signal share its
    // state.
    builder.Services.AddSingleton<IHostLifetime>(sp => sp.GetRequiredService<WindowsServiceShutdownSignal>());
    builder.Services.AddSingleton<IShutdownSignal>(sp => sp.GetRequiredService<WindowsServiceShutdownSignal>());
}

builder.Services.Configure<EventLogSettings>(settings =>
{
    settings.SourceName = "ElmeNex";
    settings.LogName = "Application";
});

builder.Services.AddHostedService<Worker>();

var host = builder.Build();
// Blocks until shutdown, giving hosted services up to 60 seconds to stop.
host.Run();
