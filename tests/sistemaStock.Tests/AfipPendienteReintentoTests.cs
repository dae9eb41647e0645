/*
 * Exercises AfipPendienteReintentoPolicy, which decides by age whether a pending voucher is
 * retried or sent to manual review. It also decides when a processing attempt counts as
 * interrupted, how the review message and summary read, and how long to wait before the next
 * retry. Every check passes the fixed Ahora instant as the current time, so the results depend on
 * the machine's time zone only where ToLocalTime is used.
 */
using System;
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class AfipPendienteReintentoTests
    {
        /// <summary>
        /// Fixed UTC instant used as "now" throughout.
        /// </summary>
        private static readonly DateTime Ahora = new(2026, 3, 20, 15, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void PendienteReciente_SeReintenta_YElViejoVaARevision()
        {
            // With the default limit, a voucher created two days ago is retried and one created
            // eight days ago goes to review.
            Assert.False(AfipPendienteReintentoPolicy.RequiereRevisionManual(Ahora.AddDays(-2), Ahora));
            Assert.True(AfipPendienteReintentoPolicy.RequiereRevisionManual(Ahora.AddDays(-8), Ahora));
            // Servicios (concepto 2/3) admiten hasta 10 días retroactivos.
            Assert.False(AfipPendienteReintentoPolicy.RequiereRevisionManual(
                Ahora.AddDays(-8), Ahora, AfipPendienteReintentoPolicy.DiasMaximosPara(2)));
            // Sin fecha de creación no se puede medir: siempre revisión.
            Assert.True(AfipPendienteReintentoPolicy.RequiereRevisionManual(default, Ahora));
        }

        [Fact]
        public void PendienteViejo_ConFechaDeComprobanteEnRango_SeReintenta()
        {
            // Local calendar day of Ahora, the base for the voucher dates below.
            var hoyLocal = Ahora.ToLocalTime().Date;
            // Creation nine days ago alone would force review, but a voucher dated yesterday stays
            // retryable; dated nine days back, it goes to review.
            Assert.False(AfipPendienteReintentoPolicy.RequiereRevisionManual(
                Ahora.AddDays(-9), Ahora, fechaComprobante: hoyLocal.AddDays(-1)));
            Assert.True(AfipPendienteReintentoPolicy.RequiereRevisionManual(
                Ahora.AddDays(-9), Ahora, fechaComprobante: hoyLocal.AddDays(-9)));
        }

        [Fact]
        public void Procesando_SeConsideraInterrumpidoALos15Minutos()
        {
            Assert.False(AfipPendienteReintentoPolicy.ProcesandoInterrumpido(Ahora.AddMinutes(-5), Ahora.AddHours(-1), Ahora));
            // Fifteen minutes since the last attempt already counts as interrupted, so the
            // boundary is inclusive.
            Assert.True(AfipPendienteReintentoPolicy.ProcesandoInterrumpido(Ahora.AddMinutes(-15), Ahora.AddHours(-1), Ahora));
            // Sin último intento cuenta la creación.
            Assert.True(AfipPendienteReintentoPolicy.ProcesandoInterrumpido(null, Ahora.AddMinutes(-20), Ahora));
        }

        [Fact]
        public void MensajeDeRevision_SeReconoceYElResumenCuentaAmbosMotivos()
        {
            // The built message must be recognised by IndicaRevisionPorAntiguedad, so the two must
            // change together; an unrelated connection message is not taken as an age-based
            // review.
            var mensaje = AfipPendienteReintentoPolicy.ConstruirMensajeRevision(7);
            Assert.True(AfipPendienteReintentoPolicy.IndicaRevisionPorAntiguedad(mensaje));
            Assert.False(AfipPendienteReintentoPolicy.IndicaRevisionPorAntiguedad("Sin conexión con ARCA"));

            Assert.Null(AfipPendienteReintentoPolicy.ConstruirResumenRevision(0, 0, null, Ahora));
            // 2 plus 1 gives the 3 vouchers in the text, and an oldest date three days back gives
            // "hace 3 días"; with zero of both, the summary is null.
            var resumen = AfipPendienteReintentoPolicy.ConstruirResumenRevision(2, 1, Ahora.AddDays(-3), Ahora);
            Assert.Contains("Hay 3 comprobante(s)", resumen);
            Assert.Contains("hace 3 días", resumen);
        }

        [Fact]
        public void EsperaRestante_NoSeAcortaPorUnRelojAdelantado()
        {
            var espera = TimeSpan.FromMinutes(10);
            Assert.Equal(TimeSpan.FromMinutes(6), AfipPendienteReintentoPolicy.EsperaRestante(Ahora.AddMinutes(-4), Ahora, espera));
            // A last attempt four minutes ago leaves 6 of 10 minutes. A last attempt five minutes
            // in the future yields the plain ten-minute wait rather than fifteen.
            Assert.Equal(espera, AfipPendienteReintentoPolicy.EsperaRestante(Ahora.AddMinutes(5), Ahora, espera));
        }
    }
}
