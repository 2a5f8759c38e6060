// Stand-in for the update site: dotnet run --project stubs/UpdateSite -- <package> <version> <port> [folder]
using UpdateSite;

if (args.Length < 3 || !int.TryParse(args[2], out var port))
{
    Console.Error.WriteLine("usage: UpdateSite <package> <version> <port> [folder]");
    return 2;
}

var folder = args.Length > 3 ? args[3] : Path.Combine(Path.GetTempPath(), "elmenex-update-site");
SiteFolder.Publish(folder, args[0], args[1]);
Console.WriteLine($"Release {args[1]} served at http://127.0.0.1:{port}/ from {folder}; Ctrl+C stops.");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await SiteFolder.ServeAsync(folder, port, stop.Token);
return 0;
