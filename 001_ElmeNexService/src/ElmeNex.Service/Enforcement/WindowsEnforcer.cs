using ElmeNex.Core.Models;
using ElmeNex.Service.Devices;
using ElmeNex.Service.Interop;

using Microsoft.Extensions.Logging;

namespace ElmeNex.Service.Enforcement;

/// <summary>
/// Реальное применение политики к устройству Windows.
/// Возвращает исход каждого шага, чтобы отказ видели и оператор, и система
/// контроля, - без молчаливых успехов.
/// </summary>
public sealed class WindowsEnforcer : IEnforcer
{
	/// <summary>Попыток запрета и размонтирования, между которыми растёт пауза.</summary>
	private const int MaxAttempts = 6;

	/// <summary>Пауза, которая растёт с каждой попыткой запрета.</summary>
	private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMilliseconds(700);

	private readonly IDeviceReader _disks;
	private readonly InstanceIdStore _disabledNodes;
	private readonly InstanceIdStore _readOnlyDisks;
	private readonly ILogger _logger;
	private readonly DismountVolumes _dismount;
	private readonly DisableNode _disable;
	private readonly SetDiskReadOnly _setReadOnly;
	private readonly ClearDiskReadOnly _clearReadOnly;
	private readonly TimeSpan _retryDelay;

	/// <summary>
	/// Volatile so that a Stop from another thread is seen by the retry loops between attempts.
	/// </summary>
	private volatile bool _stopped;

	public WindowsEnforcer(
		IDeviceReader disks,
		InstanceIdStore disabledNodes,
		InstanceIdStore readOnlyDisks,
		ILogger logger)
		: this(
			disks, disabledNodes, readOnlyDisks, logger,
			VolumeDismounter.TryDismount,
			DeviceNode.DisableByInstanceId,
			DiskAttributes.TrySetReadOnly)
	{
	}

	internal WindowsEnforcer(
		IDeviceReader disks,
		InstanceIdStore disabledNodes,
		InstanceIdStore readOnlyDisks,
		ILogger logger,
		DismountVolumes dismount,
		DisableNode disable,
		SetDiskReadOnly setReadOnly,
		TimeSpan? retryDelay = null,
		ClearDiskReadOnly? clearReadOnly = null)
	{
		_disks = disks;
		_disabledNodes = disabledNodes;
		_readOnlyDisks = readOnlyDisks;
		_logger = logger;
		_dismount = dismount;
		_disable = disable;
		_setReadOnly = setReadOnly;
		_clearReadOnly = clearReadOnly ?? DiskAttributes.TryClearReadOnly;
		_retryDelay = retryDelay ?? DefaultRetryDelay;
	}

	public void Stop() => _stopped = true;

	public EnforcementOutcome Apply(DeviceInfo device, DeviceAction action)
		=> action switch
		{
			DeviceAction.ReadOnly => ReadOnly(device),
			DeviceAction.Block => Block(device),
			_ => NotApplicable(device, action),
		};

	public EnforcementOutcome ReleaseReadOnly(DeviceInfo device)
	{
		string? path = _disks.TryReadPhysicalDrivePath(device.InstanceId);
		if (string.IsNullOrWhiteSpace(path))
		{
			// With no drive path there is nothing to clear; the record is dropped and the release
			// counts as done.
			_readOnlyDisks.Remove(device.InstanceId);
			return EnforcementOutcome.Ok;
		}

		EnforcementOutcome result = _clearReadOnly(path);
		if (!result.Succeeded)
		{
			// The record stays, so the disk is still tracked as read-only while the attribute may
			// remain.
			return result;
		}

		// Тома размонтируются, чтобы смонтироваться заново уже с записью.
		DismountReport dismounted = _dismount(device.Volumes);
		if (dismounted.Dismounted < dismounted.Requested)
		{
			_logger.LogWarning(
				"Метка снята с {InstanceId}, но перемонтировано томов {Done} из {Total}: {Error}. " +
				"Запись станет доступна после переподключения носителя",
				device.InstanceId, dismounted.Dismounted, dismounted.Requested, dismounted.LastError);
		}

		// Dropped even after a partial remount, because the attribute itself is already cleared.
		_readOnlyDisks.Remove(device.InstanceId);
		return EnforcementOutcome.Ok;
	}

	/// <summary>
	/// Монтированный том при отключении узла не размонтируется: открытые файлы
	/// держат дескриптор и отключение отказывает. Сначала снимаем тома, затем
	/// отключаем узел устройства, повторяя попытки с растущей паузой.
	/// Молчаливый успех исключён: каждый отказ возвращается исходом.
	/// </summary>
	private EnforcementOutcome Block(DeviceInfo device)
	{
		if (_stopped)
		{
			return Stopped();
		}

		DismountReport dismounted = TryDismount(device);
		// Recorded before the first attempt, so the node stays recorded even if every attempt
		// fails or the service stops.
		_disabledNodes.Add(device.InstanceId, device.Class);

		NodeResult last = NodeResult.Failed(0, "отключение не выполнялось");
		// The pauses are 700, 1400, 2100, 2800 and 3500 ms after attempts 1 to 5, with none after
		// the sixth: about 10.5 s in total.
		for (int attempt = 1; attempt <= MaxAttempts; attempt++)
		{
			last = TryDisableOnce(device.InstanceId);

			if (last.Succeeded)
			{
				return EnforcementOutcome.Ok;
			}

			// Узла нет: устройство уже отключено или извлечено.
			if (last.Missing)
			{
				// A missing node is not retried.
				return EnforcementOutcome.Gone;
			}

			if (_stopped)
			{
				return Stopped();
			}

			if (attempt == MaxAttempts)
			{
				break;
			}

			// Тома, смонтированные заново меж попыток, снимаются до очередной попытки.
			if (dismounted.Dismounted < dismounted.Requested)
			{
				// Dismounting is repeated only while the last report was incomplete.
				dismounted = TryDismount(device);
			}

			// Отказ обычно выпадает на момент смены интерфейса и гаснет сам:
			// запрет удерживается всё растущими паузами, пока узел не отключится.
			Thread.Sleep(_retryDelay * attempt);
		}

		return EnforcementOutcome.Failed(
			$"не удалось отключить узел устройства {device.InstanceId} " +
			$"за {MaxAttempts} попыток: {last.Stage}",
			last.Code);
	}

