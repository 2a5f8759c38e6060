/*
 * Describes one recorded device event and a filter that narrows a sequence of them. Apply keeps an
 * event only when every criterion holds, and a criterion left null or blank matches everything.
 * User and search text match case-insensitively as substrings.
 */
using ElmeNex.Core.Models;

namespace ElmeNex.Core.Journal;

public sealed class JournalEvent
{
    public required DateTimeOffset Ts { get; init; }
    public required string Event { get; init; }
    public required string Computer { get; init; }
    public string? User { get; init; }
    public DeviceInfo? Device { get; init; }
    public Decision? Decision { get; init; }
    public EnforcementMode? Mode { get; init; }
    public bool? Applied { get; init; }
    public bool? EnforcementFailed { get; init; }
    public int? PolicyVersion { get; init; }
    public string? Message { get; init; }
}

public sealed record JournalFilter(
    DeviceClass? Class = null,
    DeviceAction? Decision = null,
    string? User = null,
    string? Search = null)
{
    public IEnumerable<JournalEvent> Apply(IEnumerable<JournalEvent> events)
        => events.Where(Matches);

    private bool Matches(JournalEvent e)
        => MatchesClass(e) && MatchesDecision(e) && MatchesUser(e) && MatchesSearch(e);

    /// <summary>
    /// An event without a Device fails a set class, because the lifted comparison of null with a
    /// value is false.
    /// </summary>
    private bool MatchesClass(JournalEvent e) => Class is null || e.Device?.Class == Class;
    private bool MatchesDecision(JournalEvent e) => Decision is null || e.Decision?.Action == Decision;
    private bool MatchesUser(JournalEvent e) => string.IsNullOrWhiteSpace(User) || Contains(e.User, User);

    /// <summary>
    /// For example, search " ab1 " matches serial "XAB12" or a product name containing it.
    /// </summary>
    private bool MatchesSearch(JournalEvent e)
        => string.IsNullOrWhiteSpace(Search)
            || Contains(e.Device?.Serial, Search)
            || Contains(e.Device?.Product, Search);

    /// <summary>
    /// A null value never matches, and only the needle is trimmed.
    /// </summary>
    private static bool Contains(string? value, string needle)
        => value?.Contains(needle.Trim(), StringComparison.OrdinalIgnoreCase) == true;
}
