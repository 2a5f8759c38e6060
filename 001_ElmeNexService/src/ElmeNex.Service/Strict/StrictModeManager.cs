/*
 * Reconciles the device-installation restriction branch with a plan built from the policy and the
 * seen devices, and reports the result as a StrictModeOutcome. Sync checks whether a backup
 * exists, then works out whether the values under the service's managed names are its own, by
 * comparing the branch with a persisted record of the last state it wrote. From that it applies,
 * clears, leaves the branch alone or reports a conflict. Two fields carry over between calls: one
 * suppresses repeated conflict warnings, and the other holds a record write that failed so the
 * next Sync can retry it.
 */
using ElmeNex.Core.Journal;
using ElmeNex.Core.Models;
using ElmeNex.Core.Strict;
using Microsoft.Extensions.Logging;

namespace ElmeNex.Service.Strict;

/// <summary>
/// Applied means the desired restrictions are in force, Cleared means the branch was just emptied,
/// and IsNewConflict is true only on the first of consecutive conflicting syncs.
/// </summary>
public sealed record StrictModeOutcome(
    bool Applied, bool Cleared, IReadOnlyList<string> Conflicts, bool IsNewConflict, string? Error)
{
    public static readonly StrictModeOutcome Nothing = new(false, false, Array.Empty<string>(), false, null);
}

public sealed class StrictModeManager
{
    private readonly IRestrictionStore _store;
    private readonly RegistryBackup _backup;
    /// <summary>
    /// The persisted last-written state is what separates the service's own values from someone
    /// else's under the same names.
    /// </summary>
    private readonly AppliedRestrictionRecord _applied;
    private readonly string _backupDirectory;
    private readonly ILogger _logger;
    private bool _conflictReported;
    private RestrictionState? _unrecorded;

    public StrictModeManager(
        IRestrictionStore store, RegistryBackup backup, string backupDirectory, ILogger logger)
    {
        _store = store;
        _backup = backup;
        _applied = new AppliedRestrictionRecord(backupDirectory);
        _backupDirectory = backupDirectory;
        _logger = logger;
    }

    public StrictModeOutcome Sync(PolicyDocument policy, IReadOnlyList<DeviceSummaryRow> seen)
    {
        try
        {
            // Retrying first lets OwnershipOf below read the state that was actually written last
            // time.
            RetryRecord();
            var branch = _store.Read();
            var desired = RestrictionPlan.Build(policy, seen);

            // Without a backup the service is treated as never having touched the branch, so any
            // existing value counts as occupied.
            if (_backup.Find(_backupDirectory) is null) return FirstTouch(branch, desired);
            var ownership = OwnershipOf(branch);
            if (ownership == Ownership.Foreign) return Conflict(Occupied(branch));
            // Disabling proceeds even when ownership is uncertain, but enabling over uncertain
            // values is refused just below.
            if (!desired.Enabled) return Lift(branch, ownership == Ownership.Uncertain);
            if (ownership == Ownership.Uncertain) return Conflict(Occupied(branch));

            var foreign = RestrictionAudit.FindForeign(branch.Names, _store.ManagedValueNames);
            if (foreign.Count > 0) return Conflict(foreign);

            _conflictReported = false;
            // If the branch already matches, nothing is written and the outcome still reports
            // Applied.
            if (desired.Matches(branch.State)) return new StrictModeOutcome(true, false, Array.Empty<string>(), false, null);
            return ApplyWithBackup(desired);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка превентивного слоя");
            return new StrictModeOutcome(false, false, Array.Empty<string>(), false, e.Message);
        }
    }

    private StrictModeOutcome FirstTouch(RestrictionBranch branch, RestrictionState desired)
    {
        if (branch.Names.Count > 0) return Conflict(Occupied(branch));
        _conflictReported = false;
        return desired.Enabled ? ApplyWithBackup(desired) : StrictModeOutcome.Nothing;
    }

