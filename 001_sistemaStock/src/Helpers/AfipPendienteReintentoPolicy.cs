using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Reglas puras (sin IO) para reintento automático de AFIP pendientes y resúmenes.
    /// </summary>
    internal static class AfipPendienteReintentoPolicy
    {
        /// <summary>Límite general en días. No reintentar automáticamente si el comprobante es más viejo.</summary>
        internal const int DiasMaximosParaReintentoAutomatico = 5;

        /// <summary>Servicios (concepto 2/3): AFIP admite autorizar hasta 10 días corridos con fecha retroactiva.</summary>
        internal const int DiasMaximosParaReintentoAutomaticoServicios = 10;

        /// <summary>
        /// Días de antigüedad hasta los que cada concepto puede reintentarse solo: servicios
        /// (2/3) aceptan hasta 10 días corridos retroactivos; productos hasta 5.
        /// </summary>
        internal static int DiasMaximosPara(int concepto)
        {
            // Concepts 2 and 3 get the 10-day window; every other value, including unknown ones,
            // gets 5.
            return concepto is 2 or 3
                ? DiasMaximosParaReintentoAutomaticoServicios
                : DiasMaximosParaReintentoAutomatico;
        }

        internal const string ClaveAlertaRequiereRevision = "AFIP-PendientesRequierenRevision";

        private const string InicioMensajeRevision = "Un comprobante fiscal quedó pendiente hace ";
        private const string MedioMensajeRevision = " día(s) y no se reintenta automáticamente ";

        /// <summary>Tiempo en Procesando a partir del cual la emisión se considera interrumpida.</summary>
        internal static readonly TimeSpan ProcesandoInterrumpidoDesde = TimeSpan.FromMinutes(15);

        internal static DateTime NormalizarAUtc(DateTime valor)
        {
            return valor.Kind switch
            {
                DateTimeKind.Utc => valor,
                DateTimeKind.Local => valor.ToUniversalTime(),
                _ => DateTime.SpecifyKind(valor, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// True si el pendiente es demasiado viejo: FechaCreacion es anterior al máximo permitido
        /// y la fecha del comprobante (si la hay) no cae dentro de ese rango.
        /// </summary>
        internal static bool RequiereRevisionManual(
            DateTime fechaCreacion,
            DateTime ahoraUtc,
            int diasMaximos = DiasMaximosParaReintentoAutomatico,
            DateTime? fechaComprobante = null)
        {
            // A pending entry with no creation date cannot be aged, so it always goes to manual
            // review.
            if (fechaCreacion == default)
                return true;

            // At least one day is enforced, so zero or negative values cannot send everything to
            // review at once.
            int maxDias = Math.Max(1, diasMaximos);
            DateTime limite = NormalizarAUtc(ahoraUtc).AddDays(-maxDias);
            // Pending entries created within the window are always retried, whatever their
            // document date.
            if (NormalizarAUtc(fechaCreacion) >= limite)
                return false;

            // AFIP admite autorizar hasta N días corridos atrás (no solo hábiles):
            // si el comprobante es más nuevo que el máximo, todavía se puede corregir la fecha.
            DateTime hoyLocal = NormalizarAUtc(ahoraUtc).ToLocalTime().Date;
            // The document date is compared in local calendar days and must not be in the future;
            // e.g. with 5 days and today the 10th, dates from the 5th to the 10th still allow a
            // retry.
            if (fechaComprobante is DateTime fechaCbte
                && fechaCbte != default
                && fechaCbte.Date <= hoyLocal
                && fechaCbte.Date >= hoyLocal.AddDays(-maxDias))
            {
                return false;
            }

            return true;
        }

        internal static TimeSpan EsperaRestante(DateTime ultimoEnvio, DateTime ahoraUtc, TimeSpan espera)
        {
            TimeSpan transcurrido = NormalizarAUtc(ahoraUtc) - NormalizarAUtc(ultimoEnvio);
            // A send time in the future, such as after a clock change, counts as zero elapsed so
            // the full wait still applies.
            if (transcurrido < TimeSpan.Zero)
                transcurrido = TimeSpan.Zero;
            // A negative result means the wait is already over.
            return espera - transcurrido;
        }

        internal static bool IndicaRevisionPorAntiguedad(string? error)
        {
            // This must match the text built by ConstruirMensajeRevision; changing either constant
            // breaks detection of errors already stored.
            string t = (error ?? string.Empty).TrimStart();
            return t.StartsWith(InicioMensajeRevision, StringComparison.Ordinal)
                && t.Contains(MedioMensajeRevision, StringComparison.Ordinal);
        }

        /// <summary>
        /// True si la emisión quedó en estado <c>Procesando</c> al menos
        /// <see cref="ProcesandoInterrumpidoDesde"/> desde el último intento (o desde su creación).
        /// </summary>
        internal static bool ProcesandoInterrumpido(DateTime? ultimoIntento, DateTime fechaCreacion, DateTime ahoraUtc)
        {
            DateTime referencia = ultimoIntento.HasValue && ultimoIntento.Value != default
                ? ultimoIntento.Value
                : fechaCreacion;
            // With no usable reference date the emission is treated as interrupted instead of
            // waiting forever.
            if (referencia == default)
                return true;
            return NormalizarAUtc(ahoraUtc) - NormalizarAUtc(referencia) >= ProcesandoInterrumpidoDesde;
        }

        internal static string ConstruirMensajeProcesandoInterrumpido(bool hayNumeroVerificable)
        {
            return hayNumeroVerificable
                ? "La emisión de este comprobante quedó interrumpida (cierre del programa o corte de luz). " +
                "Se verifica en ARCA antes de emitir otro."
                : "La emisión de este comprobante quedó interrumpida y no hay un número verificable. " +
                "Revisá el comprobante en ARCA antes de autorizar otra emisión.";
        }

        internal static int DiasDesde(DateTime fecha, DateTime ahoraUtc)
        {
            if (fecha == default)
                return 0;
            double dias = (NormalizarAUtc(ahoraUtc) - NormalizarAUtc(fecha)).TotalDays;
            // Whole days are rounded down and future dates give 0, e.g. 2.9 days gives 2.
            return dias > 0 ? (int)Math.Floor(dias) : 0;
        }

        internal static string ConstruirMensajeRevision(int dias)
        {
            return InicioMensajeRevision + dias + MedioMensajeRevision +
                "para no emitirlo con fecha vieja. Revisalo en Informes → Historial (comprobar si ya se emitió).";
        }

        /// <summary>
        /// True si descartar el pendiente es seguro: no hay monitor activo
        /// o el monitor ya confirmó conexión con ARCA.
        /// </summary>
        internal static bool PuedeDescartarsePendiente(bool hayMonitorDeConexion, bool conectado)
        {
            // With a monitor present, discarding waits until a connection is confirmed.
            return !hayMonitorDeConexion || conectado;
        }

        /// <summary>
        /// Resumen unificado para avisos: comprobantes fiscales que quedaron en revisión manual
        /// (antigüedad por error de reintento o emisión interrumpida).
        /// </summary>
        internal static string? ConstruirResumenRevision(
            int conError,
            int interrumpidos,
            DateTime? masAntiguo,
            DateTime ahoraUtc)
        {
            int total = conError + interrumpidos;
            // Returns null when there is nothing to report, so callers can skip the notice.
            if (total <= 0)
                return null;

            string antiguedad = masAntiguo is DateTime de && de != default
                ? $" El más antiguo es de hace {DiasDesde(de, ahoraUtc)} días."
                : string.Empty;

            return $"Hay {total} comprobante(s) fiscal(es) que requiere(n) revisión " +
                $"({conError} con error, {interrumpidos} con emisión interrumpida)." + antiguedad +
                " Revisalos en Informes → Historial sin reemitir a ciegas.";
        }
    }
}
