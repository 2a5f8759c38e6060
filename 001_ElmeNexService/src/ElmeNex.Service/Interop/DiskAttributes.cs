/*
 * Opens a physical drive by path and sends one persistent set-attributes request that turns only
 * the read-only bit on or off. A drive that has vanished yields Gone, and other open or ioctl
 * failures yield Failed with the Win32 code. A missing native library or an I/O exception becomes
 * Failed with its message instead of escaping.
 */
using System.Runtime.InteropServices;
using ElmeNex.Service.Enforcement;

namespace ElmeNex.Service.Interop;

/// <summary>
/// Атрибут «только чтение» физического диска: IOCTL_DISK_SET_DISK_ATTRIBUTES по пути вида
/// <c>\\.\PHYSICALDRIVE1</c>.
/// </summary>
internal static class DiskAttributes
{
    public static EnforcementOutcome TrySetReadOnly(string physicalDrivePath) =>
        SetReadOnly(physicalDrivePath, readOnly: true);

    public static EnforcementOutcome TryClearReadOnly(string physicalDrivePath) =>
        SetReadOnly(physicalDrivePath, readOnly: false);

    private static EnforcementOutcome SetReadOnly(string path, bool readOnly)
    {
        try
        {
            using var handle = NativeMethods.OpenDevice(path);
            if (handle.IsInvalid)
            {
                var code = Marshal.GetLastWin32Error();
                return code is 2 or 3 // ERROR_FILE_NOT_FOUND, ERROR_PATH_NOT_FOUND: диска уже нет
                    ? EnforcementOutcome.Gone
                    : EnforcementOutcome.Failed($"не удалось открыть диск {path}", code);
            }

            // Version carries the structure size. The mask limits the change to the read-only bit,
            // so Attributes 0 clears only that bit and leaves the others unchanged.
            var attributes = new NativeMethods.SET_DISK_ATTRIBUTES
            {
                Version = (uint)Marshal.SizeOf<NativeMethods.SET_DISK_ATTRIBUTES>(),
                Persist = true,
                Attributes = readOnly ? NativeMethods.DiskAttributeReadOnly : 0,
                AttributesMask = NativeMethods.DiskAttributeReadOnly,
            };
            // The error code is read right after the failed call, before anything else can
            // overwrite it.
            if (!NativeMethods.DeviceIoControl(handle, NativeMethods.IoctlDiskSetDiskAttributes, ref attributes,
                    attributes.Version, IntPtr.Zero, 0, out _, IntPtr.Zero))
            {
                return EnforcementOutcome.Failed(
                    $"диск {path} не принял атрибут «только чтение»", Marshal.GetLastWin32Error());
            }

            return EnforcementOutcome.Ok;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or IOException)
        {
            return EnforcementOutcome.Failed($"{path}: {e.Message}");
        }
    }
}
