using System.Diagnostics;
using System.Security.Cryptography;
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Updates;

/// <summary>
/// Запуск установки скачанного пакета msi через msiexec.
/// </summary>
public static class PackageInstall
{
    /// <summary>
    /// A full path under the system directory means msiexec.exe is never looked up through the
    /// current directory or PATH.
    /// </summary>
    public static string MsiExecPath { get; } =
        Path.Combine(Environment.SystemDirectory, "msiexec.exe");

    /// <summary>
    /// Путь, по которому скачанный пакет сохраняется: msiexec не читает из
    /// памяти. Версия пакета входит в имя файла.
    /// </summary>
    public static string PathFor(ReleaseManifest release) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ProductInfo.FolderName, "updates", $"ElmeNex-{release.Version}.msi");

    /// <summary>
    /// Создать папку пакетов и удалить старые msi, оставив только пакет
    /// этого выпуска.
    /// </summary>
    public static string Prepare(ReleaseManifest release)
    {
        var path = PathFor(release);
        var directory = Path.GetDirectoryName(path)!;
        // This is a no-op when the folder already exists.
        Directory.CreateDirectory(directory);
        RemoveOldPackages(directory, path);
        return path;
    }

    /// <summary>Удаление по одному файлу; занятые или недоступные файлы
    /// пропускаются.</summary>
    public static void RemoveOldPackages(string directory, string keep)
    {
        try
        {
            // The outer catch covers enumeration itself failing, for example when the folder is
            // inaccessible. Cleanup then simply does nothing.
            foreach (var file in Directory.EnumerateFiles(directory, "ElmeNex-*.msi"))
            {
                // Windows file names are case-insensitive. The kept package matches only when both
                // paths use the same directory string, as Prepare passes them.
                if (string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    File.Delete(file);
                }
                catch (Exception error)
                    when (error is IOException or UnauthorizedAccessException)
                {
                    // На одном файле блокировка вместо коллапса перебора.
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Аргументы msiexec. Обычная установка идет с индикатором, тихий запуск —
    /// без окон; перезагрузка не выполняется ни в одном случае.
    /// </summary>
    public static string Arguments(string msiPath, bool quiet) =>
        $"""/i "{msiPath}" {(quiet ? "/qn" : "/qb")} /norestart""";

    /// <summary>
    /// Проверить пакет перед запуском: файл мог поменяться после скачивания.
    /// Размер и сумма SHA-256 сверяются с манифестом. Возвращает причину
    /// отказа либо null.
    /// </summary>
    public static string? Verify(string msiPath, ReleaseManifest release)
    {
        try
        {
            var info = new FileInfo(msiPath);
            if (!info.Exists)
                return $"Пакет {msiPath} исчез до запуска установки.";
            // A length mismatch rejects the package without reading the file for hashing.
            if (info.Length != release.Size)
                return $"Размер пакета {msiPath} изменился после скачивания: {info.Length} байт " +
                       $"вместо {release.Size}. Установка отменена.";
            using var stream = File.OpenRead(msiPath);
            var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            // The hash is lowercase hex, and the comparison ignores case, so the manifest may list
            // it in either case.
            return string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase)
                ? null
                : $"Содержимое пакета {msiPath} изменилось после скачивания: сумма {hash} " +
                  $"вместо {release.Sha256}. Установка отменена.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "Не удалось перечитать пакет перед установкой: " + error.Message;
        }
    }

    /// <summary>
    /// Запустить установку, не дожидаясь ее окончания. Возвращает причину
    /// провала либо null, если процесс поднялся.
    /// </summary>
    public static string? Start(string msiPath, ReleaseManifest release, bool quiet)
    {
        var failure = Verify(msiPath, release);
        if (failure is not null)
            return failure;
        try
        {
            // Disposal releases only the process handle. The installer keeps running after this
            // method returns.
            using var process = Process.Start(StartInfo(msiPath, quiet));
            if (process is null)
                return "Не удалось запустить установщик: процесс не создан.";
            return null;
        }
        catch (Exception error)
        {
            return "Не удалось запустить установщик: " + error.Message;
        }
    }

    /// <summary>
    /// Запустить установку и дождаться ее окончания. Коды 0, 1641 и 3010
    /// считаются успехом (два последних — установка прошла, нужна
    /// перезагрузка). Ошибка установщика возвращается как текст.
    /// </summary>
    public static Task<string?> RunAsync(
        string msiPath, ReleaseManifest release, bool quiet, CancellationToken ct)
    {
        return RunAsync(msiPath, release, quiet, ct, RunProcessAsync);
    }

    /// <summary>Тестируемый вариант: процесс заменяется делегатом.</summary>
    internal static async Task<string?> RunAsync(
        string msiPath,
        ReleaseManifest release,
        bool quiet,
        CancellationToken ct,
        Func<ProcessStartInfo, CancellationToken, Task<int>> run)
    {
        ct.ThrowIfCancellationRequested();
        var failure = Verify(msiPath, release);
        if (failure is not null)
            return failure;
        try
        {
            // Checked again because Verify hashes the whole file, which can take a while.
            ct.ThrowIfCancellationRequested();
            var exitCode = await run(StartInfo(msiPath, quiet), ct);
            return exitCode is 0 or 1641 or 3010
                ? null
                : $"Установщик завершился с кодом {exitCode}. Обновление не установлено.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of ct propagates. Any other OperationCanceledException goes to the
            // general handler and is returned as text.
            throw;
        }
        catch (Exception error)
        {
            return "Не удалось выполнить установку: " + error.Message;
        }
    }

    /// <summary>
    /// UseShellExecute is off, so msiexec is started directly from its full path and receives the
    /// argument string unchanged.
    /// </summary>
    private static ProcessStartInfo StartInfo(string msiPath, bool quiet) =>
        new(MsiExecPath, Arguments(msiPath, quiet))
        {
            UseShellExecute = false,
        };

    private static async Task<int> RunProcessAsync(
        ProcessStartInfo startInfo, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Процесс установщика не создан.");
        // Cancelling ct only stops the wait. msiexec keeps running, and disposing the Process
        // object does not end it.
        await process.WaitForExitAsync(ct);
        return process.ExitCode;
    }
}
