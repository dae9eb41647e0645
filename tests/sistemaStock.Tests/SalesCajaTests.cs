/*
 * Checks the cash-drawer cascade that ReporteCajaEfectivo derives from a ReporteCajaDto. Both
 * tests share one report fixture, so every expected number traces back to its opening, expected
 * and counted cash, payment-method totals and movements. The first test pins opening, cash
 * takings, other cash entries, deduced outflows and difference. The second pins which payment
 * methods are listed apart from cash.
 */
using System.Collections.Generic;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    public class SalesCajaTests
    {
        /// <summary>
        /// The cash method is written " efectivo" with a leading space and lower case, and still
        /// counts as the 500 of cash takings. Transfer carries a zero total, so the zero-total
        /// exclusion is exercised too.
        /// </summary>
        private static ReporteCajaDto Reporte() => new()
        {
            TotalAperturas = 1000m,
            CajaEsperada = 1400m,
            CajaContada = 1350m,
            DiferenciaCaja = -50m,
            TotalesPorMetodoPago = new List<MetodoPagoTotal>
            {
                new() { MetodoPago = " efectivo", Total = 500m },
                new() { MetodoPago = "Tarjeta de débito", Total = 800m },
                new() { MetodoPago = "Cuenta Corriente", Total = 300m },
                new() { MetodoPago = "Transferencia", Total = 0m }
            },
            MovimientosCaja = new List<CajaMovimientoResumen>
            {
                new() { Tipo = "Aporte", Metodo = "Efectivo", MontoArs = 100m },
                new() { Tipo = "IngresoManual", Metodo = "Transferencia", MontoArs = 70m },
                new() { Tipo = "Retiro", Metodo = "Efectivo", MontoArs = 200m }
            }
        };

        [Fact]
        public void CascadaDeEfectivo_SumaCobrosYEntradas_YDeduceLasSalidas()
        {
            var cascada = ReporteCajaEfectivo.Calcular(Reporte());

            Assert.Equal(1000m, cascada.Apertura);
            Assert.Equal(500m, cascada.CobrosEfectivo);
            // Sólo el aporte en efectivo entra a la caja física; el ingreso por transferencia no.
            Assert.Equal(100m, cascada.OtrasEntradas);
            // Entries are cash takings plus other cash entries: 500 + 100 = 600.
            Assert.Equal(600m, cascada.Entradas);
            // 1000 + 500 + 100 - 1400 esperado.
            Assert.Equal(200m, cascada.Salidas);
            // Matches the report's DiferenciaCaja: 1350 counted minus 1400 expected.
            Assert.Equal(-50m, cascada.Diferencia);
        }

        [Fact]
        public void OtrosCobros_DejaFueraEfectivoCuentaCorrienteYTotalesEnCero()
        {
            var otros = ReporteCajaEfectivo.OtrosCobros(Reporte());

            // Cash, current account and the zero-total transfer are all expected to drop out,
            // leaving only the debit card.
            var metodo = Assert.Single(otros);
            Assert.Equal("Tarjeta de débito", metodo.MetodoPago);
        }
    }
}
