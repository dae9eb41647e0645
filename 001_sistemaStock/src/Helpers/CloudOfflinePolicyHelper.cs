using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Pure time and flag rules for offline writing; no I/O, so nowUtc and all instants must share
    /// the UTC clock.
    /// </summary>
    internal static class CloudOfflinePolicyHelper
    {
        private static readonly TimeSpan PersistedLeaseClockSkew = TimeSpan.FromMinutes(5);

        public static bool CanUseOfflineWriterLease(
            bool writerLeaseGranted,
            bool mirrorReady,
            bool isConnected,
            DateTime? offlineWriterSessionStartedUtc,
            DateTime? lastLeaseRenewedUtc,
            DateTime? writerLeaseExpiresAtUtc,
            DateTime nowUtc,
            TimeSpan maxAge)
        {
            if (!writerLeaseGranted || !mirrorReady)
            {
                return false;
            }

            // While connected the cloud enforces the lease, so the offline age limit does not
            // apply.
            if (isConnected)
            {
                return true;
            }

            // Session start takes precedence over last renewal as the window's beginning.
            var activeWindowSinceUtc = offlineWriterSessionStartedUtc ?? lastLeaseRenewedUtc;
            if (activeWindowSinceUtc == null && writerLeaseExpiresAtUtc != null)
            {
                // Sin inicio de sesión ni renovación conocidos, la ventana se
                // estima a partir del vencimiento, cinco minutos antes.
                activeWindowSinceUtc = writerLeaseExpiresAtUtc.Value.AddMinutes(-5);
            }

            // Inclusive bound: exactly maxAge old is still allowed. A null start always denies.
            return activeWindowSinceUtc != null && nowUtc - activeWindowSinceUtc.Value <= maxAge;
        }

        /// <summary>
        /// Decide si un registro de <see cref="AppSettings"/> que llegó de la
        /// prueba previa de la nube todavía vale para arrancar sin internet.
        /// Quien guardó ese registro tenía internet (si no, no habría podido
        /// renovarlo), por lo que importan los tiempos, no la conexión: lo que
        /// no puede ser es que la ventana empiece en el futuro más allá del
        /// desvío de reloj tolerado, que el cupo sea para otra sucursal o que
        /// la hora haya retrocedido.
        /// </summary>
        public static bool CanRestorePersistedWriterLease(
            bool recordGranted,
            string recordAlias,
            int recordBranchId,
            string recordDeviceId,
            string alias,
            int branchId,
            string deviceId,
            DateTime? offlineWriterSessionStartedUtc,
            DateTime? lastLeaseRenewedUtc,
            DateTime nowUtc,
            TimeSpan maxAge)
        {
            if (!recordGranted
                || !string.Equals(recordAlias?.Trim(), alias?.Trim(), StringComparison.OrdinalIgnoreCase)
                || recordBranchId != branchId
                || !string.Equals(recordDeviceId, deviceId, StringComparison.Ordinal))
            {
                return false;
            }

            // Picks the later of the two instants; a null session start with a non-null renewal
            // yields the renewal, and a null renewal yields the session start even if null.
            var activeWindowSinceUtc = offlineWriterSessionStartedUtc > lastLeaseRenewedUtc || lastLeaseRenewedUtc == null
                ? offlineWriterSessionStartedUtc
                : lastLeaseRenewedUtc;
            // A start more than five minutes ahead of this PC's clock means the clock went back or
            // the record is bogus. Example: start 12:10, now 12:04 is rejected; now 12:06 passes.
            if (activeWindowSinceUtc != null && nowUtc < activeWindowSinceUtc.Value - PersistedLeaseClockSkew)
            {
                return false;
            }

            // El registro se guardó con permiso vigente según el reloj de la nube;
            // aunque ese instante ya quedó atrás por la falta de conexión, la
            // ventana sigue contando contra la hora real del equipo.
            return CanUseOfflineWriterLease(
                writerLeaseGranted: true,
                mirrorReady: true,
                isConnected: false,
                offlineWriterSessionStartedUtc,
                lastLeaseRenewedUtc,
                writerLeaseExpiresAtUtc: null,
                nowUtc,
                maxAge);
        }

        public static string DescribeOfflineWriteDenied(
            bool writerLeaseGranted,
            bool mirrorReady,
            bool isConnected)
        {
            // All grants present but offline means only the window ran out.
            if (writerLeaseGranted && mirrorReady && !isConnected)
            {
                return "Esta PC agotó la ventana de escritura offline de contingencia para esta sucursal. Reestablecé la conexión para continuar escribiendo.";
            }

            if (!isConnected)
            {
                return "Esta PC quedó sin conexión con PRIRATO Nube y no tiene el permiso de escritura offline de esta sucursal; otra PC de la sucursal es la que puede seguir escribiendo.";
            }

            return "Esta PC no tiene el permiso de escritura offline de esta sucursal y la operación no llegó a confirmarse contra PRIRATO Nube. Reintentá en unos segundos.";
        }

        /// <summary>
        /// Decide si un comando en cola quedó obsoleto porque OTRA PC modificó
        /// el mismo registro en la nube después de que nosotros lo capturamos.
        /// </summary>
        /// <remarks>
        /// LastWriteWins: si las dos PC editan el mismo registro estando offline,
        /// la que sincroniza último pisa los valores de la primera.
        ///
        /// Sobre "updatedAtUtc": es el momento en que el SERVIDOR aplicó el
        /// cambio, no el instante en que el usuario editó. La comparación
        /// conserva entonces un margen de dos segundos.
        /// </remarks>
        public static bool HasRemoteUpdateConflict(
            string remoteOfflineSyncId,
            DateTime? remoteUpdatedAtUtc,
            string syncId,
            DateTime localCommandCreatedUtc)
        {
            // El dueño del último cambio es otro comando NUESTRO sin confirmar:
            // pisarlo sería pisarnos a nosotros mismos.
            if (!string.IsNullOrWhiteSpace(remoteOfflineSyncId)
                && string.Equals(remoteOfflineSyncId, syncId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!remoteUpdatedAtUtc.HasValue)
            {
                // El registro no se conoce (alta todavía no pulsada o borrado
                // por otra PC): no hay ningún cambio ajeno que proteger.
                return false;
            }

            // Two-second margin: a remote change at created+2s is not a conflict; at
            // created+2.001s it is.
            return remoteUpdatedAtUtc.Value > localCommandCreatedUtc.AddSeconds(2);
        }

        /// <summary>
        /// Una PC sin el cupo entrega el hilo al equipo designado si éste lo
        /// registró hace poco.
        /// </summary>
        public static bool ShouldYieldWriterLeaseToPreferredDevice(
            string preferredLabel,
            string localLabel,
            DateTime? preferredLastSeenUtc,
            DateTime nowUtc,
            TimeSpan presenceWindow)
        {
            if (string.IsNullOrWhiteSpace(preferredLabel))
            {
                return false;
            }

            // The preferred device never yields to itself; labels compare trimmed and
            // case-insensitively.
            if (string.Equals(preferredLabel.Trim(), localLabel?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!preferredLastSeenUtc.HasValue)
            {
                return false;
            }

            var age = nowUtc - preferredLastSeenUtc.Value;
            // Inclusive: last seen exactly presenceWindow ago still counts as present.
            return age <= presenceWindow;
        }

        /// <summary>
        /// Indica si esta PC es el equipo designado. Sin equipo indicado no hay nada que ceder.
        /// </summary>
        public static bool PuedeLaPcDesignadaTomarElTurno(string preferredLabel, string localLabel)
        {
            return !string.IsNullOrWhiteSpace(preferredLabel)
                && string.Equals(preferredLabel.Trim(), localLabel?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Una sesión de caja offline no se vincula por clave natural con la de la nube
        /// si la local sigue <c>Abierta</c> y la remota ya está <c>Cerrada</c>.
        /// Cualquier otra combinación, incluidos NULL o vacío, se permite.
        /// </summary>
        public static bool PuedeVincularSesionDeCajaPorClaveNatural(string estadoLocal, string estadoRemoto)
        {
            var localAbierta = string.Equals(estadoLocal?.Trim(), "Abierta", StringComparison.OrdinalIgnoreCase);
            var remotaCerrada = string.Equals(estadoRemoto?.Trim(), "Cerrada", StringComparison.OrdinalIgnoreCase);
            // Null or blank states never match, so they always allow linking.
            return !(localAbierta && remotaCerrada);
        }

        /// <summary>
        /// Recorre el InnerException porque el rechazo verdadero puede llegar envuelto
        /// en otra excepción.
        /// </summary>
        public static bool EsBloqueoDeEscrituraOffline(Exception error)
        {
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is Services.CloudOfflineWriteDeniedException
                    || current is Services.CloudResyncInProgressException
                    || current is Services.CloudOfflineOperationUnavailableException)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indica si el rechazo se debe a que esta PC no tiene el permiso de escritura offline.
        /// </summary>
        public static bool EsPermisoDeEscrituraDenegado(Exception error)
        {
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is Services.CloudOfflineWriteDeniedException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
