// Stand-in for the maker's distributed lock service: keyed locks within this process.
using System.Collections.Concurrent;

namespace Core.Locking;

public interface ILockManager
{
    /// <summary>Waits for the lock on the key; disposing the result releases it.</summary>
    Task<IDisposable> TryAcquire(string key);
}

public sealed class InProcessLockManager : ILockManager
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IDisposable> TryAcquire(string key)
    {
        var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        return new Releaser(semaphore);
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) semaphore.Release();
        }
    }
}
