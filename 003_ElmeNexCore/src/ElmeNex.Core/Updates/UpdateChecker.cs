/*
 * Downloads the release manifest and its detached signature from the client's base address,
 * verifies the signature over the exact manifest bytes, then parses the manifest and compares its
 * version with the installed one. Unreachable sites, bad signatures and unreadable manifests come
 * back as Failed with a message, and a cancelled ct propagates.
 */
namespace ElmeNex.Core.Updates;

/// <summary>
/// Проверка выпуска на сайте: манифест и его отдельная подпись, подпись сверяется по точным байтам
/// манифеста. Ошибки — результат Failed с причиной; исключение выходит только при отмене.
/// </summary>
public sealed class UpdateChecker
{
    private readonly HttpClient _http;

    public UpdateChecker(HttpClient http)
    {
        _http = http;
    }

    public async Task<UpdateCheckResult> CheckAsync(ProductVersion installed, CancellationToken ct)
    {
        byte[] manifest;
        string signature;
        try
        {
            // The manifest stays raw bytes so the signature is checked against exactly what the
            // site sent.
            manifest = await _http.GetByteArrayAsync(UpdateHttp.ManifestName, ct).ConfigureAwait(false);
            signature = await _http.GetStringAsync(UpdateHttp.SignatureName, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // A TaskCanceledException while ct is not cancelled is the client Timeout firing.
            return Failed($"Сайт обновлений {_http.BaseAddress} недоступен: {ex.Message}");
        }

        if (!ManifestSignature.Verify(manifest, signature))
            return Failed("Подпись манифеста выпуска неверна: выпуск не принят.");

        var read = ReleaseManifest.Read(manifest);
        if (read.Manifest is not { } release)
            return Failed(read.Error!);

        return new UpdateCheckResult(
            release.Version.IsNewerThan(installed) ? UpdateOutcome.Available : UpdateOutcome.UpToDate, release, null);
    }

    private static UpdateCheckResult Failed(string error) => new(UpdateOutcome.Failed, null, error);
}
