// Stand-in for the update site (https://updates.example/): not the product's code.
// Writes the release manifest for a package, signs it with the project's release key
// (its private half lives only here) and serves the folder over HTTP on 127.0.0.1.
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpdateSite;

public static class SiteFolder
{
    /// <summary>Copies the package into the folder and writes manifest.json with its signature.</summary>
    public static void Publish(string folder, string packagePath, string version)
    {
        Directory.CreateDirectory(folder);
        var name = $"ElmeNex-{version}.msi";
        File.Copy(packagePath, Path.Combine(folder, name), overwrite: true);
        var bytes = File.ReadAllBytes(packagePath);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["version"] = version,
            ["released"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["size"] = bytes.LongLength,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            ["url"] = name,
        }, new JsonSerializerOptions { WriteIndented = true });
        WriteSigned(folder, manifest);
    }

    /// <summary>Writes manifest.json as given and its detached signature (base64) beside it.</summary>
    public static void WriteSigned(string folder, byte[] manifest)
    {
        File.WriteAllBytes(Path.Combine(folder, "manifest.json"), manifest);
        using var key = ECDsa.Create();
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdateSite.site-key.pem")!;
        key.ImportFromPem(new StreamReader(stream).ReadToEnd());
        File.WriteAllText(Path.Combine(folder, "manifest.json.sig"),
            Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)));
    }

    /// <summary>Serves the folder's files on http://127.0.0.1:port/ until the token is cancelled.</summary>
    public static async Task ServeAsync(string folder, int port, CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        using var stop = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                break;
            }

            var path = Path.Combine(folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
            using var response = context.Response;
            if (!File.Exists(path))
            {
                response.StatusCode = 404;
                continue;
            }
            var body = await File.ReadAllBytesAsync(path, CancellationToken.None);
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body, CancellationToken.None);
        }
    }
}
