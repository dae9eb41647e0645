/*
 * Pins two helpers used while scanning in sales. One is the quantity typed as digits and an
 * asterisk before a scan. The other is the round trip of a quote barcode payload, whose last
 * character is a control digit.
 */
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class SalesEscaneoTests
    {
        [Fact]
        public void CantidadAntesDelEscaneo_SeTomaDeNAsterisco()
        {
            // Surrounding spaces are tolerated. The cases below show that 0, 1000 and decimal
            // quantities are all rejected.
            Assert.True(ScanQuantityShortcut.TryParse(" 12* ", out var cantidad));
            Assert.Equal(12, cantidad);
            Assert.Equal("Cantidad x12 · Esc", ScanQuantityShortcut.TextoIndicador(cantidad));

            Assert.False(ScanQuantityShortcut.TryParse("0*", out _));
            Assert.False(ScanQuantityShortcut.TryParse("1000*", out _));
            Assert.False(ScanQuantityShortcut.TryParse("1.5*", out _));
            // A partial entry of digits only still counts as a possible quantity prefix. One with
            // a letter does not.
            Assert.True(ScanQuantityShortcut.EsPrefijoDeCantidad("12"));
            Assert.False(ScanQuantityShortcut.EsPrefijoDeCantidad("12a"));
        }

        [Fact]
        public void CodigoDePresupuesto_IdaYVuelta_YRechazaUnDigitoDeControlErrado()
        {
            var codigo = PresupuestoBarcodeHelper.CreatePayload(1000);

            Assert.StartsWith("SP2RS", codigo);
            // Parsing is expected to accept the payload in lower case and return the same id.
            Assert.True(PresupuestoBarcodeHelper.TryParsePayload(codigo.ToLowerInvariant(), out var id));
            Assert.Equal(1000, id);

            // Replaces only the last character with a different digit, so the control check must
            // reject the payload.
            var ultimo = codigo[^1];
            var errado = codigo[..^1] + (ultimo == '0' ? '1' : '0');
            Assert.False(PresupuestoBarcodeHelper.TryParsePayload(errado, out _));
            Assert.True(PresupuestoBarcodeHelper.LooksLikePayloadPrefix("SP"));
        }
    }
}
