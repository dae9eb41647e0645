/*
 * Checks VentasSetupChecklist. It derives the Mercado Pago charge state from six flags, then
 * builds the sales setup panel, its progress text and whether each item can be acted on from a
 * VentasSetupInput.
 */
using System.Linq;
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class SalesVentasSetupTests
    {
        [Fact]
        public void EstadoDeMercadoPago_SegunVinculoTerminalYQr()
        {
            // Only the first and sixth flags differ between these cases: the first off gives
            // NoDisponible, and the sixth on gives CuentaIncompatible.
            Assert.Equal(MercadoPagoChargeState.NoDisponible, VentasSetupChecklist.ResolveMercadoPago(false, true, true, true, true, false));
            Assert.Equal(MercadoPagoChargeState.CuentaIncompatible, VentasSetupChecklist.ResolveMercadoPago(true, true, true, true, true, true));
            Assert.Equal(MercadoPagoChargeState.SinVincular, VentasSetupChecklist.ResolveMercadoPago(true, false, false, false, false, false));
            // The only difference from the next case is the fourth flag, which alone separates
            // QR-only from Point and QR.
            Assert.Equal(MercadoPagoChargeState.ListoQr, VentasSetupChecklist.ResolveMercadoPago(true, true, true, false, true, false));
            Assert.Equal(MercadoPagoChargeState.ListoPointYQr, VentasSetupChecklist.ResolveMercadoPago(true, true, true, true, true, false));
        }

        [Fact]
        public void Panel_SeOcultaRecienConTodoListo()
        {
            // This input has an empty second text, the ListoQr state and its last flag off, and
            // counts 3 of 5 ready. The Posnet item is not actionable in that state.
            var pendiente = VentasSetupChecklist.Build(new VentasSetupInput(
                "Almacén Don José", "", "EPSON TM-T20", true, MercadoPagoChargeState.ListoQr, true, true, false));
            var listo = VentasSetupChecklist.Build(new VentasSetupInput(
                "Almacén Don José", "Mitre 100", "EPSON TM-T20", true, MercadoPagoChargeState.ListoPointYQr, true, true, true));

            Assert.True(pendiente.ShowPanel);
            Assert.Equal("3 de 5 listos", pendiente.ProgressText);
            Assert.False(pendiente.Items.Single(i => i.Kind == VentasSetupItemKind.Posnet).CanAct);
            // Only when every input is complete does the panel hide.
            Assert.False(listo.ShowPanel);
        }
    }
}
