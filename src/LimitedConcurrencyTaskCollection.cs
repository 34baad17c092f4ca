using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Comms.Communicators
{
    /// <summary>
    /// 限制并发的任务集合: at most maxConcurrency tasks run at once, the others wait their turn.
    /// </summary>
    internal class LimitedConcurrencyTaskCollection
    {
        private readonly SemaphoreSlim _semaphore;

        public LimitedConcurrencyTaskCollection(int maxConcurrency)
        {
            _semaphore = new SemaphoreSlim(maxConcurrency, maxConcurrency);
        }

        /// <summary>
        /// Waits at most timeOut ms for a turn, then starts the task and hands it back running.
        /// </summary>
        /// <exception cref="TimeoutException">No turn came within timeOut.</exception>
        public async Task<Task<TResult>> AddTask<TResult>(Func<Task<TResult>> taskFactory, CancellationToken cancellationToken = default, int timeOut = Timeout.Infinite)
        {
            if (!await _semaphore.WaitAsync(timeOut, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"排队等待超时:{timeOut}ms");
            }
            return RunAsync(taskFactory);
        }

        private async Task<TResult> RunAsync<TResult>(Func<Task<TResult>> taskFactory)
        {
            try
            {
                return await taskFactory().ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
