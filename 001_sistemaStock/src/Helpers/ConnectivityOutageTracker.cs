using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Agrupa las fallas de base de datos producidas durante un corte de red
    /// para asociarlas a un único incidente.
    /// </summary>
    internal static class ConnectivityOutageTracker
    {
        private static readonly TimeSpan VentanaCorte = TimeSpan.FromMinutes(5);
        private static readonly object Gate = new();

        private static string _referenciaIncidente;
        private static DateTime _ultimoFalloUtc;

        /// <summary>
        /// Indica si el fallo inicia un corte nuevo y, en caso contrario, cuál es
        /// la referencia del incidente que se está agrupando. Dos fallos están en el
        /// mismo corte si se producen con menos de <see cref="VentanaCorte"/>.
        /// </summary>
        internal static bool EsPrimerFalloDelCorte(out string referenciaAnterior)
        {
            lock (Gate)
            {
                var ahora = DateTime.UtcNow;
                // A gap of exactly five minutes still belongs to the same outage; only a longer
                // gap starts a new one.
                var nuevo = _referenciaIncidente == null || ahora - _ultimoFalloUtc > VentanaCorte;
                _ultimoFalloUtc = ahora;
                referenciaAnterior = nuevo ? null : _referenciaIncidente;
                // Empty marks a new outage that has no reference yet, so AnotarIncidente accepts
                // the first ID and ReferenciaIncidente still returns null.
                if (nuevo) _referenciaIncidente = string.Empty;
                return nuevo;
            }
        }

        /// <summary>
        /// Conserva la primera referencia válida entregada para el mismo corte.
        /// </summary>
        internal static void AnotarIncidente(string incidenteId)
        {
            // Blank IDs are ignored so they cannot take the slot from a real reference.
            if (string.IsNullOrWhiteSpace(incidenteId)) return;
            lock (Gate)
            {
                // Only the first reference in an outage is kept; later IDs for the same outage are
                // ignored.
                if (string.IsNullOrEmpty(_referenciaIncidente))
                {
                    _referenciaIncidente = incidenteId.Trim();
                }
            }
        }

        internal static string ReferenciaIncidente
        {
            get
            {
                lock (Gate)
                {
                    return string.IsNullOrEmpty(_referenciaIncidente) ? null : _referenciaIncidente;
                }
            }
        }

        /// <summary>
        /// Libera la ventana de reutilización del incidente (la conexión volvió).
        /// </summary>
        internal static void Restablecer()
        {
            lock (Gate)
            {
                _referenciaIncidente = null;
                // Clearing the reference alone is enough to make the next failure start a new
                // outage; the time is reset as well.
                _ultimoFalloUtc = default;
            }
        }
    }
}
