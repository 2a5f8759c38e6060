/*
 * Reads disks, volumes and names for the service through WMI queries on Win32_DiskDrive,
 * Win32_PnPEntity, partitions and logical disks, and passes node-level work to DeviceNode: USB
 * ancestors, interfaces, disabled state and storage children. Each query looks up a device by its
 * PNP instance id, escaped into the WQL string, and takes the first match. Every returned
 * ManagementObject is disposed as soon as it is read. The class keeps no state, so each call
 * stands alone.
 */
using System.Management;

using ElmeNex.Core.Devices;
using ElmeNex.Core.Models;
using ElmeNex.Service.Interop;

namespace ElmeNex.Service.Devices;

/// <summary>
/// Чтение устройств: WMI даёт диски и тома, CfgMgr32 — свойства узлов и интерфейсы USB.
/// </summary>
public sealed class WmiDeviceReader : IDeviceReader
{
	/// <summary>
	/// Returns properties built from the first matching disk only, or null when WMI knows no disk
	/// with this PNP id; MediaPoller treats that null as nothing to report.
	/// </summary>
	public RawDeviceProperties? TryReadDisk(string instanceId)
	{
		string query = "SELECT * FROM Win32_DiskDrive WHERE PNPDeviceID = '" +
					   EscapeForWql(instanceId) + "'";

		using var searcher = new ManagementObjectSearcher(query);
		using ManagementObjectCollection results = searcher.Get();

		foreach (ManagementObject item in results)
		{
			using ManagementObject disk = item;
			// A missing MediaType becomes empty, so the Removable flag below is false rather than
			// throwing; the check is a case-insensitive substring match, so "Removable Media"
			// counts.
			string mediaType = disk["MediaType"] as string ?? string.Empty;

			return new RawDeviceProperties(
				instanceId,
				FindUsbParent(disk["PNPDeviceID"] as string),
				null,
				null,
				(disk["Manufacturer"] as string)?.Trim(),
				(disk["Model"] as string)?.Trim(),
				(disk["SerialNumber"] as string)?.Trim(),
				mediaType.Contains("Removable", StringComparison.OrdinalIgnoreCase),
				false,
				(disk["InterfaceType"] as string)?.Trim(),
				disk["Size"] is not null,
				DeviceNode.ReadUsbInterfaces(instanceId));
		}

		return null;
	}

	public PnpNames TryReadNames(string instanceId)
	{
		// Модель берётся из описания, сообщённого шиной; WMI даёт изготовителя
		// и, если шина промолчала, имя узла.
		string? product = DeviceNode.TryGetBusReportedDescription(instanceId);

		using var search = new ManagementObjectSearcher(
			"SELECT Name, Manufacturer FROM Win32_PnPEntity WHERE PNPDeviceID = '" +
			EscapeForWql(instanceId) + "'");

		foreach (ManagementObject item in search.Get())
		{
			using ManagementObject entity = item;
			string? vendor = (entity["Manufacturer"] as string)?.Trim();
			// The bus-reported description wins; the node's Name is used only when the bus
			// reported nothing.
			return new PnpNames(vendor, product ?? (entity["Name"] as string)?.Trim());
		}

		// No PnP entity matched: the vendor is unknown, but the bus description may still give the
		// product.
		return new PnpNames(null, product);
	}

	public string? TryReadPhysicalDrivePath(string instanceId)
	{
		string query = "SELECT DeviceID FROM Win32_DiskDrive WHERE PNPDeviceID = '" +
					   EscapeForWql(instanceId) + "'";

		using var searcher = new ManagementObjectSearcher(query);
		using ManagementObjectCollection results = searcher.Get();

		foreach (ManagementObject item in results)
		{
			using ManagementObject disk = item;
			// If several disks share the id, only the first one's path is returned.
			return disk["DeviceID"] as string; // вида \\.\PHYSICALDRIVE1
		}

		return null;
	}

