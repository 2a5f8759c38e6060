namespace ElmeNex.Service.Interop;

/// <summary>Подписка на подключение и отключение устройств.</summary>
public interface IDeviceWatcher : IDisposable
{
    void Start();

    long NotificationCount { get; }

    long CallbackErrorCount { get; }
}
