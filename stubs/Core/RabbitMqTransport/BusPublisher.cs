// Stand-in for the maker's RabbitMQ transport: an in-memory publisher keeping what was published, in order.
using System.Collections.Concurrent;

namespace Core.RabbitMqTransport;

public interface IBusPublisher<in T>
{
    Task Publish(T message);
}

public sealed class InMemoryBusPublisher<T> : IBusPublisher<T>
{
    private readonly ConcurrentQueue<T> _published = new();

    public IReadOnlyCollection<T> Published => _published;

    public Task Publish(T message)
    {
        _published.Enqueue(message);
        return Task.CompletedTask;
    }
}
