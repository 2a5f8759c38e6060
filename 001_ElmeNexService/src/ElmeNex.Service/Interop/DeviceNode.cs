/*
 * Wraps CfgMgr32 calls that find device nodes by instance id and walk the device tree. Every
 * public method first resolves the id with TryLocate and turns a failed lookup into null, an empty
 * list or NodeResult.NoDevice instead of throwing. Tree walks go upward with CM_Get_Parent and
 * downward with Children, which yields the first child and then its siblings. Property and
 * interface reads make a size query and then a fill call. Disable and enable map the CfgMgr32
 * return code onto NodeResult.
 */
using System.Text;
using ElmeNex.Core.Devices;
using static ElmeNex.Service.Interop.NativeMethods;

namespace ElmeNex.Service.Interop;

/// <summary>
/// Узлы дерева устройств через CfgMgr32: поиск, родня, свойства, интерфейсы, отключение и включение.
/// </summary>
internal static class DeviceNode
{
    private const string UsbPrefix = @"USB\";

    /// <summary>
    /// USB-интерфейсы устройства: совместимые идентификаторы его функциональных узлов (у составного
    /// устройства — каждого дочернего узла), разобранные <see cref="UsbInterfaces"/>.
    /// </summary>
    public static IReadOnlyList<string> ReadUsbInterfaces(string instanceId)
    {
        // A USB\ id is used as it is; a storage or other child node is first traced up to its
        // nearest USB ancestor that is not a root hub.
        var usbId = instanceId.StartsWith(UsbPrefix, StringComparison.OrdinalIgnoreCase)
            ? instanceId
            : TryFindUsbAncestorId(instanceId);
        if (usbId is null || !TryLocate(usbId, out var node))
            return [];

        // Функция составного устройства (…&MI_xx): интерфейсы ищутся у самого устройства.
        if (usbId.Contains("&MI_", StringComparison.OrdinalIgnoreCase)
            && CM_Get_Parent(out var parent, node, 0) == CrSuccess)
            node = parent;

        var ids = ReadStringList(node, CompatibleIds);
        // For a composite device, each child's compatible ids form one entry; otherwise the
        // device's own list is the single entry. Entries that TryParseNode rejects are dropped,
        // and duplicates are merged ignoring case.
        var functions = UsbInterfaces.IsComposite(ids)
            ? Children(node).Select(child => ReadStringList(child, CompatibleIds)).ToList()
            : [ids];
        return functions
            .Select(UsbInterfaces.TryParseNode)
            .Where(parsed => parsed is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()!;
    }

    /// <summary>Описание, которое сообщила шина (DEVPKEY_Device_BusReportedDeviceDesc).</summary>
    public static string? TryGetBusReportedDescription(string instanceId)
    {
        if (!TryLocate(instanceId, out var node))
            return null;
        var text = ReadProperty(node, BusReportedDeviceDesc, DevpropTypeString)?.TrimEnd('\0').Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>Ближайший предок с идентификатором USB\…; сам узел не в счёт.</summary>
    public static string? TryFindUsbAncestorId(string instanceId)
    {
        if (!TryLocate(instanceId, out var node))
            return null;
        // Climbs until CM_Get_Parent fails at the tree root; a parent id that cannot be read ends
        // the search with null rather than skipping that level.
        while (CM_Get_Parent(out var parent, node, 0) == CrSuccess)
        {
            var id = DeviceId(parent);
            if (id is null)
                return null;
            // Root hubs also have a USB\ prefix but are not the device, so they are passed over.
            if (id.StartsWith(UsbPrefix, StringComparison.OrdinalIgnoreCase)
                && !id.StartsWith(@"USB\ROOT_HUB", StringComparison.OrdinalIgnoreCase))
                return id;
            node = parent;
        }

        return null;
    }

    /// <summary>Узел диска под USB-устройством: USBSTOR\… или диск UASP (SCSI\DISK…), до трёх уровней вниз.</summary>
    public static string? TryFindStorageChildId(string usbInstanceId)
    {
        if (!TryLocate(usbInstanceId, out var node))
            return null;
        var level = new List<uint> { node };
        // Breadth-first: each pass replaces the level with all children of the previous level, so
        // a match at depth one wins over a deeper one, and the search stops early when a level is
        // empty.
        for (var depth = 0; depth < 3 && level.Count > 0; depth++)
        {
            level = level.SelectMany(Children).ToList();
            foreach (var child in level)
            {
                var id = DeviceId(child);
                if (id is not null && (id.StartsWith(@"USBSTOR\", StringComparison.OrdinalIgnoreCase)
                                       || id.StartsWith(@"SCSI\DISK", StringComparison.OrdinalIgnoreCase)))
                    return id;
            }
        }

        return null;
    }

    /// <summary>Отключён ли узел (CM_PROB_DISABLED); null — узла нет или состояние не читается.</summary>
    public static bool? IsDisabled(string instanceId)
    {
        if (!TryLocate(instanceId, out var node)
            || CM_Get_DevNode_Status(out var status, out var problem, node, 0) != CrSuccess)
            return null;
        // Both must hold: the node reports a problem, and that problem is the disabled one. Any
        // other problem gives false.
        return (status & DnHasProblem) != 0 && problem == CmProbDisabled;
    }

    public static bool HasDeviceInterface(string instanceId, Guid interfaceClass) =>
        InterfacePaths(interfaceClass, instanceId).Count > 0;

    /// <summary>Экземпляры устройств, у которых есть включённый интерфейс этого класса.</summary>
    public static IReadOnlyList<string> ListDevicesWithInterface(Guid interfaceClass) =>
        InterfacePaths(interfaceClass, null)
            .Select(DeviceIdentity.InstanceIdFromSymbolicLink)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static NodeResult DisableByInstanceId(string instanceId)
    {
        if (!TryLocate(instanceId, out var node))
            return NodeResult.NoDevice;
        // The persist flag keeps the node disabled across restarts. A node that vanishes between
        // locate and disable reports NoDevice, the same as a failed locate.
        var result = CM_Disable_DevNode(node, CmDisableUiNotOk | CmDisablePersist);
        return result switch
        {
            CrSuccess => NodeResult.Ok,
            CrNoSuchDevnode => NodeResult.NoDevice,
            _ => NodeResult.Failed(result, "CM_Disable_DevNode"),
        };
    }

    public static NodeResult TryEnable(string instanceId)
    {
        if (!TryLocate(instanceId, out var node))
            return NodeResult.NoDevice;
        var result = CM_Enable_DevNode(node, 0);
        return result switch
        {
            CrSuccess => NodeResult.Ok,
            CrNoSuchDevnode => NodeResult.NoDevice,
            _ => NodeResult.Failed(result, "CM_Enable_DevNode"),
        };
    }

    private static bool TryLocate(string instanceId, out uint node) =>
        CM_Locate_DevNodeW(out node, instanceId, CmLocateDevnodeNormal) == CrSuccess;

    private static string? DeviceId(uint node)
    {
        var buffer = new char[MaxDeviceIdLength + 1];
        // The buffer has one extra char for the terminator; trailing nulls are trimmed from the
        // fixed-size buffer.
        return CM_Get_Device_IDW(node, buffer, (uint)buffer.Length, 0) == CrSuccess
            ? new string(buffer).TrimEnd('\0')
            : null;
    }

    private static IEnumerable<uint> Children(uint node)
    {
        if (CM_Get_Child(out var child, node, 0) != CrSuccess)
            yield break;
        do
        {
            yield return child;
        }
        while (CM_Get_Sibling(out child, child, 0) == CrSuccess);
    }

    private static string? ReadProperty(uint node, DEVPROPKEY key, uint expectedType)
    {
        uint size = 0;
        // The first call passes no buffer and only learns the size; any result other than
        // buffer-too-small, or a zero size, means the property is absent.
        var result = CM_Get_DevNode_PropertyW(node, ref key, out var type, null, ref size, 0);
        if (result != CrBufferSmall || size == 0)
            return null;
        var buffer = new byte[size];
        // A property whose type differs from the expected one is treated as absent. The bytes are
        // decoded as UTF-16, so a string keeps its trailing null, which callers trim or split
        // away.
        if (CM_Get_DevNode_PropertyW(node, ref key, out type, buffer, ref size, 0) != CrSuccess || type != expectedType)
            return null;
        return Encoding.Unicode.GetString(buffer, 0, (int)size);
    }

    private static IReadOnlyList<string> ReadStringList(uint node, DEVPROPKEY key) =>
        ReadProperty(node, key, DevpropTypeStringList)?.Split('\0', StringSplitOptions.RemoveEmptyEntries) ?? [];

    private static IReadOnlyList<string> InterfacePaths(Guid interfaceClass, string? instanceId)
    {
        while (true)
        {
            // A length of 0 or 1 means there are no interfaces, since a length of 1 holds only the
            // list's final null.
            if (CM_Get_Device_Interface_List_SizeW(out var length, ref interfaceClass, instanceId,
                    CmGetDeviceInterfaceListPresent) != CrSuccess || length <= 1)
                return [];
            var buffer = new char[length];
            var result = CM_Get_Device_Interface_ListW(ref interfaceClass, instanceId, buffer, length,
                CmGetDeviceInterfaceListPresent);
            if (result == CrBufferSmall)
                continue; // список вырос между двумя вызовами
            return result == CrSuccess
                ? new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries)
                : [];
        }
    }
}
