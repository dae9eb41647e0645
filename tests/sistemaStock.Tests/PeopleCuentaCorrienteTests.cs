/*
 * Checks how a current-account movement is shown. Sales go to the debit column and expose their
 * reference as a sale id, payments go to the credit column with the payment method added to the
 * description, and manual adjustments go to debit or credit by the sign of the amount.
 */
using sistemaStock.Models;
using sistemaStock.Ventanas;
using Xunit;

namespace sistemaStock.Tests
{
    public class PeopleCuentaCorrienteTests
    {
        /// <summary>
        /// Builds a row in pesos; only payments get a payment method, so only their description
        /// gains the method suffix.
        /// </summary>
        private static MovimientoCuentaCorrienteViewModel Fila(TipoMovimientoCuenta tipo, decimal importe, long? referenciaId = null) =>
            new(new MovimientoCuentaCorriente
            {
                TipoMovimiento = tipo,
                Importe = importe,
                ReferenciaId = referenciaId,
                MonedaId = "PES",
                Descripcion = "Mov",
                MetodoPago = tipo == TipoMovimientoCuenta.Pago ? "Efectivo" : null
            });

        [Fact]
        public void Resumen_VentaAlDebe_PagoAlHaber_AjusteSegunSigno()
        {
            // A positive sale of 1500 fills only the debit column.
            var venta = Fila(TipoMovimientoCuenta.Venta, 1500m, referenciaId: 7);
            Assert.NotNull(venta.ImporteDebeDisplay);
            Assert.Null(venta.ImporteHaberDisplay);
            Assert.Equal(7, venta.VentaId);

            // The payment carries reference 7 too, yet VentaId must be null, because only sale
            // rows expose the reference as a sale id.
            var pago = Fila(TipoMovimientoCuenta.Pago, -500m, referenciaId: 7);
            Assert.Null(pago.ImporteDebeDisplay);
            Assert.NotNull(pago.ImporteHaberDisplay);
            Assert.Null(pago.VentaId);
            Assert.Equal("Mov | Metodo: Efectivo", pago.Descripcion);

            // A negative adjustment is labeled in the customer's favor and shown as credit; a
            // positive one is labeled against and shown as debit.
            var aFavor = Fila(TipoMovimientoCuenta.AjusteManual, -50m);
            Assert.Equal("Ajuste a favor", aFavor.TipoMovimientoDisplay);
            Assert.NotNull(aFavor.ImporteHaberDisplay);
            Assert.Null(aFavor.ImporteDebeDisplay);

            var contra = Fila(TipoMovimientoCuenta.AjusteManual, 50m);
            Assert.Equal("Ajuste contra", contra.TipoMovimientoDisplay);
            Assert.NotNull(contra.ImporteDebeDisplay);
        }
    }
}
