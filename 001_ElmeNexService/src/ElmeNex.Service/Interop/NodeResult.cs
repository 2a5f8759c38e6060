/*
 * Holds an operation's outcome as an immutable value: success, a missing target, or a failure
 * carrying a code and stage.
 */
namespace ElmeNex.Service.Interop;

/// <summary>
/// Исход операции над узлом дерева устройств.
/// </summary>
internal readonly record struct NodeResult(bool Succeeded, bool Missing, int Code, string? Stage = null)
{
    public static readonly NodeResult Ok = new(true, false, 0);
    /// <summary>
    /// NoDevice sets Missing with Succeeded false, so callers can tell an absent target apart from
    /// a Failed result.
    /// </summary>
    public static readonly NodeResult NoDevice = new(false, true, 0);

    /// <summary>
    /// Failed sets both flags false, so the result reads as a failure even when code is zero.
    /// </summary>
    public static NodeResult Failed(int code, string stage) => new(false, false, code, stage);
}