	public IReadOnlyList<VolumeInfo> ReadVolumes(string instanceId)
	{
		var result = new List<VolumeInfo>();

		string diskQuery = "SELECT * FROM Win32_DiskDrive WHERE PNPDeviceID = '" +
						   EscapeForWql(instanceId) + "'";

		using var diskSearcher = new ManagementObjectSearcher(diskQuery);
		using ManagementObjectCollection disks = diskSearcher.Get();

		// Walks disk to partitions to logical disks, so volumes of every matching disk and every
		// partition collect into one list, in WMI's order.
		foreach (ManagementObject diskItem in disks)
		{
			using ManagementObject disk = diskItem;
			string? deviceId = disk["DeviceID"] as string;

			string partitionQuery =
				"ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + deviceId +
				"'} WHERE AssocClass = Win32_DiskDriveToDiskPartition";

			using var partitionSearcher = new ManagementObjectSearcher(partitionQuery);
			using ManagementObjectCollection partitions = partitionSearcher.Get();

			foreach (ManagementObject partitionItem in partitions)
			{
				using ManagementObject partition = partitionItem;
				AddVolumesOfPartition(partition, result);
			}
		}

		return result;
	}

	private static void AddVolumesOfPartition(
		ManagementObject partition,
		List<VolumeInfo> volumes)
	{
		string volumeQuery =
			"ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" +
			(partition["DeviceID"] as string) +
			"'} WHERE AssocClass = Win32_LogicalDiskToPartition";

		using var searcher = new ManagementObjectSearcher(volumeQuery);
		using ManagementObjectCollection found = searcher.Get();

		foreach (ManagementObject item in found)
		{
			using ManagementObject volume = item;

			// A volume without a Size reports 0 instead of failing the conversion.
			volumes.Add(new VolumeInfo(
				Letter: volume["DeviceID"] as string,
				Label: volume["VolumeName"] as string,
				FileSystem: volume["FileSystem"] as string,
				VolumeSerial: volume["VolumeSerialNumber"] as string,
				Size: Convert.ToInt64(volume["Size"] ?? 0L)
			));
		}
	}

	private static string? FindUsbParent(string? diskPnpId)
		=> diskPnpId is null
			? null
			: DeviceNode.TryFindUsbAncestorId(diskPnpId);

	public string? TryFindStorageChildId(string usbInstanceId)
		=> DeviceNode.TryFindStorageChildId(usbInstanceId);

	public bool IsNodeDisabled(string instanceId)
		// Без ответа узел не считается отключённым.
		=> DeviceNode.IsDisabled(instanceId) == true;

	public string? TryFindUsbAncestorId(string instanceId)
		=> DeviceNode.TryFindUsbAncestorId(instanceId);

	public IReadOnlyList<string> ReadInterfaces(string instanceId)
		=> DeviceNode.ReadUsbInterfaces(instanceId);

	public bool HasDeviceInterface(string instanceId, Guid interfaceClass)
		=> DeviceNode.HasDeviceInterface(instanceId, interfaceClass);

	public IReadOnlyList<string> ReadNodesWithInterface(Guid interfaceClass)
		=> DeviceNode.ListDevicesWithInterface(interfaceClass);

	/// <summary>
	/// Backslashes are doubled first so the backslash added before a quote is not doubled again:
	/// a\b'c becomes a\\b\'c.
	/// </summary>
	private static string EscapeForWql(string value)
		=> value.Replace("\\", "\\\\").Replace("'", "\\'");

	public IReadOnlyList<string> ReadAttachedDiskIds()
	{
		using var searcher = new ManagementObjectSearcher(
			"SELECT PNPDeviceID FROM Win32_DiskDrive");

		using ManagementObjectCollection results = searcher.Get();

		var ids = new List<string>();
		foreach (ManagementObject item in results)
		{
			using ManagementObject disk = item;
			string? pnp = disk["PNPDeviceID"] as string;
			// Disks without a PNP id are skipped, as are disks that DeviceClassifier does not
			// treat as USB storage once their USB ancestor is looked up.
			if (pnp is not null &&
				DeviceClassifier.IsUsbStorageNode(pnp, DeviceNode.TryFindUsbAncestorId(pnp)))
			{
				ids.Add(pnp);
			}
		}

		return ids;
	}
}
