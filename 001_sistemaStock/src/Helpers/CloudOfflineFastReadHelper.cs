/*
 * Routes UI reads for the Nube account either to the primary database or to a local mirror copy.
 * Outside Nube mode, every read goes straight to CloudOfflineUiFallbackHelper. In Nube mode with a
 * ready mirror, the read goes to the mirror when the runtime is missing, disconnected or not
 * Online. Otherwise the primary is tried under a timeout. If that read times out or hits a
 * connectivity error, the connection is marked lost and the read is repeated on the mirror.
 * Cart-bound proxies never fall back to the mirror.
 */
namespace sistemaStock.Helpers
{
    using sistemaStock.Models;
    using sistemaStock.Services;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public static class CloudOfflineFastReadHelper
    {
        public const int DefaultCloudReadTimeoutMs = 2500;

        public static bool IsCloudAppMode()
        {
            return string.Equals(Properties.Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only in Nube mode, with a runtime whose mirror is ready and non-null. On a
        /// false return mirrorDb stays null, though runtime may already be set.
        /// </summary>
        public static bool TryGetMirrorDb(out IDatabaseHelper? mirrorDb, out CloudOfflineRuntimeService? runtime)
        {
            mirrorDb = null;
            runtime = null;

            if (!IsCloudAppMode()) return false;
            if (!CloudOfflineUiFallbackHelper.TryGetRuntime(out runtime)) return false;
            if (runtime == null || !runtime.IsMirrorReady || runtime.MirrorDb == null) return false;

            mirrorDb = runtime.MirrorDb;
            return true;
        }

        public static async Task<T> ExecuteReadAsync<T>(
            IDatabaseHelper primaryDb,
            Func<IDatabaseHelper, CancellationToken, Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken = default,
            int timeoutMs = DefaultCloudReadTimeoutMs)
        {
            if (primaryDb == null)
            {
                throw new ArgumentNullException(nameof(primaryDb));
            }

            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            // PC principal o secundaria con respaldo local en MySQL: este helper solo altera el
            // camino de la cuenta Nube.
            if (!IsCloudAppMode())
            {
                return await CloudOfflineUiFallbackHelper.ExecuteReadAsync(primaryDb, operation, operationName, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The mirror is looked up once here, and the result drives both the pre-check and the
            // fallback catches below.
            bool hasMirror = TryGetMirrorDb(out var mirrorDb, out var runtime);

            // El pedido se arma leyendo los precios del carrito: una lectura del espejo ahi
            // devuelve precios VIEJOS. El fallback de lectura sigue aplicando en los listados.
            if (primaryDb is not CartDatabaseSession.BoundProxy &&
                hasMirror && mirrorDb != null &&
                (runtime == null || !runtime.IsConnected || runtime.Snapshot.Mode != CloudOfflineMode.Online))
            {
                return await UiReadScheduler.RunAsync(
                    () => operation(mirrorDb, cancellationToken), operationName, cancellationToken, null).ConfigureAwait(false);
            }

            // The linked source keeps the caller's cancellation working while adding the timeout.
            // A timeoutMs of zero or less adds no timeout, while the default waits 2500 ms.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeoutMs > 0)
            {
                timeoutCts.CancelAfter(timeoutMs);
            }

            try
            {
                return await CloudOfflineUiFallbackHelper.ExecuteReadAsync(primaryDb, operation, operationName, timeoutCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && primaryDb is not CartDatabaseSession.BoundProxy && hasMirror && mirrorDb != null)
            {
                // Timeout de lectura: si la primaria sale lenta se marca offline y se usa el espejo.
                runtime?.MarkConnectionLostFromInvocationFailure();
                // This path only runs when the timeout fired, not the caller's token. The mirror
                // read uses the caller's token, because the linked token has already been
                // cancelled.
                return await UiReadScheduler.RunAsync(
                    () => operation(mirrorDb, cancellationToken), operationName, cancellationToken, null).ConfigureAwait(false);
            }
            catch (Exception ex) when (
                primaryDb is not CartDatabaseSession.BoundProxy &&
                hasMirror &&
                mirrorDb != null &&
                !CloudOfflineUiFallbackHelper.IsCloudReadTimeout(ex) &&
                ErrorReportHelper.IsClientConnectivityError(ex))
            {
                // Cloud read timeouts are excluded by the filter above and propagate. Only other
                // client connectivity errors mark the connection lost and switch to the mirror.
                runtime?.MarkConnectionLostFromInvocationFailure();
                return await UiReadScheduler.RunAsync(
                    () => operation(mirrorDb, cancellationToken), operationName, cancellationToken, null).ConfigureAwait(false);
            }
        }
    }
}
