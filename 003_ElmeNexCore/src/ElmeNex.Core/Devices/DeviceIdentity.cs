using System.Text.RegularExpressions;

namespace ElmeNex.Core.Devices;

/// <summary>
/// Идентичность устройства по идентификатору экземпляра PnP: VID/PID, серийник и доверие к нему.
/// Один и тот же носитель получает один ключ на всех путях службы.
/// </summary>
public static partial class DeviceIdentity
{
    private const string SymbolicLinkPrefix = @"\\?\";

    /// <summary><c>\\?\USB#VID_0781&amp;PID_5581#4C530001#{guid}</c> → <c>USB\VID_0781&amp;PID_5581\4C530001</c>.</summary>
    public static string InstanceIdFromSymbolicLink(string symbolicLink)
    {
        var path = symbolicLink.StartsWith(SymbolicLinkPrefix, StringComparison.Ordinal)
            ? symbolicLink[SymbolicLinkPrefix.Length..]
            : symbolicLink;
        var guid = path.LastIndexOf("#{", StringComparison.Ordinal);
        if (guid >= 0)
            path = path[..guid];
        return path.Replace('#', '\\').ToUpperInvariant();
    }

    /// <summary>VID и PID из USB-идентификатора: прописные шестнадцатеричные цифры без 0x; null, если их нет.</summary>
    public static (string? Vid, string? Pid) ParseUsbVidPid(string instanceId)
    {
        var vid = VidPattern().Match(instanceId);
        var pid = PidPattern().Match(instanceId);
        return (vid.Success ? vid.Groups[1].Value.ToUpperInvariant() : null,
            pid.Success ? pid.Groups[1].Value.ToUpperInvariant() : null);
    }

    /// <summary>
    /// Третья часть идентификатора экземпляра (перечислитель\устройство\экземпляр); у USBSTOR без хвоста
    /// «&amp;0» (номер LUN).
    /// </summary>
    public static string? ExtractSerial(string instanceId)
    {
        var parts = instanceId.Split('\\');
        if (parts.Length != 3)
            return null;
        var serial = parts[2];
        if (instanceId.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase))
            serial = LunTail().Replace(serial, string.Empty);
        return serial.Length == 0 ? null : serial;
    }

    /// <summary>
    /// Серийник настоящий, если его сообщило само устройство. Идентификатор, который Windows придумала
    /// сама за неимением серийника, содержит «&amp;» и привязан к разъёму, а не к носителю.
    /// </summary>
    public static bool HasTrustedSerial(string instanceId) =>
        ExtractSerial(instanceId) is { } serial && !serial.Contains('&');

    [GeneratedRegex(@"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex VidPattern();

    [GeneratedRegex(@"PID_([0-9A-F]{4})", RegexOptions.IgnoreCase)]
    private static partial Regex PidPattern();

    [GeneratedRegex(@"&\d+$")]
    private static partial Regex LunTail();
}
