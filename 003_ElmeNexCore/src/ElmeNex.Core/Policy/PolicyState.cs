namespace ElmeNex.Core.Policy;

/// <summary>
/// Where the access rights policy currently comes from.
/// </summary>
public enum PolicyState
{
    /// <summary>
    /// Device policy loaded from the group policy share.
    /// </summary>
    FromShare,

    /// <summary>
    /// Device policy loaded from the local cache last good one, since the network policy is temporarily unavailable.
    /// </summary>
    FromCache,

    /// <summary>
    /// Use the default policy: first start, there is no cache yet.
    /// </summary>
    Fallback,
}
