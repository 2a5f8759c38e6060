/*
 * Copies the local journal files (names built from JournalJson's prefix and suffix) into a
 * subfolder of the share named after the computer, and reports the outcome as a ShipResult. A
 * blank share path means nothing is attempted. If the folder cannot be created or listed, the
 * result has zero copies and that error. A failed file copy is skipped and the rest go on.
 */
using ElmeNex.Core.Journal;

namespace ElmeNex.Core.Logs;

// Отгрузка файлов журнала в сетевой каталог — копирование.
public sealed record ShipResult(bool Attempted, int Copied, string? Error);

public sealed class LogShipper
{
    private readonly string _localLogDirectory;
    private readonly string _computerName;

    public LogShipper(string localLogDirectory, string computerName)
    {
        _localLogDirectory = localLogDirectory;
        _computerName = computerName;
    }

    public ShipResult Ship(string? sharePath)
    {
        if (string.IsNullOrWhiteSpace(sharePath))
            return new ShipResult(false, 0, null);

        string target = Path.Combine(sharePath, _computerName);
        int copied = 0;
        string? lastError = null;
        string[] files;
        try
        {
            Directory.CreateDirectory(target);
            files = Directory.GetFiles(_localLogDirectory, JournalJson.FilePrefix + "*" + JournalJson.FileSuffix);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                         or NotSupportedException or ArgumentException)
        {
            return new ShipResult(true, 0, ex.Message);
        }

        foreach (string file in files)
        {
            try
            {
                // Overwriting lets each run replace the copies the last run left.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Only the first failure is kept. A later error never replaces it.
                lastError ??= $"{Path.GetFileName(file)}: {ex.Message}";
            }
        }

        return new ShipResult(true, copied, lastError);
    }
}
