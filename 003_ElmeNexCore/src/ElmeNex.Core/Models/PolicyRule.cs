using System;

namespace ElmeNex.Core.Models;

/// <summary>One row of the server policy, ordered more-specific-first (see RuleEngine).</summary>
public sealed record PolicyRule(
    string Id,                 // UUID
    RuleMatch Match,
    DeviceAction Action,
    string? Note = null,
    string? Owner = null,
    DateTimeOffset? AddedUtc = null);
