/*
 * Probes the TLS support of a host and port at most once per reporter instance, on the thread
 * pool, and hands the result to a sink. The Default instance probes with TlsTelemetry's timeout
 * and logs the support label. Failures in the probe or the sink are swallowed, so callers get a
 * task that does not fault.
 */
using System.Collections.Concurrent;

namespace sistemaStock.Helpers;

/// <summary>
/// Probes the TLS support of a server once per host and port and hands the result to a sink.
/// </summary>
internal sealed class TlsTelemetryReporter
{
    internal static readonly TlsTelemetryReporter Default = new(
        (host, port, ct) => TlsTelemetry.ProbeAsync(host, port, TlsTelemetry.ProbeTimeout, ct),
        (origin, port, info) => AppLog.Info(
            "RedLocal",
            "SoporteTlsServidor",
            "Soporte TLS del servidor MySQL de la red local (solo registro; la conexión no cambia).",
            TlsTelemetry.Label(info.Support),
            extra: TlsTelemetry.BuildLogExtra(origin, port, info)));

    private readonly Func<string, int, CancellationToken, Task<TlsGreetingInfo>> _probe;
    private readonly Action<string, int, TlsGreetingInfo> _sink;
    private readonly ConcurrentDictionary<string, byte> _reported = new(StringComparer.OrdinalIgnoreCase);

    internal TlsTelemetryReporter(
        Func<string, int, CancellationToken, Task<TlsGreetingInfo>> probe,
        Action<string, int, TlsGreetingInfo> sink)
    {
        _probe = probe;
        _sink = sink;
    }

    internal Task ReportOnceAsync(string origin, string host, int port)
    {
        try
        {
            // The key is the trimmed host plus port, compared ignoring case, so " DB.lan" and
            // "db.lan" on 3306 share one key. The key stays even if the probe later fails, so a
            // failed host is not probed again.
            if (string.IsNullOrWhiteSpace(host) || !_reported.TryAdd($"{host.Trim()}:{port}", 0))
            {
                return Task.CompletedTask;
            }

            // Fire-and-forget: callers may ignore the task, which completes after the sink runs or
            // the error is swallowed.
            return Task.Run(async () =>
            {
                try
                {
                    // No caller token is passed, so only the probe delegate itself can end a slow
                    // probe.
                    var info = await _probe(host.Trim(), port, CancellationToken.None).ConfigureAwait(false);
                    _sink(origin, port, info);
                }
                catch
                {
                }
            });
        }
        catch
        {
            return Task.CompletedTask;
        }
    }
}
