/*
 * Turns heartbeat and probe calls into watchdog signals: a caller records a heartbeat whenever the
 * watched thread responds and probes on a timer, and each probe compares the time since the last
 * heartbeat against the warning, stall and attention thresholds. Both methods share the same
 * timestamps and flags under one lock.
 */
using System;

namespace sistemaStock.Helpers;

// Decide si lo visto por el watchdog merece una señal: aviso, atención o comienzo de un
// congelamiento. Sin acceso al DispatcherTimer ni a System.Windows; el reloj es inyectable.
internal sealed class UiResponsivenessMonitor
{
    private readonly Func<long> clock;
    private readonly long warningAfterMs;
    private readonly long stallAfterMs;
    private readonly long attentionAfterMs;
    private readonly long schedulerGapMs;
    private long lastHeartbeatMs;
    private long lastProbeMs;
    /// <summary>
    /// Holds the last heartbeat time rather than the probe time that spotted the stall, so the
    /// reported duration covers the whole freeze.
    /// </summary>
    private long? stallStartedMs;
    /// <summary>
    /// Latches the warning so it fires once per stall until a heartbeat or rebaseline clears it.
    /// </summary>
    private bool warningRaised;
    private readonly object sync = new();

    internal UiResponsivenessMonitor(
        TimeSpan warningAfter,
        TimeSpan attentionAfter,
        TimeSpan schedulerGap,
        Func<long>? clock = null,
        TimeSpan? incidentAfter = null)
    {
        if (warningAfter <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(warningAfter));
        }
        if (attentionAfter <= warningAfter)
        {
            throw new ArgumentOutOfRangeException(nameof(attentionAfter));
        }
        if (schedulerGap <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(schedulerGap));
        }
        // The stall threshold may not exceed warningAfter, so a stall starts no later than the
        // warning; with warningAfter 10 s, an incidentAfter of 15 s throws.
        if (incidentAfter is { } incident && (incident <= TimeSpan.Zero || incident > warningAfter))
        {
            throw new ArgumentOutOfRangeException(nameof(incidentAfter));
        }

        warningAfterMs = checked((long)warningAfter.TotalMilliseconds);
        stallAfterMs = checked((long)incidentAfter.GetValueOrDefault(warningAfter).TotalMilliseconds);
        attentionAfterMs = checked((long)attentionAfter.TotalMilliseconds);
        schedulerGapMs = checked((long)schedulerGap.TotalMilliseconds);
        this.clock = clock ?? (() => Environment.TickCount64);
        // Both baselines start at construction, so the first probe measures from here.
        var now = this.clock();
        lastHeartbeatMs = now;
        lastProbeMs = now;
    }

    // Informa si había un congelamiento en curso y cuánto duró desde su comienzo.
    internal UiHeartbeatRecovery RecordHeartbeat()
    {
        lock (sync)
        {
            var now = clock();
            var recovered = stallStartedMs.HasValue;
            // Example: a stall recorded at 1000 ms and a heartbeat at 19000 ms give 18000.
            var stallDurationMs = recovered ? SafeElapsed(stallStartedMs!.Value, now) : 0L;
            stallStartedMs = null;
            warningRaised = false;
            lastHeartbeatMs = now;
            return new UiHeartbeatRecovery(recovered, stallDurationMs);
        }
    }

    internal UiWatchdogProbe Probe()
    {
        lock (sync)
        {
            var now = clock();
            var schedulerDelayMs = SafeElapsed(lastProbeMs, now);
            // Compared before lastProbeMs is overwritten, because afterwards the backward jump
            // could no longer be seen.
            var pausedClockJumped = now < lastProbeMs;
            lastProbeMs = now;

            // Evita que una suspensión de Windows o una pausa del depurador termine como un bloqueo.
            if (pausedClockJumped || schedulerDelayMs > schedulerGapMs)
            {
                lastHeartbeatMs = now;
                stallStartedMs = null;
                warningRaised = false;
                // A rebaselined probe reports zero heartbeat delay and raises no flags.
                return new UiWatchdogProbe(0, schedulerDelayMs, true, false, false, false);
            }

            var heartbeatDelayMs = SafeElapsed(lastHeartbeatMs, now);
            // Only the first probe past the threshold reports the start; later ones see
            // stallStartedMs already set.
            var stallStarted = heartbeatDelayMs > stallAfterMs && !stallStartedMs.HasValue;
            if (stallStarted)
            {
                stallStartedMs = lastHeartbeatMs;
            }
            var warn = heartbeatDelayMs > warningAfterMs && !warningRaised;
            if (warn)
            {
                warningRaised = true;
            }

            return new UiWatchdogProbe(
                heartbeatDelayMs,
                schedulerDelayMs,
                false,
                stallStarted,
                heartbeatDelayMs > attentionAfterMs,
                warn);
        }
    }

    private static long SafeElapsed(long from, long to)
    {
        // Un reloj que retrocede no produce demoras negativas.
        return to > from ? to - from : 0;
    }
}
