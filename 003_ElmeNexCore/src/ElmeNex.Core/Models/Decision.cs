namespace ElmeNex.Core.Models;

/// <summary>The agent's decision for one device.</summary>
public sealed record Decision(DeviceAction Action, string? RuleId, string Reason);
