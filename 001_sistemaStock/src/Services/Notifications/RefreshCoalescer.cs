/*
 * Runs an async refresh so that calls arriving while one is in progress are folded into a single
 * rerun instead of running concurrently.
 */
using System;
using System.Threading.Tasks;

namespace sistemaStock.Services.Notifications
{
    public sealed class RefreshCoalescer
    {
        private bool _running;
        private bool _pending;

        public bool IsRunning => _running;

        public async Task<bool> RunAsync(Func<Task> work)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            if (_running)
            {
                // The overlapping caller gets false, and the running loop calls work once more
                // after its current pass.
                _pending = true;
                return false;
            }

            _running = true;
            try
            {
                do
                {
                    // The flag is cleared before each pass, so only requests made during that pass
                    // trigger another one.
                    _pending = false;
                    await work();
                }
                while (_pending);
                return true;
            }
            finally
            {
                _running = false;
                _pending = false;
            }
        }
    }
}
