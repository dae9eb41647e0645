/*
 * Tests the scale side of sales. ScaleService.InterpretFrame turns one raw frame into a reading or
 * a failure reason according to a ScaleConfig. ReadWeightDetailedAsync reports a disabled scale as
 * not configured, and ScaleReadMessages turns that result into a status text.
 * ScaleLabelBarcodeRuntimeHelper builds a custom label profile from settings values, which the
 * label parser then reads.
 */
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class SalesScaleTests
    {
        [Fact]
        public void TramaKretz_SeEscalaConLosDecimalesYMarcaEstabilidad()
        {
            // WeightDecimals 3 scales the digits 01250 to 1.250.
            var config = new ScaleConfig { Enabled = true, PortName = "COM1", Protocol = "KretzAscii", WeightDecimals = 3 };

            var estable = ScaleService.InterpretFrame("\u000201250\u0003", config);
            // This frame carries a trailing i, and the reading it gives is unstable with status
            // Inestable.
            var inestable = ScaleService.InterpretFrame(" 01250 i", config);

            Assert.Equal(ScaleReadFailure.None, estable.Failure);
            Assert.Equal(1.250m, estable.Reading.WeightKg);
            Assert.True(estable.Reading.IsStable);
            Assert.False(inestable.Reading.IsStable);
            Assert.Equal("Inestable", inestable.Reading.Status);
        }

        [Fact]
        public void TramasSinPesoOSobrecarga_DanElMotivo()
        {
            // No protocol is set on this config. It reads +002,500kg as 2.5, while a frame with no
            // digits is Unreadable and a blank one is NoData.
            var generica = new ScaleConfig { Enabled = true, PortName = "COM1" };
            var dialog = new ScaleConfig { Enabled = true, PortName = "COM1", Protocol = "dialog06" };

            Assert.Equal(ScaleReadFailure.NoData, ScaleService.InterpretFrame("  ", generica).Failure);
            Assert.Equal(ScaleReadFailure.Unreadable, ScaleService.InterpretFrame("ST,GS,kg", generica).Failure);
            Assert.Equal(2.5m, ScaleService.InterpretFrame("ST,GS,+002,500kg", generica).Reading.WeightKg);
            // Under dialog06, OL still yields a reading rather than a failure: zero weight with
            // status Sobrecarga.
            var sobrecarga = ScaleService.InterpretFrame("OL", dialog).Reading;
            Assert.Equal(0m, sobrecarga.WeightKg);
            Assert.Equal("Sobrecarga", sobrecarga.Status);
        }

        [Fact]
        public async Task BalanzaDeshabilitada_NoAbrePuertoYSeExplica()
        {
            var config = new ScaleConfig { Enabled = false, PortName = "COM1", Mode = "Request" };

            var resultado = await new ScaleService().ReadWeightDetailedAsync(config);

            Assert.Null(resultado.Reading);
            Assert.Equal(ScaleReadFailure.NotConfigured, resultado.Failure);
            Assert.Equal("no configurada", ScaleReadMessages.Status(resultado, config));
            // The Mode string maps onto the ScaleMode enum regardless of Enabled.
            Assert.Equal(ScaleMode.Request, config.ModeEnum);
            // A request can be given as a control-code name or a hex literal: enq gives 0x05, and
            // 0x57 gives the single byte 0x57.
            Assert.Equal(new byte[] { 0x05 }, ScaleService.BuildRequestBytes("enq"));
            Assert.Equal(new byte[] { 0x57 }, ScaleService.BuildRequestBytes("0x57"));
        }

        [Fact]
        public void PerfilPersonalizado_LeeEtiquetasDePesoConLosDatosDeAjustes()
        {
            // Arguments are the prefixes separated by semicolons, PLU length, value length,
            // decimals and mode. A two-digit prefix plus 5 + 4 leaves the twelve data digits
            // short, so the build fails with an error, while 5 + 5 fills them.
            Assert.False(ScaleLabelBarcodeRuntimeHelper.TryBuildCustomProfile("20", 5, 4, 3, "Weight", out _, out var error));
            Assert.NotNull(error);

            Assert.True(ScaleLabelBarcodeRuntimeHelper.TryBuildCustomProfile("20;21", 5, 5, 3, "Weight", out var perfil, out _));
            // 20 + PLU 00042 + 01250 gramos (3 decimales) + dígito de control.
            Assert.True(new ScaleLabelBarcodeParser().TryParse("2000042012502", perfil, out var resultado));
            Assert.Equal("00042", resultado.Plu);
            Assert.Equal(1.250m, resultado.Quantity);
            Assert.Equal("weight", resultado.Mode);
        }
    }
}
