/*
 * Runs only the last of a burst of calls. Each RunAsync installs a new token source, cancels the
 * one it replaced, waits the delay and then runs the action with that token. Cancel cancels
 * whatever is pending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    internal sealed class AsyncDebouncer
    {
        private readonly TimeSpan _delay;
        private CancellationTokenSource? _pendingCts;

        public AsyncDebouncer(TimeSpan delay)
        {
            _delay = delay;
        }

        public async Task RunAsync(Func<CancellationToken, Task> action)
        {
            var currentCts = new CancellationTokenSource();
            // The atomic exchange means each caller cancels only the source it displaced, even
            // under concurrent calls.
            var previousCts = Interlocked.Exchange(ref _pendingCts, currentCts);
            previousCts?.Cancel();

            try
            {
                await Task.Delay(_delay, currentCts.Token);
                await action(currentCts.Token);
            }
            catch (OperationCanceledException) when (currentCts.IsCancellationRequested)
            {
            }
            finally
            {
                // Clears the field only if no newer call has replaced it.
                Interlocked.CompareExchange(ref _pendingCts, null, currentCts);
                currentCts.Dispose();
            }
        }

        public void Cancel()
        {
            var pendingCts = Interlocked.Exchange(ref _pendingCts, null);
            pendingCts?.Cancel();
        }
    }
}
