// Stand-in for the maker's SDK threading helpers (Foundation.Common.Threading).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common.Data;

namespace Foundation.Common.Threading
{
    public static class TaskServices
    {
        public static readonly Task CompletedTask = Task.FromResult(true);
        public static readonly Task<bool> TrueTask = Task.FromResult(true);
        public static readonly Task<bool> FalseTask = Task.FromResult(false);

        /// <summary>Polls the condition until it holds (true) or the timeout passes (false).</summary>
        public static async Task<bool> WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow >= deadline) return false;
                await Task.Delay(50).ConfigureAwait(false);
            }
            return true;
        }
    }

    public static class ContextEx
    {
        /// <summary>Continues on a thread-pool thread; with forceYield it yields even when already on one.</summary>
        public static ThreadPoolAwaitable SwitchToThreadPool(bool forceYield) => new ThreadPoolAwaitable(forceYield);

        public struct ThreadPoolAwaitable : INotifyCompletion
        {
            private readonly bool _forceYield;

            public ThreadPoolAwaitable(bool forceYield) { _forceYield = forceYield; }

            public ThreadPoolAwaitable GetAwaiter() => this;

            public bool IsCompleted => !_forceYield && Thread.CurrentThread.IsThreadPoolThread && SynchronizationContext.Current == null;

            public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(_ => continuation());

            public void GetResult() { }
        }
    }

    /// <summary>A non-reentrant lock usable across awaits; each acquisition is released by disposing it.</summary>
    public sealed class AsyncLock : IDisposable
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public IDisposable Lock()
        {
            _semaphore.Wait();
            return Disposable.Create(() => _semaphore.Release());
        }

        public async Task<IDisposable> LockAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            return Disposable.Create(() => _semaphore.Release());
        }

        public void Dispose() => _semaphore.Dispose();
    }

    /// <summary>A value whose changes are reported; a session of the value that callers may hold on to.</summary>
    public class NotifiableValueSession<T> : Valuable<T>
    {
        public NotifiableValueSession(T value) : base(value) { }
    }
}
