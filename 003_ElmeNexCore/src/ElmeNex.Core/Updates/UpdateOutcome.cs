namespace ElmeNex.Core.Updates;

/// <summary>
/// Version check result.
/// </summary>
public enum UpdateOutcome
{
    /// <summary>
    /// The live version is not newer than the loaded one.
    /// </summary>
    UpToDate,

    /// <summary>
    /// There is a newer version on the update site.
    /// </summary>
    Available,

    /// <summary>
    /// The update site is not available: the check must be repeated.
    /// </summary>
    Failed,
}
