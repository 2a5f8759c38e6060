using ElmeNex.Core.Models;

namespace ElmeNex.Core.Devices;

/// <summary>
/// USB interfaces of the device.
///
/// A composite USB device is not identified by its parent hub, but by the functional interfaces of the device nodes: a USB Token or flash drive can carry a smart card reader as an additional interface. The DOS utility distinguished "flash — token — other", while this interface layout distinguishes classes that differ in several interfaces.
///
/// The interface format matches what Windows CM_DRP_COMPATIBLEIDS (0xD) returns as a DEVPROP_TYPE_STRING_LIST: "USB\COMPOSITE", USB\Class_xx and optionally SubClass_xx/Prot_xx for each function, and for a third-party device without USB compatibility identifiers “*xxxxxxxx”.
/// </summary>
public static class UsbInterfaces
{
    public const string CompositeId = @"USB\COMPOSITE";

    /// <summary>
    /// The class of the device itself is a mass storage device (08): see the USB flash drive.
    /// </summary>
    public const string MassStorageClass = "08";

    /// <summary>
    /// Functional interface is a smart card reader / PC-SC reader (0b).
    /// </summary>
    public const string ChipCardClass = "0b";

    private const string ClassPrefix = @"USB\CLASS_";
    private const string SubClassMarker = "&SUBCLASS_";
    private const string ProtocolMarker = "&PROT_";
    private const string Any = "*";

    /// <summary>
    /// Describes the device node by its compatibility list — the <b>longest</b> one.
    ///
    /// A USB flash drive reports a single USB\Class_08 in the compatibility list (the basic driver in the form USB\MASS_STORAGE covers only the “class and all subclasses” template, not a concrete class instance), and several functional interfaces — onekey device defines a CCID reader as a superset of the main driver in its .inf. Therefore, there is a blanket selection from the Device Manager's Compatible IDs view.
    ///
    /// Ties are taken by the first one encountered, because the order of the list from the OS or .inf is kept as is.
    /// </summary>
    public static string TryParseNode(IEnumerable<string> compatibleIds)
    {
        string best = null;
        int bestParts = 0;

        foreach (var id in compatibleIds)
        {
            var parsed = TryParseOne(id, out var parts);
            // Only USB\Class_ entries score; others such as USB\COMPOSITE parse to null. Strict >
            // keeps the first of equally specific entries. Example:
            // USB\Class_0b&SubClass_00&Prot_00 (3 parts) beats USB\Class_0b (1 part), giving
            // "0b:00:00". An empty list returns null.
            if (parsed != null && parts > bestParts)
            {
                best = parsed;
                bestParts = parts;
            }
        }

        return best;
    }

    /// <summary>
    /// Whether the interfaces set of the rule matches the interfaces of the device.
    ///
    /// A rule with an empty set applies to the interfaces of any device. Otherwise, both subsets of the interfaces are <b>normalized</b>: the rule's pattern of interface, filtering of certain fields ("033F" for all classes), but the interface is complete because the rule can only be narrowed with "*", but not accurate.
    /// </summary>
    public static bool Matches(IReadOnlyList<string> deviceInterfaces, IReadOnlyList<string> ruleInterfaces, InterfaceMatch match)
    {
        // An empty rule set matches in both modes, NoneOf included.
        if (ruleInterfaces.Count == 0)
        {
            return true;
        }

        // A device with no parsed interfaces matches no non-empty rule, not even a NoneOf one.
        if (deviceInterfaces == null || deviceInterfaces.Count == 0)
        {
            return false;
        }

        // Any mode other than NoneOf is compared as Equals, with coverage in both directions and
        // duplicates ignored. Example: device 08:06:50 and 0b:00:00 against rule 08:*:* fails
        // Equals because 0b is uncovered, and fails NoneOf because 08 is covered.
        return match == InterfaceMatch.NoneOf
            ? !deviceInterfaces.Any(actual => ruleInterfaces.Any(pattern => Covers(pattern, actual)))
            : deviceInterfaces.All(actual => ruleInterfaces.Any(pattern => Covers(pattern, actual)))
              && ruleInterfaces.All(pattern => deviceInterfaces.Any(actual => Covers(pattern, actual)));
    }

