/*
 * Answers whether successes timed on a millisecond tick clock have spanned the configured
 * duration; a gap over 15 s since the last recorded success restarts the run.
 */
namespace sistemaStock.Helpers;

/// <summary>
/// Confirma estabilidad tras una reparación usando únicamente éxitos posteriores del probe SQL.
/// </summary>
internal sealed class RecoveryStabilityWindow
{
    private readonly Func<long> clock;
    private readonly long durationMs;
    private long? first;
    private long? last;

    internal RecoveryStabilityWindow(TimeSpan duration, Func<long>? clock = null)
    {
        durationMs = (long)duration.TotalMilliseconds;
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    internal void Reset()
    {
        first = null;
        last = null;
    }

    internal bool ObserveSuccess()
    {
        var now = clock();
        if (last.HasValue && now - last.Value > 15_000) Reset();
        first ??= now;
        // Last moves only in steps of at least 5 s. With a 30 s duration and a success every
        // second from 0, the first true result comes at 30 s.
        if (!last.HasValue || now - last.Value >= 5_000) last = now;
        return last.Value - first.Value >= durationMs;
    }
}
