namespace ElmeNex.Core.Journal;

/// <summary>
/// JSONL journal entry type.
///
/// String values are a machine-readable schema.
/// </summary>
public static class JournalEventKind
{
    /// <summary>
    /// A USB device has been inserted.
    /// </summary>
    public const string Attach = "attach";

    /// <summary>
    /// The USB device has been removed.
    /// </summary>
    public const string Detach = "detach";

    /// <summary>
    /// Fatal error when applying access rights.
    /// </summary>
    public const string ApplyFailed = "apply_failed";

    /// <summary>
    /// Access rights are successfully applied.
    /// </summary>
    public const string Enforced = "enforced";

    /// <summary>
    /// The device is blocked by the rights Block.
    /// </summary>
    public const string AttachBlocked = "attach_blocked";

    /// <summary>
    /// Access restriction lifted during device removal.
    /// </summary>
    public const string RestrictionLifted = "restriction_lifted";

    /// <summary>
    /// The access rights policy has been reloaded.
    /// </summary>
    public const string PolicyReloaded = "policy_reloaded";

    /// <summary>
    /// The access rights policy could not be reloaded.
    /// </summary>
    public const string PolicyUnavailable = "policy_unavailable";

    /// <summary>
    /// The strict mode of USB control intersects with the rules of the access rights policy.
    /// </summary>
    public const string StrictModeConflict = "strict_mode_conflict";

    /// <summary>
    /// A newer version has been found on the update site.
    /// </summary>
    public const string UpdateAvailable = "update_available";

    /// <summary>
    /// The service is being updated to a new version.
    /// </summary>
    public const string UpdateInstalling = "update_installing";

    /// <summary>
    /// The update activation failed.
    /// </summary>
    public const string UpdateInstallFailed = "update_install_failed";

    /// <summary>
    /// The service has been started.
    /// </summary>
    public const string ServiceStarted = "service_started";

    /// <summary>
    /// The service is shutting down.
    /// </summary>
    public const string ServiceStopping = "service_stopping";
}
