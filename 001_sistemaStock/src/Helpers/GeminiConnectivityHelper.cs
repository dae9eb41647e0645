/*
 * Checks that the Gemini endpoint answers at all, and picks which shared HttpClient later requests
 * use. EnsureReachableAsync tries curl.exe first, then a direct HttpClient, then one routed
 * through the system proxy, and stops at the first that gets any response; the winning client is
 * exposed through Client. Each outcome is cached for 20 seconds in static fields guarded by
 * CacheLock, while ProbeLock lets only one probe run at a time. Failures become transient
 * GeminiServiceExceptions with a user-facing message.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

internal static class GeminiConnectivityHelper
{
    /// <summary>
    /// Any HTTP status counts as reachable, so the request needs no real key; an error reply still
    /// proves the host answers.
    /// </summary>
    private static readonly Uri ProbeUri = new("https://generativelanguage.googleapis.com/v1beta/models?key=INVALID");
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Both outcomes stay valid for 20 seconds; after that the next call probes again.
    /// </summary>
    private static readonly TimeSpan SuccessCacheTtl = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan FailureCacheTtl = TimeSpan.FromSeconds(20);
    private static readonly SemaphoreSlim ProbeLock = new(1, 1);
    private static readonly object CacheLock = new();
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    private static readonly HttpClient DirectClient = CreateHttpClient(false);
    private static readonly HttpClient ProxyClient = CreateHttpClient(true);

    /// <summary>
    /// Set only after a successful probe; null until then, so Client falls back to DirectClient.
    /// </summary>
    private static HttpClient? _activeClient;

    private static DateTime _lastProbeUtc = DateTime.MinValue;
    private static bool _lastProbeSucceeded;
    private static string? _lastProbeMessage;
    /// <summary>
    /// Written by each probe attempt: null on success, otherwise the error that
    /// EnsureReachableAsync later turns into a message.
    /// </summary>
    private static Exception? _lastProbeException;

    internal static HttpClient Client => _activeClient ?? DirectClient;

    internal static async Task EnsureReachableAsync(CancellationToken cancellationToken)
    {
        // Fast path without waiting on ProbeLock: a fresh cached result either returns at once or
        // rethrows the cached failure message.
        if (TryUseCache(out var cachedMessage))
        {
            if (_lastProbeSucceeded)
                return;

            throw BuildConnectivityException(cachedMessage ?? "No se pudo conectar a Gemini.");
        }

        await ProbeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after taking the lock, because a caller that waited may find the probe
            // already done by the one ahead of it; ten concurrent callers cause a single probe.
            if (TryUseCache(out cachedMessage))
            {
                if (_lastProbeSucceeded)
                    return;

                throw BuildConnectivityException(cachedMessage ?? "No se pudo conectar a Gemini.");
            }

            // With no network interface up, the failure is cached without trying any probe and
            // without logging.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                const string message = "No hay conectividad de red disponible. Revisá tu conexión a internet o el proxy del sistema.";
                CacheFailure(message);
                throw BuildConnectivityException(message);
            }

            // The order curl, direct, proxy decides which client wins; the first success ends the
            // search and caches success.
            if (await TryProbeWithCurlAsync(cancellationToken).ConfigureAwait(false))
            {
                _activeClient = DirectClient;
                CacheSuccess();
                return;
            }

            // Each probe overwrites _lastProbeException, so the value kept is the latest failure;
            // after the proxy attempt it is the proxy's error.
            var lastError = _lastProbeException;
            if (await TryProbeAsync(DirectClient, cancellationToken).ConfigureAwait(false))
            {
                _activeClient = DirectClient;
                CacheSuccess();
                return;
            }

            lastError = _lastProbeException;
            if (await TryProbeAsync(ProxyClient, cancellationToken).ConfigureAwait(false))
            {
                _activeClient = ProxyClient;
                CacheSuccess();
                return;
            }

            lastError = _lastProbeException ?? lastError;
            // The caller's own cancellation surfaces as OperationCanceledException instead of
            // being cached as a connectivity failure.
            cancellationToken.ThrowIfCancellationRequested();

            // A cancellation that did not come from the caller means a probe's own 5-second timer
            // fired, so it is reported and cached as a timeout.
            if (lastError is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                const string message = "No se pudo conectar a Gemini en menos de 5 segundos. Revisá la conexión, el proxy o el firewall.";
                CacheFailure(message);
                LogProbeFailure(lastError, message, "TIMEOUT");
                throw BuildConnectivityException(message, lastError);
            }

            if (lastError is HttpRequestException && !cancellationToken.IsCancellationRequested)
            {
                const string message = "No se pudo conectar a Gemini. Revisá la conexión, el proxy o el firewall.";
                CacheFailure(message);
                LogProbeFailure(lastError, message, "FALLA");
                throw BuildConnectivityException(message, lastError);
            }

            if (lastError is not null && !cancellationToken.IsCancellationRequested)
            {
                const string message = "No se pudo conectar a Gemini. Revisá la conexión, el proxy o el firewall.";
                CacheFailure(message);
                LogProbeFailure(lastError, message, "FALLA");
                throw BuildConnectivityException(message, lastError);
            }
        }
        finally
        {
            ProbeLock.Release();
        }
    }

    /// <summary>
    /// Runs curl.exe as a separate process, capped at 5 seconds by both --max-time and the linked
    /// token; any exception, including failure to start it, is stored and reported as false.
    /// </summary>
    private static async Task<bool> TryProbeWithCurlAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            probeCts.CancelAfter(ProbeTimeout);

            var startInfo = new ProcessStartInfo
            {
                FileName = "curl.exe",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Utf8NoBom,
                StandardErrorEncoding = Utf8NoBom,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("-sS");
            startInfo.ArgumentList.Add("--http1.1");
            startInfo.ArgumentList.Add("-o");
            // The response body is discarded; only the status code written by -w is read from
            // standard output.
            startInfo.ArgumentList.Add("NUL");
            startInfo.ArgumentList.Add("-w");
            startInfo.ArgumentList.Add("%{http_code}");
            startInfo.ArgumentList.Add("--max-time");
            startInfo.ArgumentList.Add(((int)ProbeTimeout.TotalSeconds).ToString());
            startInfo.ArgumentList.Add(ProbeUri.ToString());

            using var process = Process.Start(startInfo);
            if (process is null)
                return false;

            // Both streams are read before waiting for exit so a filled pipe cannot stall the
            // process.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            await process.WaitForExitAsync(probeCts.Token).ConfigureAwait(false);
            var output = await outputTask.ConfigureAwait(false);
            var error = await errorTask.ConfigureAwait(false);

            // curl prints 000 when no HTTP response arrived, so a positive code is required;
            // output "400" counts as reachable.
            if (process.ExitCode == 0 && int.TryParse(output.Trim(), out var statusCode) && statusCode > 0)
            {
                _lastProbeException = null;
                return true;
            }

            _lastProbeException = new HttpRequestException(string.IsNullOrWhiteSpace(error)
                ? "curl.exe no pudo conectar con Gemini."
                : error.Trim());
            return false;
        }
        catch (Exception ex)
        {
            _lastProbeException = ex;
            return false;
        }
    }

    /// <summary>
    /// Any response headers arriving within 5 seconds count as success whatever the status;
    /// exceptions, including the timeout cancellation, are stored and reported as false.
    /// </summary>
    private static async Task<bool> TryProbeAsync(HttpClient client, CancellationToken cancellationToken)
    {
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        probeCts.CancelAfter(ProbeTimeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ProbeUri);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, probeCts.Token).ConfigureAwait(false);
            _lastProbeException = null;
            return true;
        }
        catch (Exception ex)
        {
            _lastProbeException = ex;
            return false;
        }
    }

    /// <summary>
    /// The proxy variant uses the system proxy with the current user's default credentials; the
    /// direct variant bypasses proxies entirely.
    /// </summary>
    private static HttpClient CreateHttpClient(bool useProxy)
    {
        var handler = new HttpClientHandler
        {
            UseProxy = useProxy,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };

        if (useProxy)
        {
            handler.Proxy = System.Net.WebRequest.GetSystemWebProxy();
            handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
        }

        // No client-level timeout, so the only limit on probes is each probe's linked token.
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// True only when a result exists and is no older than its TTL; a failure cached 25 seconds ago
    /// has expired and forces a new probe.
    /// </summary>
    private static bool TryUseCache(out string? cachedMessage)
    {
        lock (CacheLock)
        {
            if (_lastProbeUtc == DateTime.MinValue)
            {
                cachedMessage = null;
                return false;
            }

            var ttl = _lastProbeSucceeded ? SuccessCacheTtl : FailureCacheTtl;
            if (DateTime.UtcNow - _lastProbeUtc > ttl)
            {
                cachedMessage = null;
                return false;
            }

            cachedMessage = _lastProbeMessage;
            return true;
        }
    }

    private static void CacheSuccess()
    {
        lock (CacheLock)
        {
            _lastProbeUtc = DateTime.UtcNow;
            _lastProbeSucceeded = true;
            _lastProbeMessage = null;
        }
    }

    private static void CacheFailure(string message)
    {
        lock (CacheLock)
        {
            _lastProbeUtc = DateTime.UtcNow;
            _lastProbeSucceeded = false;
            _lastProbeMessage = message;
        }
    }

    /// <summary>
    /// Every connectivity failure is flagged transient, never rate-limited or a configuration
    /// problem.
    /// </summary>
    private static GeminiServiceException BuildConnectivityException(string friendlyMessage, Exception? innerException = null)
    {
        return new GeminiServiceException(
            friendlyMessage,
            innerException,
            isTransient: true,
            isRateLimited: false,
            isConfiguration: false);
    }

    /// <summary>
    /// Logs a warning under module Gemini with the exception's type name and message; resultado is
    /// TIMEOUT or FALLA.
    /// </summary>
    private static void LogProbeFailure(Exception ex, string friendlyMessage, string resultado)
    {
        AppLog.Advertencia(
            modulo: "Gemini",
            accion: "ConnectivityProbe",
            descripcion: friendlyMessage,
            resultado: resultado,
            extra: new Dictionary<string, string>
            {
                ["exceptionType"] = ex.GetType().Name,
                ["exceptionMessage"] = ex.Message
            });
    }
}
