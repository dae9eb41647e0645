/*
 * Value records for UI watchdog results: a probe's heartbeat and scheduler delays with stall
 * flags, and a stall recovery.
 */
using System.Windows;

namespace sistemaStock.Helpers;

internal readonly record struct UiWatchdogProbe(
    long HeartbeatDelayMs,
    long SchedulerDelayMs,
    bool Rebaselined,
    bool StallStarted,
    bool RequiresAttention,
    bool WarningDue = false);

internal readonly record struct UiHeartbeatRecovery(
    bool Recovered,
    long StallDurationMs);