    /// <summary>
    /// Whether the device interfaces contain at least one class interface (class: all subclasses and protocols: all).
    /// </summary>
    public static bool HasClass(IReadOnlyList<string> deviceInterfaces, string usbClass)
    {
        // usbClass is compared as text in the TakeHex form ("08", not "8"); case does not matter.
        return deviceInterfaces != null
            && deviceInterfaces.Any(actual => Covers($"{usbClass}:{Any}:{Any}", actual));
    }

    private static bool Covers(string pattern, string actual)
    {
        var p = pattern.Split(':');
        var a = actual.Split(':');
        if (p.Length != 3 || a.Length != 3)
        {
            return false;
        }

        for (var i = 0; i < 3; i++)
        {
            // Only the pattern side acts as a wildcard, so a device interface 08:*:* matches
            // 08:*:* but not 08:06:*. Text without exactly three colon-separated fields never
            // matches.
            if (p[i] != Any && !string.Equals(p[i], a[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsComposite(IEnumerable<string> compatibleIds)
    {
        return compatibleIds.Any(id =>
            string.Equals(id?.Trim(), CompositeId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses the interface into the USB\Class_xx[&amp;SubClass_xx[&amp;Prot_xx]] format.
    ///
    /// A class instance of the <c>USB\Class_05</c> form, when the subclass or protocol are not indicated, they are written into the interface: <c>05:*:*</c>.
    /// </summary>
    /// <param name="parts">The length of the successfully parsed prefix in parts: 1 — only the class, 2 — the exact subclass, 3 — the protocol also. This is how the specificity of the interface is measured (see TryParseNode).</param>
    private static string TryParseOne(string id, out int parts)
    {
        parts = 0;

        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var rest = id.Trim().ToUpperInvariant();
        if (!rest.StartsWith(ClassPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        rest = rest[ClassPrefix.Length..];

        // If anything other than &SUBCLASS_ follows the class, the token fails to parse and the
        // whole id is rejected.
        var deviceClass = TakeHex(ref rest, SubClassMarker);
        if (deviceClass == null)
        {
            return null;
        }

        parts = 1;
        var subClass = Any;
        var protocol = Any;

        if (rest.StartsWith(SubClassMarker, StringComparison.Ordinal))
        {
            rest = rest[SubClassMarker.Length..];
            var sub = TakeHex(ref rest, ProtocolMarker);
            // An unparsable subclass still yields class-only with parts = 1. An unparsable
            // protocol keeps parts = 2.
            if (sub == null)
            {
                return Format(deviceClass, subClass, protocol);
            }

            subClass = sub;
            parts = 2;

            if (rest.StartsWith(ProtocolMarker, StringComparison.Ordinal))
            {
                rest = rest[ProtocolMarker.Length..];
                var proto = TakeHex(ref rest, null);
                if (proto != null)
                {
                    protocol = proto;
                    parts = 3;
                }
            }
        }

        return Format(deviceClass, subClass, protocol);
    }

    /// <summary>
    /// Takes a hexadecimal number from the beginning of "rest" and stops at "marker" (or until the end of the line, if the marker is null). It keeps only one width — that's how Windows writes the classes and subclasses of USB: for example, 08 and 03.
    /// </summary>
    private static string TakeHex(ref string rest, string marker)
    {
        var end = marker == null ? -1 : rest.IndexOf(marker, StringComparison.Ordinal);
        var token = end < 0 ? rest : rest[..end];

        if (token.Length == 0 || !int.TryParse(token,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value))
        {
            return null;
        }

        rest = end < 0 ? string.Empty : rest[end..];
        // "x2" sets a minimum width and lowercases, matching MassStorageClass and ChipCardClass:
        // "8" becomes "08" and "0B" becomes "0b". rest advances only on success and leaves the
        // marker at its head.
        return value.ToString("x2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Format(string deviceClass, string subClass, string protocol)
    {
        return $"{deviceClass}:{subClass}:{protocol}";
    }
}
