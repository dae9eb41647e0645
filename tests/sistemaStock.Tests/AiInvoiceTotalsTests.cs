/*
 * Checks the invoice total check: a printed total is compared against the lines' net sum, then
 * against net plus tax and other charges, within a tolerance. Missing totals and totals that match
 * neither are reported as their own statuses.
 */
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class AiInvoiceTotalsTests
    {
        [Fact]
        public void TotalImpresoSeConciliaNetoOConIva()
        {
            var lineas = new[] { new InvoiceTotalLine(100m, 21m), new InvoiceTotalLine(50m, 10.5m) };

            // The net sum is 100 + 50 = 150, and 150.01 is within the 0.05 tolerance, so the check
            // stops at a plain match.
            var neto = InvoiceTotalReconciler.Reconcile(150.01m, lineas, 0.05m);
            Assert.Equal(InvoiceTotalStatus.Matches, neto.Status);

            // Reading the second value as a percentage, the tax is 100 × 21% + 50 × 10.5% = 26.25,
            // so 176.25 matches only with tax. With 4 in other charges the target becomes 180.25.
            var conIva = InvoiceTotalReconciler.Reconcile(176.25m, lineas, 0.05m);
            Assert.Equal(InvoiceTotalStatus.MatchesWithTax, conIva.Status);

            var conTributos = InvoiceTotalReconciler.Reconcile(180.25m, lineas, 0.05m, otrosTributos: 4m);
            Assert.Equal(InvoiceTotalStatus.MatchesWithTax, conTributos.Status);
        }

        [Fact]
        public void SinTotalImpresoODiferenciaSeInforman()
        {
            // A null rate means the line carries no tax, so the with-tax total can only equal the
            // net sum.
            var lineas = new[] { new InvoiceTotalLine(100m, null) };

            Assert.Equal(InvoiceTotalStatus.NoPrintedTotal, InvoiceTotalReconciler.Reconcile(null, lineas, 1m).Status);
            // Sin IVA en las líneas no se prueba el total con impuestos.
            Assert.Equal(InvoiceTotalStatus.Mismatch, InvoiceTotalReconciler.Reconcile(121m, lineas, 1m).Status);
        }
    }
}
