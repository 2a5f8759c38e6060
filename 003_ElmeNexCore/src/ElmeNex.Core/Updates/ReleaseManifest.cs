namespace ElmeNex.Core.Updates;

/// <summary>
/// Результат чтения манифеста: сам манифест либо причина отказа.
/// </summary>
public sealed record ManifestReadResult(ReleaseManifest? Manifest, string? Error);
