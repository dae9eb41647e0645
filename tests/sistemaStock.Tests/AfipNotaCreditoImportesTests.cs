/*
 * Checks the AfipNotaHelper arithmetic that caps a credit note at what remains of its invoice. It
 * also checks how an invoice type maps to a note code and letter.
 */
using System.Collections.Generic;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    public class AfipNotaCreditoImportesTests
    {
        [Fact]
        public void NotaDeCredito_NoPuedeSuperarLoQueQuedaDeSuFactura()
        {
            // The expected 500 equals 300 from the issued credit plus 200 from the pending one
            // taken by magnitude. The rejected credit and the debit note add nothing.
            var previas = new List<NotaAfip>
            {
                new() { TipoNota = "Credito", Estado = "Emitida", Total = 300m },
                new() { TipoNota = "Credito", Estado = "Pendiente", Total = -200m },
                new() { TipoNota = "Credito", Estado = "Rechazada", Total = 900m },
                new() { TipoNota = "Debito", Estado = "Emitida", Total = 50m }
            };

            var acreditado = AfipNotaHelper.CalcularAcreditadoPrevio(previas);
            // 1210 minus the 500 already credited leaves 710 available.
            var disponible = AfipNotaHelper.CalcularDisponibleAcreditable(1210m, acreditado);

            Assert.Equal(500m, acreditado);
            Assert.Equal(710m, disponible);
            // Against 710, a note of 710.05 still passes and 710.06 fails, so the cap admits up to
            // five cents over.
            Assert.False(AfipNotaHelper.SuperaTopeAcreditable(710.05m, disponible));
            Assert.True(AfipNotaHelper.SuperaTopeAcreditable(710.06m, disponible));
            // Una factura ya cubierta no deja saldo negativo.
            Assert.Equal(0m, AfipNotaHelper.CalcularDisponibleAcreditable(400m, acreditado));
        }

        [Fact]
        public void NotaDeUnaFactura_TomaElCodigoDeSuLetra()
        {
            // Invoice type 6 with a credit note gives code 8 and letter B, type 1 with a debit
            // note gives code 2 and letter A, and Ninguna makes the mapping fail.
            Assert.True(AfipNotaHelper.TryMapNotaDesdeFactura(6, AfipNotaTipo.Credito, out var codigo, out var letra));
            Assert.Equal((8, "B"), (codigo, letra));
            Assert.True(AfipNotaHelper.TryMapNotaDesdeFactura(1, AfipNotaTipo.Debito, out codigo, out letra));
            Assert.Equal((2, "A"), (codigo, letra));
            Assert.False(AfipNotaHelper.TryMapNotaDesdeFactura(6, AfipNotaTipo.Ninguna, out _, out _));
        }
    }
}
