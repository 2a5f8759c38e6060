/*
 * Serves state messages to any number of agents over an outbound named pipe. Start launches the
 * accept loop, which creates a new pipe instance for each connection and gives it its own session
 * task. Each session registers a bounded queue in the shared client set, writes the current
 * snapshot, then streams whatever Publish puts in that queue. Publish never waits: it sends a
 * message to every registered queue and counts each queue that is full. DisposeAsync cancels the
 * shared token, then awaits the accept loop and every live session before releasing the token
 * source.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Threading.Channels;
using ElmeNex.Core.Agent;
using Microsoft.Extensions.Logging;

namespace ElmeNex.Service.Agent;

/// <summary>Канал уведомлений агенту в трее.</summary>
public interface IAgentChannel
{
    void Publish(AgentMessage message);
}

/// <summary>
/// Сервер именованного канала для агентов: несколько агентов сразу; только что подключившийся агент
/// сначала получает текущее состояние, затем каждое новое сообщение, по строке <see cref="AgentMessage.ToLine"/>.
/// Медленный или ушедший агент службу не держит: сверх ограниченной очереди сообщения отбрасываются и
/// считаются в <see cref="DroppedCount"/>.
/// </summary>
public sealed class AgentChannelServer : IAgentChannel, IAsyncDisposable
{
    /// <summary>
    /// Per-agent backlog: once 256 messages are unsent, the next Publish drops that message for
    /// that agent only.
    /// </summary>
    private const int QueueCapacity = 256;

    /// <summary>
    /// No byte order mark, so the first line the agent reads starts with message text.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly ILogger _logger;
    private readonly Func<IReadOnlyList<AgentMessage>> _snapshot;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Used as a concurrent set of per-session queues; the byte values are unused.
    /// </summary>
    private readonly ConcurrentDictionary<Channel<AgentMessage>, byte> _clients = new();
    /// <summary>
    /// Running sessions, kept so DisposeAsync can await them; each one removes itself when it
    /// completes.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _sessions = new();
    private Task _accept = Task.CompletedTask;
    private long _dropped;

    public AgentChannelServer(ILogger logger, Func<IReadOnlyList<AgentMessage>> snapshot, string pipeName)
    {
        _logger = logger;
        _snapshot = snapshot;
        _pipeName = pipeName;
    }

    public long DroppedCount => Interlocked.Read(ref _dropped);

    public void Start() => _accept = Task.Run(AcceptLoopAsync);

    public void Publish(AgentMessage message)
    {
        foreach (var client in _clients.Keys)
        {
            // TryWrite on a full bounded channel returns false instead of waiting, so one slow
            // agent never blocks the caller or the other agents.
            if (!client.Writer.TryWrite(message))
                Interlocked.Increment(ref _dropped);
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.Out,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (pipe is not null)
                    await pipe.DisposeAsync().ConfigureAwait(false);
                if (_stop.IsCancellationRequested)
                    return;
                _logger.LogError(ex, "Ошибка ожидания агента на канале {Pipe}", _pipeName);
                // The pause is not tied to the stop token; after it, the loop condition sees a
                // stop request.
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None).ConfigureAwait(false);
                continue;
            }

            var session = Task.Run(() => ServeAsync(pipe));
            _sessions[session] = 0;
            // The removal is attached after the add, so even a session that ends at once is
            // removed from the set.
            _ = session.ContinueWith(done => _sessions.TryRemove(done, out _), TaskScheduler.Default);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        var queue = Channel.CreateBounded<AgentMessage>(new BoundedChannelOptions(QueueCapacity)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait,
        });
        // Registered before the snapshot is read, so a message published in the meantime is queued
        // for this agent rather than missed.
        _clients[queue] = 0;
        try
        {
            await using var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true, NewLine = "\n" };
            foreach (var message in _snapshot())
                await writer.WriteLineAsync(message.ToLine().AsMemory(), _stop.Token).ConfigureAwait(false);
            await foreach (var message in queue.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
                await writer.WriteLineAsync(message.ToLine().AsMemory(), _stop.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Агент отключился или служба останавливается.
        }
        finally
        {
            _clients.TryRemove(queue, out _);
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        await _accept.ConfigureAwait(false);
        await Task.WhenAll(_sessions.Keys).ConfigureAwait(false);
        _stop.Dispose();
    }
}
