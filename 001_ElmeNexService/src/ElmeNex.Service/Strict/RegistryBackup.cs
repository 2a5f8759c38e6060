using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace ElmeNex.Service.Strict;

/// <summary>
/// Saved with a Path on success, including when an earlier backup is reused; otherwise Saved is
/// false and only Error is set.
/// </summary>
public sealed record BackupResult(bool Saved, string? Path, string? Error);

/// <summary>
/// A .reg copy of the branch, taken once and kept; the first copy is the one
/// to restore from.
/// </summary>
public sealed class RegistryBackup
{
    private const string FilePrefix = "restrictions-";
    private const string FileSuffix = ".reg";
    public const string BranchSubKey = @"SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions";
    public const string BranchPath = "HKLM\\" + BranchSubKey;

    // Bounded: a hung export must not postpone the whole update indefinitely.
    private static readonly TimeSpan ExportTimeout = TimeSpan.FromSeconds(15);

    // Absolute: this process must not depend on PATH or the current directory
    // to find reg.exe.
    private static readonly string RegExePath =
        Path.Combine(Environment.SystemDirectory, "reg.exe");

    private readonly Func<string, string?> _export;
    private readonly Func<DateTimeOffset> _clock;

    public RegistryBackup(Func<string, string?>? export = null, Func<DateTimeOffset>? clock = null)
    {
        // The export delegate gets the target path and returns null on success or an error text;
        // the clock only names the file.
        _export = export ?? ExportWithRegExe;
        _clock = clock ?? (static () => DateTimeOffset.Now);
    }

    /// <summary>
    /// Null when the directory is absent, holds no backup, or cannot be listed.
    /// </summary>
    public string? Find(string directory)
    {
        try
        {
            return Directory.Exists(directory) ? FindExisting(directory) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Exports only when no backup exists yet; an existing one is returned as saved, so the first
    /// copy is never replaced. Never throws: any failure comes back as Error.
    /// </summary>
    public BackupResult SaveOnce(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);

            var existing = FindExisting(directory);
            if (existing is not null)
            {
                return new BackupResult(true, existing, null);
            }

            var target = Path.Combine(
                directory,
                FilePrefix + _clock().ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + FileSuffix);

            var error = _export(target);
            if (error is not null)
            {
                // A partial file is not a backup. Take it out before another
                // attempt skips re-exporting.
                TryDelete(target);
                return new BackupResult(false, null, error);
            }

            return new BackupResult(true, target, null);
        }
        catch (Exception ex)
        {
            return new BackupResult(false, null, ex.Message);
        }
    }

    /// <summary>
    /// The timestamp in the name is year-first and zero-padded, so ordinal path order is also time
    /// order.
    /// </summary>
    private static string? FindExisting(string directory) =>
        Directory.EnumerateFiles(
                directory,
                FilePrefix + "*" + FileSuffix)
            // Oldest first: the first file is the earliest one there is to
            // restore from.
            .OrderBy(static path => path, StringComparer.Ordinal)
            .FirstOrDefault();

    // Returns null on success, or reg.exe's own explanation of the failure -
    // which is what the operator reads. An absent branch makes reg.exe fail;
    // that case is written as a header-only file instead.
    private static string? ExportWithRegExe(string target)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(RegExePath)
            {
                ArgumentList = { "export", BranchPath, target, "/y" },
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });

            if (process is null)
            {
                return "не удалось запустить reg.exe";
            }

            // Drain both pipes asynchronously so a full buffer cannot block
            // the child, then wait with a deadline.
            var errors = new StringBuilder();
            process.OutputDataReceived += static (_, _) => { };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    errors.AppendLine(e.Data);
                }
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // 15 seconds become 15000 ms; on timeout the child is killed and the partial file is
            // left for SaveOnce to delete.
            if (!process.WaitForExit((int)ExportTimeout.TotalMilliseconds))
            {
                TryKill(process);
                return $"reg.exe не завершился за {ExportTimeout.TotalSeconds:0} с";
            }

            // Parameterless overload flushes the output queue after exit.
            process.WaitForExit();

            if (process.ExitCode == 0)
            {
                return null;
            }

            // A genuinely missing key makes export fail; because we still need
            // a restore point for THIS state, that is success, not an error.
            if (BranchIsMissing())
            {
                File.WriteAllText(
                    target,
                    "Windows Registry Editor Version 5.00" + Environment.NewLine +
                    Environment.NewLine +
                    "; Ветка ограничений отсутствовала на момент снятия копии:" + Environment.NewLine +
                    "; " + BranchPath + Environment.NewLine);
                return null;
            }

            var reason = errors.ToString().Trim();
            // Exit code 1 with empty stderr gives just the code, with no trailing colon.
            return "reg.exe вернул код " + process.ExitCode.ToString(CultureInfo.InvariantCulture)
                   + (reason.Length > 0 ? ": " + reason : string.Empty);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    [SuppressMessage(
        "Usage",
        "CA2000:Dispose objects before losing scope",
        Justification = "OpenSubKey returns null when the key is simply absent - the only case we need.")]
    private static bool BranchIsMissing()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(BranchSubKey);
            return key is null;
        }
        catch (Exception)
        {
            // Unknown is not missing: never guess that the key is gone when
            // the read itself may have been denied.
            return false;
        }
    }

    // Best effort only: the exit is already decided.
    private static void TryKill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best effort: a leftover file is the worst case.
        }
    }
}
