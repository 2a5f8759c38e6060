/*
 * Runs a hosted service loop that enforces device policy and undoes the service's own device
 * changes when it stops. The constructor prepares the data directory and the persisted stores.
 * ExecuteAsync loads the policy, re-enables or keeps previously disabled nodes, syncs strict mode,
 * and starts the agent channel, media poller, device handler and watcher. It then scans attached
 * devices and ticks through retries, policy polls, maintenance, update checks and installs. On
 * stop it drains these components in order. Unless the machine is shutting down, it re-enables
 * nodes and clears strict mode. Shared fields such as _policyState, _keptDisabled and the update
 * fields carry state between the loop, the restore helpers and the background install task.
 */
using ElmeNex.Core.Agent;
using ElmeNex.Core.Journal;
using ElmeNex.Core.Logs;
using ElmeNex.Core.Models;
using ElmeNex.Core.Policy;
using ElmeNex.Core.Updates;
using ElmeNex.Service.Agent;
using ElmeNex.Service.Devices;
using ElmeNex.Service.Enforcement;
using ElmeNex.Service.Interop;
using ElmeNex.Service.Strict;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElmeNex.Service;

/// <summary>
/// Обёртка хоста: собирает зависимости, прогоняет обслуживание и при остановке
/// возвращает всё в исходное состояние.
/// </summary>
public sealed class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly ServiceOptions _options;

    /// <summary>
    /// Optional; when it is null the stop path treats the stop as not a machine shutdown, so
    /// disabled nodes are re-enabled and strict mode is cleared.
    /// </summary>
    private readonly IShutdownSignal? _shutdown;
    /// <summary>
    /// Read once and stamped into every journal event written by Write, and also given to the log
    /// shipper.
    /// </summary>
    private readonly string _computerName = Environment.MachineName;
    private readonly PolicyStore _policyStore;
    private readonly JournalWriter _journal;
    private readonly LogShipper _shipper;
    /// <summary>
    /// Persisted list of device nodes; it is handed to the enforcer and the device handler, and
    /// read and pruned here at start, on policy changes and at stop.
    /// </summary>
    private readonly InstanceIdStore _disabledNodes;
    /// <summary>
    /// Persisted list of disks marked read-only; RestoreReadOnlyDisks clears the mark on each entry
    /// and removes the entries it has dealt with.
    /// </summary>
    private readonly InstanceIdStore _readOnlyDisks;
    private readonly StrictModeManager _strictMode;
    private readonly WorkerDependencies _deps;
    /// <summary>
    /// Starts at Fallback, so SyncStrictMode does nothing and StillBlocked keeps every node until a
    /// reload reports a real state.
    /// </summary>
    private PolicyState _policyState = PolicyState.Fallback;
    /// <summary>
    /// Instance ids that the last RestoreDisabledNodes left disabled because the policy still
    /// blocks them; passed to ScanBlocked at startup.
    /// </summary>
    private IReadOnlyList<string> _keptDisabled = Array.Empty<string>();
    /// <summary>
    /// Starts at FromShare so that a first reload in another state is journaled once. For example,
    /// reloads returning Cache, then Cache again, journal PolicyUnavailable only on the first of
    /// the two.
    /// </summary>
    private PolicyState _lastReportedState = PolicyState.FromShare;
    /// <summary>
    /// The release version already journaled as available, so repeated checks that find the same
    /// release do not write UpdateAvailable again.
    /// </summary>
    private ProductVersion? _reportedUpdate;
    /// <summary>
    /// Set on the loop thread and reset inside InstallAsync, which runs on the thread pool; hence
    /// volatile.
    /// </summary>
    private volatile bool _installStarted;
    /// <summary>
    /// Release found by the last successful check; a later successful check that finds nothing
    /// available clears it.
    /// </summary>
    private ReleaseManifest? _pendingUpdate;
    /// <summary>
    /// Earliest moment a new install may start after a failure; FailInstall sets it.
    /// </summary>
    private DateTimeOffset? _installRetryAt;
    /// <summary>
    /// Background install task; the stop path waits for it with a timeout.
    /// </summary>
    private Task? _install;
    /// <summary>
    /// This field and the next three are created only inside ExecuteAsync, so ReportCounters and
    /// the stop path reach them through null checks.
    /// </summary>
    private IDeviceWatcher? _watcher;
    private DeviceEventHandler? _handler;
    private AgentChannelServer? _agentChannel;
    private MediaPoller? _media;
    /// <summary>
    /// These counters keep the values last logged by ReportCounters, so a warning is logged only
    /// when a count has changed since then.
    /// </summary>
    private long _lastReportedDrops;
    private long _lastReportedWriteFailures;
    private long _lastReportedCallbackErrors;
    private long _lastReportedNotifications;
    private long _lastReportedLostDisks;
    private long _lastReportedAgentDrops;
    private long _lastReportedMediaFailures;

    /// <summary>
    /// Uses the production dependency set; the internal constructor accepts any WorkerDependencies
    /// instead.
    /// </summary>
    public Worker(ILogger<Worker> logger, IOptions<ServiceOptions> options, IShutdownSignal? shutdown = null)
        : this(logger, options, shutdown, WorkerDependencies.Production(logger))
    {
    }

    internal Worker(
        ILogger<Worker> logger,
        IOptions<ServiceOptions> options,
        IShutdownSignal? shutdown,
        WorkerDependencies deps)
    {
        _logger = logger;
        _options = options.Value;
        _shutdown = shutdown;
        _deps = deps;

        // A failure to prepare the data directory is logged and not thrown, so construction still
        // creates the stores below on the configured paths.
        try
        {
            // When EnsureCreated reports a freshly created directory, the permission check is
            // skipped; otherwise any problem FindTampering returns is logged.
            if (DataDirectory.EnsureCreated(_options.DataDirectory))
            {
                _logger.LogWarning(
                    "Каталог данных создан заново: {Path}", _options.DataDirectory);
            }
            else if (DataDirectory.FindTampering(_options.DataDirectory) is { } tampering)
            {
                _logger.LogWarning(
                    "Права на данные службы не соответствуют заданным установщиком: {Problem}. Путь: {Path}",
                    tampering, _options.DataDirectory);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось создать каталог данных {Path}", _options.DataDirectory);
        }

        _policyStore = new PolicyStore(_options.PolicyPath, _options.PolicyCachePath);
        _journal = new JournalWriter(_options.LogDirectory);
        _shipper = new LogShipper(_options.LogDirectory, _computerName);
        _disabledNodes = new InstanceIdStore(_options.DisabledNodesPath, logger);
        _readOnlyDisks = new InstanceIdStore(_options.ReadOnlyDisksPath, logger);
        // The strict mode manager works on the restriction store and backup supplied by the
        // dependencies, keeping its backup at RestrictionBackupPath.
        _strictMode = new StrictModeManager(
            deps.RestrictionStore, deps.Backup, _options.RestrictionBackupPath, logger);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Revisiting is off here because the next line restores nodes with the policy honored
        // anyway, and no handler exists yet to reapply the policy.
        ReloadPolicy(revisitDisabledNodes: false);
        RestoreDisabledNodes("старт службы", honorPolicy: true);
        Write(JournalEventKind.ServiceStarted, $"Версия политики: {_policyStore.Current.Version}");
        // Runs after the reload so that _policyState already reflects whether a policy was read.
        SyncStrictMode();

        // The policy was just loaded, so the first poll and the first shipping run come one full
        // interval after start.
        var nextPolicyPoll = DateTimeOffset.Now.AddMinutes(_options.PolicyPollMinutes);
        var nextShip = DateTimeOffset.Now.AddMinutes(_options.ShipIntervalMinutes);
        // The first update check comes after the short retry interval rather than immediately at
        // start.
        var nextUpdateCheck = DateTimeOffset.Now.AddMinutes(_options.UpdateRetryMinutes);

        try
        {
            // The snapshot callback reads _handler at call time, because the handler is created
            // after the channel; until then agents receive an empty snapshot.
            _agentChannel = new AgentChannelServer(
                _logger, () => _handler?.Snapshot() ?? Array.Empty<AgentMessage>(), _deps.PipeName);
            _agentChannel.Start();

            var disks = _deps.Disks;
            _media = new MediaPoller(disks, _logger);
            _handler = new DeviceEventHandler(
                _policyStore, _journal, disks, _deps.Enforcer(_disabledNodes, _readOnlyDisks), _logger,
                agent: _agentChannel, media: _media, disabledNodes: _disabledNodes);
            // Cancelling the stopping token tells the handler to stop applying enforcement before
            // the finally block drains it.
            stoppingToken.Register(_handler.StopApplying);

            // The poller and the watcher are started only after the handler exists, because their
            // callbacks go straight to it.
            _media.Start(change => _handler.HandleMediaChange(change));

            _watcher = _deps.Watcher(
                args => _handler.HandleArrival(args),
                args => _handler.HandleRemoval(args));
            _watcher.Start();

            // The initial scans run after the watcher has started, so a device attached during the
            // scan still produces a notification.
            await _handler.ScanAttached();
            await _handler.ScanInterfaceDevices();
            _handler.ScanBlocked(_keptDisabled);
            // Disks the running handler holds read-only keep their mark; only leftover entries are
            // cleared here.
            RestoreReadOnlyDisks("старт службы", keep: _handler.HoldsReadOnly);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // On stop, the delay throws OperationCanceledException, which the filtered
                    // catch below rethrows to leave the loop.
                    await Task.Delay(_deps.Tick, stoppingToken);
                    _handler?.RetryPending();

                    if (DateTimeOffset.Now >= nextPolicyPoll)
                    {
                        ReloadPolicy();
                        SyncStrictMode();
                        nextPolicyPoll = DateTimeOffset.Now.AddMinutes(_options.PolicyPollMinutes);
                    }

                    if (DateTimeOffset.Now >= nextShip)
                    {
                        RunMaintenance();
                        nextShip = DateTimeOffset.Now.AddMinutes(_options.ShipIntervalMinutes);
                    }

                    // Запуск установки проверяется каждый тик: окно установки и пауза
                    // после неудачи проверяются внутри.
                    StartUpdateInstallIfDue(stoppingToken);
                    // A successful check schedules the next one UpdateCheckHours later, and a
                    // failed or disallowed one UpdateRetryMinutes later. For example, with 24
                    // hours and 30 minutes, a failed check is retried after half an hour.
                    if (DateTimeOffset.Now >= nextUpdateCheck)
                    {
                        var ok = await CheckForUpdate(stoppingToken);
                        nextUpdateCheck = ok
                            ? DateTimeOffset.Now.AddHours(_options.UpdateCheckHours)
                            : DateTimeOffset.Now.AddMinutes(_options.UpdateRetryMinutes);
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only cancellation caused by stopping escapes the loop; any other exception
                    // is logged and the next tick continues.
                    throw;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Необработанная ошибка в рабочем цикле службы");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // штатная остановка
        }
        finally
        {
            // The stop sequence flushes the journal first so that the stopping event is written
            // even if a later step fails.
            Write(JournalEventKind.ServiceStopping);
            await _journal.FlushAsync();
            // The event sources are disposed before the handler drains, so no new arrivals or
            // media changes reach it while it finishes queued work.
            _watcher?.Dispose();
            _media?.Dispose();
            if (_handler is { } handler)
            {
                // The handler gets up to 12 seconds to finish its pending work before the service
                // restores device state.
                await handler.DrainAsync(TimeSpan.FromSeconds(12));
            }
            // Waits briefly for an install in progress; its own cancellation came through the
            // stopping token passed to Task.Run.
            await AwaitInstallAsync();
            if (_agentChannel is not null)
            {
                await _agentChannel.DisposeAsync();
            }

            // При выключении машины отключения узлов и ограничения установки оставляются.
            if (_shutdown?.IsMachineShuttingDown ?? false)
            {
                _logger.LogWarning("Выключение машины: отключения узлов оставлены, носители останутся запрещёнными");
            }
            else
            {
                RestoreDisabledNodes("остановка службы");
            }

            if (_shutdown?.IsMachineShuttingDown ?? false)
            {
                _logger.LogWarning("Выключение машины: ограничения установки устройств оставлены");
            }
            else
            {
                ClearStrictMode();
            }

            // Read-only marks are cleared on every stop, including machine shutdown, and without a
            // keep filter because the handler has been drained.
            RestoreReadOnlyDisks("остановка службы");
            // A second flush runs before disposal, after the restore steps.
            await _journal.FlushAsync();
            await _journal.DisposeAsync();
        }
    }

    /// <summary>
    /// Приводит ветку ограничений в соответствие с политикой. При остановке службы та же
    /// политика с выключенным строгим режимом снимает ограничения, поэтому
    /// отдельный выход не нужен. При выключении машины ограничения остаются сознательно.
    /// </summary>
    private void SyncStrictMode()
    {
        // Политика не прочитана и кэша нет: устанавливать ограничения на собственных
        // умолчаниях нельзя.
        if (_policyState == PolicyState.Fallback)
        {
            return;
        }
        try
        {
            // The device summary is built from journal events between RetentionDays back and
            // today. For example, with 7 days it reads from seven days ago to today.
            var today = DateOnly.FromDateTime(DateTime.Now);
            var cutoff = today.AddDays(-_policyStore.Current.Log.RetentionDays);
            var events = JournalReader.ReadDirectory(
                _options.LogDirectory, from: cutoff, to: today);
            var summary = DeviceSummary.Build(events);

            var outcome = _strictMode.Sync(_policyStore.Current, summary);
            // A conflict is journaled only when the manager reports it as new, so the same foreign
            // values are not written on every poll.
            if (outcome.IsNewConflict)
            {
                Write(JournalEventKind.StrictModeConflict,
                    "Чужие значения в ветке ограничений: " + string.Join(", ", outcome.Conflicts));
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось согласовать ветку ограничений");
        }
    }

    /// <summary>
    /// Unlike SyncStrictMode, this does not check _policyState. It syncs a copy of the current
    /// policy with StrictMode off and an empty summary.
    /// </summary>
    private void ClearStrictMode()
    {
        try
        {
            var document = _policyStore.Current with { StrictMode = false };
            _strictMode.Sync(document, Array.Empty<DeviceSummaryRow>());
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось снять ограничения установки устройств");
        }
    }

    /// <summary>
    /// Runs on the shipping schedule: it ships logs, then purges journal files older than the
    /// policy's retention, then logs any changed counters.
    /// </summary>
    private void RunMaintenance()
    {
        ShipLogs();

        try
        {
            _journal.PurgeOld(_policyStore.Current.Log.RetentionDays);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось удалить устаревшие файлы журнала");
        }

        ReportCounters();
    }

    /// <summary>
    /// Снимает отключения с узлов из списка; успешно включённые и исчезнувшие узлы
    /// из списка удаляются.
    ///
    /// Со <c>stoppingToken</c> не связан: при штатной остановке прерывать включение нельзя —
    /// устройство осталось бы отключённым.
    ///
    /// При <paramref name="honorPolicy"/> узлы, которые политика и сейчас велит отключать,
    /// остаются отключёнными.
    /// </summary>
    private void RestoreDisabledNodes(string reason, bool honorPolicy = false)
    {
        IReadOnlyList<DisabledNode> entries;
        try
        {
            // If the list cannot be read, the method returns without touching _keptDisabled.
            entries = _disabledNodes.ReadEntries();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось прочитать список отключённых узлов");
            return;
        }

        // An empty list also returns early, leaving _keptDisabled from the previous call
        // unchanged.
        if (entries.Count == 0)
        {
            return;
        }

        var restored = 0;
        var kept = new List<string>();
        foreach (var (instanceId, deviceClass) in entries)
        {
            // Policy is honored only at start and on policy changes; the stop path passes no flag
            // and re-enables every node.
            if (honorPolicy && StillBlocked(instanceId, deviceClass))
            {
                kept.Add(instanceId);
                continue;
            }

            var result = _deps.EnableNode(instanceId);
            // A node that no longer exists counts as restored and is dropped from the list. A node
            // that fails to enable stays listed for the next attempt.
            if (result.Succeeded || result.Missing)
            {
                _disabledNodes.Remove(instanceId);
                restored++;
            }
            else
            {
                _logger.LogError(
                    "Не удалось снять отключение с узла {InstanceId}: код {Code}. Носитель останется "
                    + "недоступным, попытка повторится при следующем старте службы",
                    instanceId, result.Code);
            }
        }

        // Only nodes kept by policy land here; nodes that failed to enable are not included.
        _keptDisabled = kept;
        // Total counts only the entries that were tried. For example, 5 entries with 2 kept, 2
        // enabled and 1 failure log 2 of 3 restored and 2 kept.
        _logger.LogWarning(
            "Снято отключений с узлов устройств ({Reason}): {Restored} из {Total}; оставлено запрещёнными "
            + "по политике: {Kept}",
            reason, restored, entries.Count - kept.Count, kept.Count);
    }

    /// <summary>
    /// Велит ли текущая политика держать этот узел отключённым: с учётом класса,
    /// USB-предка и USB-интерфейсов устройства.
    /// </summary>
    private bool StillBlocked(string instanceId, DeviceClass? deviceClass)
    {
        // Политика не прочитана: оставляем все отключения.
        if (_policyState == PolicyState.Fallback)
        {
            // With no policy read, every listed node counts as blocked, so nothing is re-enabled
            // at start.
            return true;
        }
        // The decision also takes the node's USB ancestor and USB interfaces, which are looked up
        // through the dependencies on each call.
        return RestoreDecision.StillBlocked(
            instanceId, deviceClass, _deps.FindUsbAncestor(instanceId),
            _deps.ReadUsbInterfaces(instanceId), _policyStore.Current);
    }

    /// <summary>
    /// Снимает «только чтение» со всех дисков из списка; записи о дисках, которых уже нет,
    /// удаляются.
    /// </summary>
    private void RestoreReadOnlyDisks(string reason, Func<string, bool>? keep = null)
    {
        IReadOnlyList<string> entries;
        try
        {
            entries = _readOnlyDisks.ReadAll();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось прочитать список дисков, помеченных только для чтения");
            return;
        }

        if (entries.Count == 0)
        {
            return;
        }

        var disks = _deps.Disks;
        var restored = 0;
        // Each entry ends in one of four ways: skipped through keep, skipped while its node is
        // disabled, removed as gone, or cleared and removed; a failed clear keeps the entry.
        foreach (var entry in entries)
        {
            // Диск, который удерживает работающий обработчик, не трогаем.
            if (keep is not null && keep(entry))
            {
                continue;
            }

            // An empty path means either that the service has disabled the disk's node or that the
            // disk no longer exists; the list of disabled nodes decides which.
            var path = disks.TryReadPhysicalDrivePath(entry);
            if (string.IsNullOrWhiteSpace(path))
            {
                // Узел диска отключён службой: метка на диске осталась, запись ждёт его включения.
                if (_disabledNodes.ReadAll().Contains(entry, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Физического диска по этой записи нет: запись удаляется.
                _readOnlyDisks.Remove(entry);
                restored++;
                continue;
            }
            // Clearing the mark needs the physical drive path read just above, not the instance
            // id.
            var result = _deps.ClearReadOnly(path);
            if (result.Succeeded)
            {
                // Смонтированные тома размонтируются, чтобы снятие метки вступило в силу.
                var report = _deps.Dismount(disks.ReadVolumes(entry));
                if (report.Dismounted < report.Requested)
                {
                    _logger.LogWarning(
                        "Метка снята с {InstanceId}, но перемонтировано томов {Done} из {Total}: {Error}. "
                        + "Запись станет доступна после переподключения носителя",
                        entry, report.Dismounted, report.Requested, report.LastError);
                }

                _readOnlyDisks.Remove(entry);
                restored++;
            }
            else
            {
                _logger.LogError(
                    "Не удалось снять метку «только чтение» с {InstanceId}: {Error}. Запись останется "
                    + "доступной только после переподключения носителя",
                    entry, result.Error);
            }
        }

        // Total is the whole list, so entries skipped through keep or left for disabled nodes
        // lower the ratio without being failures.
        _logger.LogWarning(
            "Снято меток «только чтение» ({Reason}): {Restored} из {Total}", reason, restored, entries.Count);
    }

    private void ReloadPolicy(bool revisitDisabledNodes = true)
    {
        PolicyReloadResult result;
        try
        {
            // When the reload throws, _policyState and _lastReportedState keep their previous
            // values.
            result = _policyStore.Reload();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Не удалось перечитать политику");
            return;
        }

        // A reload from the share is journaled only when it reports a change, not on every poll.
        if (result.State == PolicyState.FromShare && result.Changed)
        {
            Write(JournalEventKind.PolicyReloaded, $"Версия {_policyStore.Current.Version}");
        }

        // An unavailable state is journaled on a transition into it or between two such states,
        // not again while it stays the same.
        if (result.State != PolicyState.FromShare && result.State != _lastReportedState)
        {
            Write(JournalEventKind.PolicyUnavailable, result.Error);
            _logger.LogWarning("Политика недоступна: {Error}", result.Error);
        }
        _lastReportedState = result.State;
        _policyState = result.State;

        // При смене политики отключённые узлы пересматриваются.
        if (revisitDisabledNodes && RestoreDecision.ShouldRevisit(result))
        {
            // With a handler, the restore runs through ReapplyPolicy as a callback; without one,
            // it runs directly.
            if (_handler is { } handler)
            {
                handler.ReapplyPolicy(() => RestoreDisabledNodes("политика изменилась", honorPolicy: true));
            }
            else
            {
                RestoreDisabledNodes("политика изменилась", honorPolicy: true);
            }
        }
    }

    private void ReportCounters()
    {
        // Each counter covers the time since start and is logged only when it differs from the
        // value last logged. A component that is not yet created counts as zero.
        var drops = _journal.DroppedCount;
        if (drops != _lastReportedDrops)
        {
            _logger.LogWarning("Очередь журнала переполнялась, потеряно событий с момента запуска: {Dropped}", drops);
            _lastReportedDrops = drops;
        }

        var failures = _journal.WriteFailureCount;
        if (failures != _lastReportedWriteFailures)
        {
            _logger.LogWarning(
                "Отказы записи журнала на диск с момента запуска: {WriteFailures}, "
                + "последняя ошибка: {LastWriteError}",
                failures, _journal.LastWriteError);
            _lastReportedWriteFailures = failures;
        }

        var notifications = _watcher?.NotificationCount ?? 0;
        if (notifications != _lastReportedNotifications)
        {
            _logger.LogWarning("Уведомлений PnP получено с момента запуска: {Notifications}", notifications);
            _lastReportedNotifications = notifications;
        }

        var callbackErrors = _watcher?.CallbackErrorCount ?? 0;
        if (callbackErrors != _lastReportedCallbackErrors)
        {
            _logger.LogWarning("Ошибки в обратном вызове PnP-уведомлений с момента запуска: {CallbackErrors}",
                callbackErrors);
            _lastReportedCallbackErrors = callbackErrors;
        }

        var agentDrops = _agentChannel?.DroppedCount ?? 0;
        if (agentDrops != _lastReportedAgentDrops)
        {
            _logger.LogWarning(
                "Уведомлений агенту потеряно из-за переполнения очереди с момента запуска: {AgentDrops}",
                agentDrops);
            _lastReportedAgentDrops = agentDrops;
        }

        var mediaFailures = _media?.FailureCount ?? 0;
        if (mediaFailures != _lastReportedMediaFailures)
        {
            _logger.LogWarning("Отказы опроса носителя с момента запуска: {MediaFailures}", mediaFailures);
            _lastReportedMediaFailures = mediaFailures;
        }

        var lostDisks = _handler?.LostDiskNotificationCount ?? 0;
        if (lostDisks != _lastReportedLostDisks)
        {
            _logger.LogWarning(
                "Подключений диска, о которых WMI не отдал сведений, с момента запуска: {LostDisks}",
                lostDisks);
            _lastReportedLostDisks = lostDisks;
        }
    }

    /// <summary>
    /// Проверка обновлений по расписанию. Найденный новый выпуск запоминается для установки
    /// в окне, разрешённом политикой.
    /// </summary>
    /// <returns><c>true</c>, если проверка прошла успешно.</returns>
    private async Task<bool> CheckForUpdate(CancellationToken ct)
    {
        // Returning false when updates are disallowed makes the loop use the short retry interval
        // for the next check.
        if (!UpdatesAllowed)
        {
            return false;
        }

        UpdateCheckResult check;
        try
        {
            check = await _deps.CheckUpdates(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Проверка обновлений не удалась");
            return false;
        }

        if (check.Outcome == UpdateOutcome.Failed)
        {
            _logger.LogWarning("Проверка обновлений не удалась: {Error}", check.Error);
            return false;
        }

        if (check.Release is { } release && check.IsAvailable)
        {
            // UpdateAvailable is journaled once per version; the text names the policy's install
            // window, or says that installation is manual when there is none.
            if (_reportedUpdate != release.Version)
            {
                Write(JournalEventKind.UpdateAvailable,
                    $"На сайте выпуск {release.Version}, установлена более старая версия. "
                    + (_policyStore.Current.InstallUpdates is { } window
                        ? $"Политика разрешает ставить обновления в {window}."
                        : "Обновление ставится вручную: окно администратора, «Справка» – «Обновления»."));
                _reportedUpdate = release.Version;
            }
            // The pending release is replaced on every successful check, so
            // StartUpdateInstallIfDue always uses the latest one found.
            _pendingUpdate = release;
        }
        else
        {
            _pendingUpdate = null;
        }
        return true;
    }

    /// <summary>
    /// Update checks and installs need both the service option and the current policy to allow
    /// updates.
    /// </summary>
    private bool UpdatesAllowed => _options.CheckUpdates && _policyStore.Current.CheckUpdates;

    private void StartUpdateInstallIfDue(CancellationToken ct)
    {
        // Установка идёт в отдельной задаче: скачивание и работа установщика занимают
        // время, а распознавание устройств и периодические задачи вставать не должны.
        // Флаг ставится сразу при запуске, чтобы следующий тик не запустил установку повторно.
        if (_installStarted || _install is { IsCompleted: false } || _pendingUpdate is not { } release)
        {
            return;
        }
        // After a failure, installs wait until the pause set by FailInstall has passed.
        if (_installRetryAt is { } retryAt && DateTimeOffset.Now < retryAt)
        {
            return;
        }
        // The current time must fall inside the policy's install window; a policy with no window
        // never installs automatically.
        if (!UpdatesAllowed || _policyStore.Current.InstallUpdates is not { } window
            || !window.Contains(DateTimeOffset.Now))
        {
            return;
        }
        // The flag is set before the task starts, so the next tick sees it even if the task has
        // not yet run.
        _installStarted = true;
        _install = Task.Run(() => InstallAsync(release, window, ct), ct);
    }

    /// <summary>
    /// Runs on the thread pool. Failures go through FailInstall, which sets a pause. A policy
    /// change or cancellation only resets the flag, and after a successful installer run the flag
    /// stays set, so no further install starts in this run.
    /// </summary>
    private async Task InstallAsync(ReleaseManifest release, InstallWindow window, CancellationToken ct)
    {
        try
        {
            var download = await _deps.DownloadUpdate(release, ct);
            if (download.Error is not null)
            {
                FailInstall(download.Error);
                return;
            }

            // За время скачивания политику могли сменить.
            if (!UpdatesAllowed || _policyStore.Current.InstallUpdates is not { } current
                || !current.Contains(DateTimeOffset.Now))
            {
                _logger.LogWarning(
                    "Пакет скачан, но ставить его сейчас политика не разрешает (окно {Window}): установка отложена",
                    window);
                _installStarted = false;
                return;
            }

            // This is the last cancellation point before the installer runs.
            ct.ThrowIfCancellationRequested();
            Write(JournalEventKind.UpdateInstalling,
                $"Ставится версия {release.Version}: политика разрешает установку в {window}. "
                + "Запреты сняты до конца установки.");

            var error = await _deps.RunInstaller(download.Path, release, ct);
            if (error is not null)
            {
                FailInstall(error);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _installStarted = false;
        }
        catch (Exception exception)
        {
            FailInstall(exception.Message);
        }
    }

    /// <summary>
    /// Ждёт задачу установки не дольше 5 с, чтобы не задерживать остановку службы.
    /// </summary>
    private async Task AwaitInstallAsync()
    {
        if (_install is not { } task)
        {
            return;
        }
        try
        {
            // The wait returns when the task finishes; an exception from the task surfaces here
            // and is only logged.
            await task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Задача обновления не завершилась за 5 с после отмены — уходим без неё");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Задача установки обновления завершилась ошибкой");
        }
    }

    /// <summary>
    /// For example, with a one-hour delay, a failure means no new install starts for an hour, even
    /// inside the window.
    /// </summary>
    private void FailInstall(string error)
    {
        // Пауза вместо повтора на следующем же тике: иначе получалась бы горячая петля закачки.
        _installRetryAt = DateTimeOffset.Now + _deps.InstallRetryDelay;
        _logger.LogWarning("Не удалось поставить обновление: {Error}", error);
        Write(JournalEventKind.UpdateInstallFailed, error);
        _installStarted = false;
    }

    private void ShipLogs()
    {
        // Logs go to the share path named in the current policy; a failed ship is only logged.
        var result = _shipper.Ship(_policyStore.Current.Log.SharePath);
        if (result.Error is not null)
        {
            _logger.LogWarning("Не удалось выгрузить журнал: {Error}", result.Error);
        }
    }

    /// <summary>
    /// Events are queued, not written at once; each event carries the policy version current at the
    /// moment it is queued.
    /// </summary>
    private void Write(string kind, string? message = null)
    {
        _journal.Enqueue(new JournalEvent
        {
            Ts = DateTimeOffset.Now,
            Event = kind,
            Computer = _computerName,
            PolicyVersion = _policyStore.Current.Version,
            Message = message,
        });
    }
}
