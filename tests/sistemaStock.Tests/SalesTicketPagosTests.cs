/*
 * Checks how a sale's payment lines become the payments printed on the ticket. A
 * PointReceiptSnapshot is read through IConfirmarVentaData, whose PagosRegistrados turns each
 * payment line into method, applied amount, amount received, change and currency. The two cases
 * show change applied to a single cash line and ignored when the payment is split.
 */
using System.Collections.Generic;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>Los pagos de una venta como los imprime el ticket.</summary>
    public class SalesTicketPagosTests
    {
        [Fact]
        public void UnPagoEnEfectivo_ConVuelto_ImprimeLoRecibidoYLoAplicado()
        {
            // Received 1000 with 200 change gives an applied amount of 1000 − 200 = 800. The
            // currency comes out as PES although the snapshot sets none.
            IConfirmarVentaData venta = new PointReceiptSnapshot
            {
                PaymentLines = new List<PagoDetalle> { new() { Metodo = "Efectivo", Monto = 1000m } },
                Vuelto = 200m
            };

            var pago = Assert.Single(venta.PagosRegistrados);
            Assert.Equal("Efectivo", pago.Forma);
            Assert.Equal(800m, pago.Importe);
            Assert.Equal(1000m, pago.Recibido);
            Assert.Equal(200m, pago.Vuelto);
            Assert.Equal("PES", pago.Moneda);
        }

        [Fact]
        public void PagosDivididos_NoLlevanVuelto()
        {
            IConfirmarVentaData venta = new PointReceiptSnapshot
            {
                PaymentLines = new List<PagoDetalle>
                {
                    new() { Metodo = "Efectivo", Monto = 600m },
                    new() { Metodo = "Tarjeta de débito", Monto = 400m }
                },
                Vuelto = 50m
            };

            // Vuelto 50 is set, yet each line keeps its full amount as both applied and received,
            // with zero change.
            Assert.Collection(venta.PagosRegistrados,
                efectivo => Assert.Equal((600m, 600m, 0m), (efectivo.Importe, efectivo.Recibido, efectivo.Vuelto)),
                tarjeta => Assert.Equal((400m, 400m, 0m), (tarjeta.Importe, tarjeta.Recibido, tarjeta.Vuelto)));
        }
    }
}
