/*
 * Runs UI database work against the cloud database or the local offline mirror. Outside Nube mode,
 * or without an enabled runtime that has a ready mirror, the work goes to primaryDb. When the
 * runtime is disconnected or its snapshot is not Online, the work goes straight to the mirror.
 * Otherwise primaryDb is tried first, and a connectivity error that is not a timeout marks the
 * connection lost and repeats the operation on the mirror. ExecuteReadAsync schedules each attempt
 * through UiReadScheduler, while ExecuteAsync awaits the operation directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static class CloudOfflineUiFallbackHelper
    {
        public static bool TryGetRuntime(out sistemaStock.Services.CloudOfflineRuntimeService? runtime)
        {
            runtime = null;
            if (!string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A failure while resolving the service is swallowed and reported as no runtime, so
            // callers stay on primaryDb instead of failing.
            try
            {
                runtime = App.ServiceProvider?.GetService<sistemaStock.Services.CloudOfflineRuntimeService>();
                // Returns true only when the service resolves and reports Enabled.
                return runtime?.Enabled == true;
            }
            catch
            {
                runtime = null;
                return false;
            }
        }

        public static async Task<T> ExecuteReadAsync<T>(
            IDatabaseHelper primaryDb,
            Func<IDatabaseHelper, CancellationToken, Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (primaryDb is null)
            {
                throw new ArgumentNullException(nameof(primaryDb));
            }

            if (operation is null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            // A BoundProxy is always used as given and never swapped for the mirror.
            if (primaryDb is CartDatabaseSession.BoundProxy || !TryGetRuntime(out var runtime) || runtime?.MirrorDb is null || runtime?.IsMirrorReady != true)
            {
                return await UiReadScheduler.RunAsync(() => operation(primaryDb, cancellationToken), operationName, cancellationToken).ConfigureAwait(false);
            }

            // runtime is non-null here because TryGetRuntime returned true.
            var mirrorDb = runtime.MirrorDb;
            // Already offline, or the snapshot not Online: the mirror is read directly
            // without trying the cloud.
            if (!runtime.IsConnected || runtime.Snapshot.Mode != CloudOfflineMode.Online)
            {
                LogMirrorUsage(operationName, "direct");
                return await UiReadScheduler.RunAsync(() => operation(mirrorDb, cancellationToken), operationName, cancellationToken).ConfigureAwait(false);
            }

            try
            {
                return await UiReadScheduler.RunAsync(() => operation(primaryDb, cancellationToken), operationName, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!IsCloudReadTimeout(ex) && ErrorReportHelper.IsClientConnectivityError(ex))
            {
                // The operation then starts over against the mirror. Whatever it did on primaryDb
                // before failing is not undone here.
                runtime.MarkConnectionLostFromInvocationFailure();
                LogMirrorFallback(operationName, ex);
                return await UiReadScheduler.RunAsync(() => operation(mirrorDb, cancellationToken), operationName, cancellationToken).ConfigureAwait(false);
            }
        }

        public static async Task ExecuteAsync(
            IDatabaseHelper primaryDb,
            Func<IDatabaseHelper, CancellationToken, Task> operation,
            string operationName,
            CancellationToken cancellationToken = default)
        {
            if (primaryDb is null)
            {
                throw new ArgumentNullException(nameof(primaryDb));
            }

            if (operation is null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            if (primaryDb is CartDatabaseSession.BoundProxy || !TryGetRuntime(out var runtime) || runtime?.MirrorDb is null || runtime?.IsMirrorReady != true)
            {
                await operation(primaryDb, cancellationToken).ConfigureAwait(false);
                return;
            }

            var mirrorDb = runtime.MirrorDb;
            if (!runtime.IsConnected || runtime.Snapshot.Mode != CloudOfflineMode.Online)
            {
                LogMirrorUsage(operationName, "direct");
                await operation(mirrorDb, cancellationToken).ConfigureAwait(false);
                return;
            }

            try
            {
                await operation(primaryDb, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!IsCloudReadTimeout(ex) && ErrorReportHelper.IsClientConnectivityError(ex))
            {
                // Same fallback as the read path, but without going through UiReadScheduler.
                runtime.MarkConnectionLostFromInvocationFailure();
                LogMirrorFallback(operationName, ex);
                await operation(mirrorDb, cancellationToken).ConfigureAwait(false);
            }
        }

        internal static bool IsCloudReadTimeout(Exception ex)
        {
            // A cancellation also counts as a timeout, so a cancelled cloud call is rethrown
            // rather than repeated on the mirror.
            if (ex is OperationCanceledException or TimeoutException)
                return true;

            var message = ex.Message ?? string.Empty;
            if (message.Contains("Command Timeout", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Query execution was interrupted", StringComparison.OrdinalIgnoreCase)
                || message.Contains("Timeout expired", StringComparison.OrdinalIgnoreCase))
                return true;

            // Recurses through InnerException, so a timeout wrapped at any depth still blocks the
            // fallback.
            return ex.InnerException is { } inner && IsCloudReadTimeout(inner);
        }

        private static void LogMirrorUsage(string operationName, string mode)
        {
        }

        private static void LogMirrorFallback(string operationName, Exception ex)
        {
        }
    }
}
