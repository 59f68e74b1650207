// Stand-in for the MessagePipe package, which is not served here: only the async publisher and
// subscriber interfaces (plain and keyed) that CoreLib and the program call, an in-process broker
// that delivers each publish to every current subscriber, and AddMessagePipe().
using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;

namespace MessagePipe;

public interface IAsyncPublisher<TMessage>
{
    ValueTask PublishAsync(TMessage message, CancellationToken cancellationToken = default);
}

public interface IAsyncSubscriber<TMessage>
{
    IDisposable Subscribe(Func<TMessage, CancellationToken, ValueTask> handler);
}

public interface IAsyncPublisher<TKey, TMessage> where TKey : notnull
{
    ValueTask PublishAsync(TKey key, TMessage message, CancellationToken cancellationToken = default);
}

public interface IAsyncSubscriber<TKey, TMessage> where TKey : notnull
{
    IDisposable Subscribe(TKey key, Func<TMessage, CancellationToken, ValueTask> handler);
}

/// <summary>One broker per message type: publish waits for every handler subscribed at that moment.</summary>
public sealed class AsyncMessageBroker<TMessage> : IAsyncPublisher<TMessage>, IAsyncSubscriber<TMessage>
{
    private ImmutableList<Func<TMessage, CancellationToken, ValueTask>> handlers = ImmutableList<Func<TMessage, CancellationToken, ValueTask>>.Empty;

    public ValueTask PublishAsync(TMessage message, CancellationToken cancellationToken = default)
        => Broker.InvokeAll(Volatile.Read(ref handlers), message, cancellationToken);

    public IDisposable Subscribe(Func<TMessage, CancellationToken, ValueTask> handler)
    {
        ImmutableInterlocked.Update(ref handlers, l => l.Add(handler));
        return new Subscription(() => ImmutableInterlocked.Update(ref handlers, l => l.Remove(handler)));
    }
}

/// <summary>One broker per key and message type: only subscribers of an equal key receive a publish.</summary>
public sealed class AsyncMessageBroker<TKey, TMessage> : IAsyncPublisher<TKey, TMessage>, IAsyncSubscriber<TKey, TMessage> where TKey : notnull
{
    private ImmutableDictionary<TKey, ImmutableList<Func<TMessage, CancellationToken, ValueTask>>> handlers =
        ImmutableDictionary<TKey, ImmutableList<Func<TMessage, CancellationToken, ValueTask>>>.Empty;

    public ValueTask PublishAsync(TKey key, TMessage message, CancellationToken cancellationToken = default)
        => Volatile.Read(ref handlers).TryGetValue(key, out var list)
            ? Broker.InvokeAll(list, message, cancellationToken)
            : ValueTask.CompletedTask;

    public IDisposable Subscribe(TKey key, Func<TMessage, CancellationToken, ValueTask> handler)
    {
        ImmutableInterlocked.Update(ref handlers, d => d.SetItem(key, (d.TryGetValue(key, out var l) ? l : ImmutableList<Func<TMessage, CancellationToken, ValueTask>>.Empty).Add(handler)));
        return new Subscription(() => ImmutableInterlocked.Update(ref handlers, d =>
        {
            if (!d.TryGetValue(key, out var l)) return d;
            l = l.Remove(handler);
            return l.IsEmpty ? d.Remove(key) : d.SetItem(key, l);
        }));
    }
}

internal static class Broker
{
    public static ValueTask InvokeAll<TMessage>(ImmutableList<Func<TMessage, CancellationToken, ValueTask>> list, TMessage message, CancellationToken cancellationToken)
    {
        if (list.IsEmpty) return ValueTask.CompletedTask;
        if (list.Count == 1) return list[0](message, cancellationToken);
        return new ValueTask(Task.WhenAll(list.Select(h => h(message, cancellationToken).AsTask())));
    }
}

internal sealed class Subscription(Action unsubscribe) : IDisposable
{
    private Action? unsubscribe = unsubscribe;

    public void Dispose() => Interlocked.Exchange(ref unsubscribe, null)?.Invoke();
}

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the publishers and subscribers as singletons that share one broker per message (and key) type.</summary>
    public static IServiceCollection AddMessagePipe(this IServiceCollection services)
    {
        // Only the async publishers and subscribers are registered here; MessagePipe also
        // registers its synchronous, buffered and request/response interfaces.
        services.AddSingleton(typeof(AsyncMessageBroker<>));
        services.AddSingleton(typeof(IAsyncPublisher<>), typeof(BrokerPublisher<>));
        services.AddSingleton(typeof(IAsyncSubscriber<>), typeof(BrokerSubscriber<>));
        services.AddSingleton(typeof(AsyncMessageBroker<,>));
        services.AddSingleton(typeof(IAsyncPublisher<,>), typeof(BrokerPublisher<,>));
        services.AddSingleton(typeof(IAsyncSubscriber<,>), typeof(BrokerSubscriber<,>));
        return services;
    }
}

internal sealed class BrokerPublisher<TMessage>(AsyncMessageBroker<TMessage> broker) : IAsyncPublisher<TMessage>
{
    public ValueTask PublishAsync(TMessage message, CancellationToken cancellationToken = default) => broker.PublishAsync(message, cancellationToken);
}

internal sealed class BrokerSubscriber<TMessage>(AsyncMessageBroker<TMessage> broker) : IAsyncSubscriber<TMessage>
{
    public IDisposable Subscribe(Func<TMessage, CancellationToken, ValueTask> handler) => broker.Subscribe(handler);
}

internal sealed class BrokerPublisher<TKey, TMessage>(AsyncMessageBroker<TKey, TMessage> broker) : IAsyncPublisher<TKey, TMessage> where TKey : notnull
{
    public ValueTask PublishAsync(TKey key, TMessage message, CancellationToken cancellationToken = default) => broker.PublishAsync(key, message, cancellationToken);
}

internal sealed class BrokerSubscriber<TKey, TMessage>(AsyncMessageBroker<TKey, TMessage> broker) : IAsyncSubscriber<TKey, TMessage> where TKey : notnull
{
    public IDisposable Subscribe(TKey key, Func<TMessage, CancellationToken, ValueTask> handler) => broker.Subscribe(key, handler);
}
