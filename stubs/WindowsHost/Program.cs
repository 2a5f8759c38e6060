// Stand-in start of the service for this machine: the host built as 001_ElmeNexService/Program.cs builds it
// (ServiceOptions from the ElmeNex section, the same host options), running the real Worker on the simulated
// Windows host. Settings: --ElmeNex:DataDirectory, --ElmeNex:PolicyPath, --Bus (the bus folder),
// --Branch (the restriction branch file, default <Bus>/.host/restrictions.json), --TickSeconds (default 30).
using ElmeNex.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindowsHost;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.Configure<ServiceOptions>(builder.Configuration.GetSection(ServiceOptions.SectionName));
builder.Services.Configure<HostOptions>(options =>
{
    options.ShutdownTimeout = TimeSpan.FromSeconds(60);
});

var bus = new SimulatedBus(builder.Configuration["Bus"] ?? "bus");
var branch = builder.Configuration["Branch"] ?? Path.Combine(builder.Configuration["Bus"] ?? "bus", ".host", "restrictions.json");
var tick = TimeSpan.FromSeconds(builder.Configuration.GetValue("TickSeconds", 30.0));
builder.Services.AddHostedService(services => new Worker(
    services.GetRequiredService<ILogger<Worker>>(),
    services.GetRequiredService<IOptions<ServiceOptions>>(),
    null,
    HostDependencies.Create(bus, branch, tick, services.GetRequiredService<ILogger<Worker>>())));

builder.Build().Run();