	/// <summary>Один проход отключения, исключение средства не выходит за службу.</summary>
	private NodeResult TryDisableOnce(string instanceId)
	{
		try
		{
			return _disable(instanceId);
		}
		catch (Exception ex)
		{
			// Иначе исключение ушло бы в кольцо повтора и протоколом вернулся
			// бы отказ без какого-либо следа о самом исключении.
			_logger.LogError(ex, "Ошибка отключения узла {InstanceId}", instanceId);
			return NodeResult.Failed(ex.HResult, "исключение при отключении узла");
		}
	}

	private DismountReport TryDismount(DeviceInfo device)
	{
		DismountReport dismounted = _dismount(device.Volumes);
		if (dismounted.Dismounted < dismounted.Requested)
		{
			_logger.LogWarning(
				"Перед запретом {InstanceId} размонтировано томов {Dismounted} из {Requested}: {Error}",
				device.InstanceId, dismounted.Dismounted, dismounted.Requested, dismounted.LastError);
		}

		return dismounted;
	}

	/// <summary>
	/// Метка, оставшаяся на диске, стоит дороже тома без метки: поэтому попытки
	/// повторяются с растущей паузой, а оставленная метка отражается в исходе.
	/// </summary>
	private EnforcementOutcome ReadOnly(DeviceInfo device)
	{
		if (_stopped)
		{
			return Stopped();
		}

		EnforcementOutcome last = EnforcementOutcome.Failed("метка не выставлялась");
		bool markLeft = false;

		for (int attempt = 1; attempt <= MaxAttempts; attempt++)
		{
			if (_stopped)
			{
				// A plain Stopped outcome here would hide a mark that an earlier attempt left, so
				// the last outcome is returned with MarkLeft instead.
				return markLeft ? last with { MarkLeft = true } : Stopped();
			}

			string? path = _disks.TryReadPhysicalDrivePath(device.InstanceId);
			if (string.IsNullOrWhiteSpace(path))
			{
				// No path on the first attempt means the disk was never found; on a later attempt
				// it vanished while retrying, so its record is dropped.
				if (attempt == 1)
				{
					return EnforcementOutcome.Failed(
						$"не найден физический диск устройства {device.InstanceId}");
				}

				_readOnlyDisks.Remove(device.InstanceId);
				return EnforcementOutcome.Gone;
			}

			last = SetReadOnlyOnce(device, path, markAlreadyLeft: markLeft);
			if (last.Succeeded)
			{
				return last;
			}

			// Sticky: once any attempt leaves the mark, later failures still report it.
			markLeft |= last.MarkLeft;

			if (_stopped)
			{
				return markLeft ? last with { MarkLeft = true } : Stopped();
			}

			if (attempt < MaxAttempts)
			{
				Thread.Sleep(_retryDelay * attempt);
			}
		}

		return markLeft ? last with { MarkLeft = true } : last;
	}

	/// <summary>
	/// Один проход метки: сначала атрибут диска, затем размонтирование томов,
	/// чтобы они смонтировались заново уже только на чтение. Если атрибут не
	/// встал, учёт снимается, пока метку не оставила прежняя попытка.
	/// </summary>
	private EnforcementOutcome SetReadOnlyOnce(DeviceInfo device, string path, bool markAlreadyLeft)
	{
		// Recorded before the attribute is written, so the disk is already tracked at the moment
		// the mark can appear.
		_readOnlyDisks.Add(device.InstanceId, null);

		EnforcementOutcome outcome = _setReadOnly(path);
		if (!outcome.Succeeded)
		{
			if (!markAlreadyLeft)
			{
				// Dropped only if no earlier attempt left the mark; otherwise the leftover mark
				// stays tracked.
				_readOnlyDisks.Remove(device.InstanceId);
			}

			return outcome;
		}

		DismountReport dismounted = _dismount(device.Volumes);
		if (dismounted.Dismounted < dismounted.Requested)
		{
			// The attribute is now on the disk, so the failure carries markLeft for the caller.
			return EnforcementOutcome.Failed(
				"атрибут установлен, но том остался смонтированным на запись: " + dismounted.LastError,
				markLeft: true);
		}

		return EnforcementOutcome.Ok;
	}

	private static EnforcementOutcome Stopped()
		=> EnforcementOutcome.Failed(
			"служба останавливается: применение прервано");

	private EnforcementOutcome NotApplicable(DeviceInfo device, DeviceAction action)
	{
		_logger.LogError(
			"Применение вызвано для действия {Action} устройства {InstanceId}, хотя оно не требует действий",
			action, device.InstanceId);
		// Reached for any action other than ReadOnly and Block.
		return EnforcementOutcome.Failed($"действие {action} не требует применения");
	}
}
