namespace ElmeNex.Core.Models;

/// <summary>Local log handling: age-based rotation and copying to the share folder. File count only on the admin's special request.</summary>
public sealed record LogSettings(int RetentionDays, string? SharePath);
