namespace ElmeNex.Core.Policy;

/// <summary>
/// The result of attempting to change the policy on the share. `Conflict` means that the share already contains a policy
/// newer than the one the editor was working on: the save is rejected rather than overwriting it.
/// </summary>
/// <param name="Saved">Whether the new version has been written.</param>
/// <param name="CurrentVersion">Active version on the share (after saving or on conflict).</param>
/// <param name="Error">The reason for the refusal, if there is one.</param>
/// <param name="Conflict">True, if someone has already saved a newer policy.</param>
public sealed record PolicySaveResult(
    bool Saved,
    int? CurrentVersion,
    string? Error,
    bool Conflict = false);
