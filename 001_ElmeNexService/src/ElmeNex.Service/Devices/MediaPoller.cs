using System.Collections.Concurrent;

using ElmeNex.Core.Devices;

using Microsoft.Extensions.Logging;

namespace ElmeNex.Service.Devices;

/// <summary>
/// Опрашивает носители уже зарегистрированных устройств.
/// </summary>
/// <remarks>
/// Часть накопителей, у которых вынули носитель, не присылает никакого
/// сообщения, так что смену носителя у них видно лишь перечитыванием свойств.
///
/// Опрос ведут только для устройств, у которых носителя уже не было: поллить
/// все флешки постоянно незачем. Таймер живёт только пока есть что наблюдать,
/// так что простаивающая служба опроса не делает вовсе.
/// </remarks>
public sealed class MediaPoller : IDisposable
{
	private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);

	private readonly IDeviceReader _reader;
	private readonly ILogger _logger;
	private readonly TimeSpan _interval;

	// Замок сводит запуск, остановку и освобождение таймера в один шаг.
	private readonly object _gate = new();

	// Значение — последнее известное наличие носителя.
	private readonly ConcurrentDictionary<string, bool> _watched =
		new(StringComparer.OrdinalIgnoreCase);

	private Timer? _timer;
	private Action<MediaChange>? _onChange;
	private long _failures;
	private bool _disposed;
	private int _polling;

	public MediaPoller(IDeviceReader reader, ILogger logger, TimeSpan? interval = null)
	{
		_reader = reader;
		_logger = logger;
		_interval = interval ?? DefaultInterval;
	}

	/// <summary>Сколько устройств опрашивают сейчас.</summary>
	public int WatchedCount => _watched.Count;

	/// <summary>Сколько чтений провалилось.</summary>
	public long FailureCount => Interlocked.Read(ref _failures);

	/// <summary>Задаётся отдельно от конструктора: до этого обработчик попросту ещё не создан.</summary>
	public void Start(Action<MediaChange> onChange) => _onChange = onChange;

	/// <summary>
	/// Берёт устройство под опрос, если носителя нет; устройство с носителем
	/// обновляется, лишь если оно уже под опросом.
	/// </summary>
	public void Watch(string instanceId, bool hasMedia)
	{
		if (!hasMedia)
		{
			_watched[instanceId] = false;
		}
		else if (_watched.ContainsKey(instanceId))
		{
			// Устройство уже под опросом: запоминаем, что носитель вставлен.
			_watched[instanceId] = true;
		}

		UpdateTimer();
	}

	public void Forget(string instanceId)
	{
		_watched.TryRemove(instanceId, out _);
		UpdateTimer();
	}

	/// <summary>
	/// Один проход опроса; повторный вход пропускается, пока идёт предыдущий.
	/// </summary>
	public void PollOnce()
	{
		// Exchange returns the previous flag, so a timer tick that lands while a slow pass is
		// still running is skipped instead of overlapping it.
		if (Interlocked.Exchange(ref _polling, 1) == 1)
		{
			return;
		}

		try
		{
			// A snapshot lets Watch and Forget change the dictionary mid-pass; each entry carries
			// the value it had when the pass began.
			foreach (KeyValuePair<string, bool> watched in _watched.ToArray())
			{
				PollOne(watched.Key, watched.Value);
			}
		}
		finally
		{
			// Reset in finally so that a throwing change handler cannot leave polling switched off
			// for good.
			Volatile.Write(ref _polling, 0);
		}
	}

	private void PollOne(string instanceId, bool hadMedia)
	{
		bool hasMedia;
		try
		{
			RawDeviceProperties? props = _reader.TryReadDisk(instanceId);

			// Диск не найден: смену носителя сообщать не о чем.
			if (props is null)
			{
				return;
			}

			hasMedia = props.HasMedia;
		}
		catch (Exception ex)
		{
			Interlocked.Increment(ref _failures);
			_logger.LogError(ex, "Ошибка опроса носителя устройства {InstanceId}", instanceId);
			return;
		}

		// Забытое за время прохода устройство обратно под опрос не берётся.
		if (hasMedia == hadMedia || !_watched.TryUpdate(instanceId, hasMedia, hadMedia))
		{
			return;
		}

		_onChange?.Invoke(new MediaChange(instanceId, hasMedia));
	}

	private void UpdateTimer()
	{
		lock (_gate)
		{
			if (_disposed)
			{
				return;
			}

			if (_watched.IsEmpty)
			{
				// The timer is parked, not disposed, so the next Watch reuses it.
				_timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				return;
			}

			// Due time and period are both the interval: with the default, the first poll comes 2
			// s after any Watch or Forget, then every 2 s.
			_timer ??= new Timer(_ => PollOnce());
			_timer.Change(_interval, _interval);
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			// Set under the lock so that an UpdateTimer running concurrently cannot create a new
			// timer after disposal.
			_disposed = true;
			_timer?.Dispose();
			_timer = null;
		}

		// An in-flight pass then fails TryUpdate for cleared entries and reports nothing for them.
		_watched.Clear();
	}
}
