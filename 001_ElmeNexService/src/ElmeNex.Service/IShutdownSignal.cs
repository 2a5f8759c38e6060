namespace ElmeNex.Service;

/// <summary>
/// Знает, выключается ли машина: при выключении отключения узлов и ограничения установки оставляются.
/// </summary>
public interface IShutdownSignal
{
    bool IsMachineShuttingDown { get; }
}
