/*
 * Checks VAT-included pricing. IvaCalculationHelper.Calcular takes each line's quantity, gross
 * unit price and VAT rate plus a discount amount. It returns the gross total split into net and
 * VAT, with a subtotal for each rate.
 */
using System.Linq;
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class SalesPreciosTests
    {
        [Fact]
        public void IvaIncluido_SeDesglosaPorAlicuota_YElDescuentoBajaElTotal()
        {
            // Worked numbers: 2 × 121 at 21% is 242 gross, 200 net and 42 VAT. 1 × 110.5 at 10.5%
            // is 100 net and 10.5 VAT. Together they make 352.5 = 300 + 52.5.
            var lineas = new[]
            {
                new IvaCalculationHelper.LineaInput(2m, 121m, 21m),
                new IvaCalculationHelper.LineaInput(1m, 110.5m, 10.5m)
            };

            var sinDescuento = IvaCalculationHelper.Calcular(lineas, 0m);
            var conDescuento = IvaCalculationHelper.Calcular(lineas, 35.25m);

            Assert.Equal(352.5m, sinDescuento.TotalConIva);
            Assert.Equal(300m, sinDescuento.SubtotalNeto);
            Assert.Equal(52.5m, sinDescuento.IvaTotal);
            Assert.Equal(2, sinDescuento.TotalesPorAlicuota.Count);
            Assert.Equal(42m, sinDescuento.TotalesPorAlicuota.Single(a => a.Alicuota == 21m).Iva);

            // The discount comes off the gross total, 352.5 − 35.25 = 317.25, and net plus VAT
            // must still add up to it exactly.
            Assert.Equal(317.25m, conDescuento.TotalConIva);
            Assert.Equal(conDescuento.TotalConIva, conDescuento.SubtotalNeto + conDescuento.IvaTotal);
        }

        [Fact]
        public void IvaIncluido_ConUnaDevolucion_ElNetoYElIvaBajanConElTotal()
        {
            // Dos unidades vendidas y una devuelta en el mismo comprobante: queda una a 121.
            var calculo = IvaCalculationHelper.Calcular(new[]
            {
                new IvaCalculationHelper.LineaInput(2m, 121m, 21m),
                new IvaCalculationHelper.LineaInput(-1m, 121m, 21m)
            }, 0m);

            // The negative quantity offsets the sale: 242 − 121 = 121 gross, split as 100 net and
            // 21 VAT.
            Assert.Equal(121m, calculo.TotalConIva);
            Assert.Equal(100m, calculo.SubtotalNeto);
            Assert.Equal(21m, calculo.IvaTotal);
        }
    }
}
