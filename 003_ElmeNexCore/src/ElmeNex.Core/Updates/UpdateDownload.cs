/*
 * Streams the package at the manifest's URL into the file at path and reports whole percents
 * against the manifest's size. The finished file then goes to PackageInstall.Verify. Network,
 * timeout and file errors become a DownloadResult carrying a message, and a cancelled ct
 * propagates.
 */
namespace ElmeNex.Core.Updates;

/// <summary>
/// Скачивание пакета выпуска в файл с отчётом о ходе в процентах и сверкой с манифестом. Отказы —
/// результат; исключение выходит только при отмене.
/// </summary>
public sealed class UpdateDownload
{
    private const int BufferSize = 81920;

    private readonly HttpClient _http;

    public UpdateDownload(HttpClient http)
    {
        _http = http;
    }

    public async Task<DownloadResult> ToFileAsync(
        ReleaseManifest release, string path, IProgress<int>? progress, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks instead of being buffered in memory.
            using var response = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[BufferSize];
                long received = 0;
                // Starting at -1 makes the first chunk always report, even at 0 %.
                var reported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    received += read;
                    // The percent is measured against release.Size, not the response length, and
                    // capped at 100. For example, 50,000 of 200,000 bytes gives 25. The value
                    // never falls, so at most 101 reports are made.
                    var percent = (int)Math.Min(100, received * 100 / release.Size);
                    if (percent != reported)
                    {
                        progress?.Report(percent);
                        reported = percent;
                    }
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is HttpRequestException or TaskCanceledException or IOException
                                       or UnauthorizedAccessException or InvalidOperationException)
        {
            return new DownloadResult(null, "Не удалось скачать пакет обновления: " + ex.Message);
        }

        // Verify runs only after both streams are closed, so it sees the whole file.
        return PackageInstall.Verify(path, release) is { } error
            ? new DownloadResult(null, error)
            : new DownloadResult(path, null);
    }
}
