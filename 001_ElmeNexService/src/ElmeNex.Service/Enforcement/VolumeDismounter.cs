/*
 * Each volume with a usable drive letter is opened by its device path, locked for exclusive use,
 * then dismounted, and the counts go into a DismountReport. A volume that fails yields an error
 * string instead of an exception, so the loop goes on with the rest and keeps only the last
 * message. Letters are normalized before any device is opened.
 */
using System.Runtime.InteropServices;
using ElmeNex.Core.Models;
using ElmeNex.Service.Interop;
using Microsoft.Win32.SafeHandles;

namespace ElmeNex.Service.Enforcement;

/// <summary>
/// Отцепляет тома носителя до отключения устройства:
/// FSCTL_LOCK_VOLUME, затем FSCTL_DISMOUNT_VOLUME.
/// </summary>
public static class VolumeDismounter
{
    /// <summary>
    /// Размонтирует все тома с буквой диска; тома без буквы пропускаются.
    /// Ошибка одного тома не мешает остальным.
    /// </summary>
    public static DismountReport TryDismount(IReadOnlyList<VolumeInfo> volumes)
    {
        int requested = 0;
        int dismounted = 0;
        string? lastError = null;

        foreach (var volume in volumes)
        {
            var letter = NormalizeLetter(volume.Letter);
            // Volumes without a valid letter are not counted in requested, so requested can be
            // lower than the list size.
            if (letter is null) continue;

            requested++;
            var error = TryDismountOne(letter);
            if (error is null)
            {
                dismounted++;
            }
            else
            {
                // Each new failure overwrites the previous message.
                lastError = error;
            }
        }

        return new DismountReport(requested, dismounted, lastError);
    }

    private static string? TryDismountOne(string letter)
    {
        try
        {
            // For example, "E:" becomes \\.\E:; the using disposes the handle on every return
            // path.
            using var handle = NativeMethods.OpenDevice(@"\\.\" + letter);

            if (handle.IsInvalid)
            {
                return $"{letter} не удалось открыть том (код {Marshal.GetLastWin32Error()})";
            }

            // Сначала монопольный захват тома, потом отмонтирование
            if (!Control(handle, NativeMethods.FsctlLockVolume))
            {
                return $"{letter} том занят (код {Marshal.GetLastWin32Error()})";
            }

            // Dismount is tried only after the lock succeeded.
            if (!Control(handle, NativeMethods.FsctlDismountVolume))
            {
                return $"{letter} не удалось размонтировать (код {Marshal.GetLastWin32Error()})";
            }

            return null;
        }
        catch (Exception e)
        {
            return letter + " " + e.Message;
        }
    }

    /// <summary>
    /// Sends a control code with no input or output buffers and discards the byte count, keeping
    /// only the success flag.
    /// </summary>
    private static bool Control(SafeFileHandle handle, uint code)
        => NativeMethods.DeviceIoControl(
            handle, code, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);

    /// <summary>"e:\" или "e:" — "E:"; не буква диска — null.</summary>
    private static string? NormalizeLetter(string? letter)
    {
        if (string.IsNullOrWhiteSpace(letter)) return null;

        // For example, " e:\ " becomes "e:".
        var value = letter.Trim().TrimEnd('\\');
        // Rejects inputs such as "C", "AB:" or "1:".
        if (value.Length != 2 || value[1] != ':' || !char.IsLetter(value[0])) return null;

        return value.ToUpperInvariant();
    }
}