    private StrictModeOutcome Lift(RestrictionBranch branch, bool uncertain)
    {
        if (RestrictionAudit.FindOwn(branch.Names, _store.ManagedValueNames).Count == 0)
            return StrictModeOutcome.Nothing; // значений службы нет: снимать нечего

        // The backup is taken before clearing, and if it fails the branch is left as it is.
        var saved = _backup.SaveOnce(_backupDirectory);
        if (!saved.Saved) return NoBackup(saved.Error);

        if (uncertain)
            _logger.LogWarning(
                "Содержимое ветки ограничений под именами службы не совпадает с записью о последней правке. " +
                "Снимается как своё: доменная политика вернёт своё при ближайшем обновлении, " +
                "а машина без программы накопители не вернёт");

        _store.Clear();
        // Recording Disabled means that if managed names reappear later, OwnershipOf returns
        // Foreign, for example when another writer fills the branch after a lift.
        Record(RestrictionState.Disabled);
        _logger.LogWarning("Ограничения установки устройств сняты");
        return new StrictModeOutcome(false, true, Array.Empty<string>(), false, null);
    }

    private StrictModeOutcome ApplyWithBackup(RestrictionState desired)
    {
        // If the backup fails, NoBackup returns before Apply, so the store is not written.
        var saved = _backup.SaveOnce(_backupDirectory);
        if (!saved.Saved) return NoBackup(saved.Error);

        _store.Apply(desired);
        Record(desired);
        _logger.LogWarning(
            "Ограничения установки устройств применены. Разрешено экземпляров: {Allowed}",
            desired.AllowedInstanceIds.Count);
        return new StrictModeOutcome(true, false, Array.Empty<string>(), false, null);
    }

    private Ownership OwnershipOf(RestrictionBranch branch)
    {
        if (RestrictionAudit.FindOwn(branch.Names, _store.ManagedValueNames).Count == 0)
            return Ownership.Own; // значений службы нет: ссылаться не на что

        var recorded = _applied.Read();
        if (recorded is null)
        {
            _logger.LogWarning(
                "Записи о применённых ограничениях нет, содержимое ветки под именами службы сомнительно: " +
                "не перезаписывается, снимается при выключении режима");
            return Ownership.Uncertain;
        }
        if (!recorded.Enabled) return Ownership.Foreign;
        // A record with Enabled set whose state differs from the branch means something changed
        // the values since the last write.
        return branch.State.Matches(recorded) ? Ownership.Own : Ownership.Uncertain;
    }

    private enum Ownership { Own, Foreign, Uncertain }

    private void Record(RestrictionState state)
    {
        try
        {
            _applied.Write(state);
            _unrecorded = null;
        }
        catch (Exception e)
        {
            // The failure is not rethrown; the state is kept so RetryRecord can write it on the
            // next Sync.
            _unrecorded = state;
            _logger.LogError(e, "Не удалось записать применённые ограничения");
        }
    }

    private void RetryRecord()
    {
        if (_unrecorded is { } state) Record(state);
    }

    private static IReadOnlyList<string> Occupied(RestrictionBranch branch) =>
        branch.Names.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    private StrictModeOutcome NoBackup(string error)
    {
        _logger.LogError("Ветка ограничений не тронута: не удалось снять копию ветки ограничений: {Error}", error);
        return new StrictModeOutcome(false, false, Array.Empty<string>(), false, error);
    }

    private StrictModeOutcome Conflict(IReadOnlyList<string> foreign)
    {
        // For example, three conflicting syncs in a row log once and return IsNewConflict only on
        // the first; a sync that passes the checks resets the flag.
        var first = !_conflictReported;
        _conflictReported = true;
        if (first)
            _logger.LogWarning(
                "В ветке ограничений есть чужие значения, превентивный слой не включён: {Foreign}",
                string.Join(", ", foreign));
        return new StrictModeOutcome(false, false, foreign, first, null);
    }
}
