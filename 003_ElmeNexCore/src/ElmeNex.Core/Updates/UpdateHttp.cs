/*
 * Builds HttpClients whose BaseAddress is the update site, so the relative manifest and signature
 * names resolve against it. A blank variable falls back to the default.
 */
namespace ElmeNex.Core.Updates;

/// <summary>
/// Клиент сайта обновлений. Адрес — https://updates.example/, если переменная среды
/// <c>ELMENEX_UPDATE_SITE</c> не называет другой.
/// </summary>
public static class UpdateHttp
{
    public const string DefaultSite = "https://updates.example/";
    public const string SiteVariable = "ELMENEX_UPDATE_SITE";
    public const string ManifestName = "manifest.json";
    public const string SignatureName = "manifest.json.sig";

    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    public static Uri Site
    {
        get
        {
            var site = Environment.GetEnvironmentVariable(SiteVariable);
            if (string.IsNullOrWhiteSpace(site))
                site = DefaultSite;
            // Without the trailing slash, a base path /a joined with manifest.json resolves to
            // /manifest.json rather than /a/manifest.json.
            return new Uri(site.EndsWith('/') ? site : site + "/");
        }
    }

    public static HttpClient Create(TimeSpan timeout) => new() { BaseAddress = Site, Timeout = timeout };
}
