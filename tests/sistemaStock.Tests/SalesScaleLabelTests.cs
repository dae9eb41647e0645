/*
 * Covers scale labels, EAN-13 codes that carry a PLU and either a price or a weight. A profile
 * holds rules, and each rule lists the prefixes it accepts plus fixed-length segments.
 * ScaleLabelBarcodeParser.TryParse matches a code against an enabled profile's rules and fills the
 * PLU, amount or quantity. Codes are built from twelve chosen digits plus a computed check digit,
 * so each test controls the payload exactly. The first test also loads the installed scale presets
 * and label profiles and reads a sample with each.
 */
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class SalesScaleLabelTests
    {
        /// <summary>
        /// Appends the EAN-13 check digit. Digits in even indexes weigh 1 and odd indexes 3, and
        /// the digit lifts the sum to a multiple of ten. For 200123401250 the weighted sum is 32,
        /// so the digit is 8.
        /// </summary>
        private static string ConDigitoControl(string doce)
        {
            var suma = doce.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            return doce + ((10 - suma % 10) % 10);
        }

        /// <summary>
        /// An enabled 13-digit profile wrapping the given rules. A test that needs it disabled
        /// changes Enabled on the returned object.
        /// </summary>
        private static ScaleLabelBarcodeProfile Perfil(params ScaleLabelBarcodeRule[] reglas) =>
            new() { Id = "prueba", Name = "Prueba", Enabled = true, EanLength = 13, Rules = reglas.ToList() };

        /// <summary>
        /// Amount rule: after the two-digit prefix come a 5-digit PLU and a 5-digit value with 2
        /// decimals. In 200123401250 that reads PLU 01234 and 01250 as 12.50.
        /// </summary>
        private static ScaleLabelBarcodeRule ReglaImporte() => new()
        {
            Id = "importe",
            Kind = "product",
            Mode = "amount",
            Prefixes = new List<string> { "20", "21" },
            ValueType = "amount",
            ValueDecimals = 2,
            Segments = new List<ScaleLabelBarcodeSegment>
            {
                new() { Field = "plu", Len = 5 },
                new() { Field = "value", Len = 5 }
            }
        };

        [Fact]
        public void PresetsYPerfilesQueSeInstalan_SeCarganYLeen()
        {
            // Un preset por protocolo que lee ScaleService, listo para leer su trama.
            var presets = new ScalePresetService().GetPresets();
            // The presets must come back in this order, each building a config whose protocol
            // matches its position.
            Assert.Equal(new[] { ScaleProtocol.KretzAscii, ScaleProtocol.CyvotixEnq, ScaleProtocol.Dialog06, ScaleProtocol.MorettiAscii },
                presets.Select(p => ScaleConfigHelper.BuildFromPreset(p, "COM1").ProtocolEnum));
            var kretz = ScaleConfigHelper.BuildFromPreset(presets[0], "COM1");
            // The first preset reads the five digits 01250 in this frame as 1.250 kg.
            Assert.Equal(1.250m, ScaleService.InterpretFrame("\u000201250\u0003", kretz).Reading.WeightKg);

            // Sin perfil elegido, Ventas lee con el primero habilitado.
            var perfiles = new ScaleLabelBarcodeProfileService();
            // Two profiles are installed. Prefix 20 reads as an amount label with the first
            // enabled one, and ean13_peso reads prefix 21 as a weight with three decimals.
            Assert.Equal(2, perfiles.GetProfiles().Count);
            var parser = new ScaleLabelBarcodeParser();
            Assert.True(parser.TryParse(ConDigitoControl("200123401250"), perfiles.GetFirstEnabledProfile(), out var importe));
            Assert.Equal(("01234", 12.50m), (importe.Plu, importe.Amount));
            Assert.True(parser.TryParse(ConDigitoControl("210004201250"), perfiles.FindById("ean13_peso"), out var peso));
            Assert.Equal(("00042", 1.250m), (peso.Plu, peso.Quantity));
        }

        [Fact]
        public void EtiquetaDeImporte_SeLeePluEImporteSegunElPerfil()
        {
            var codigo = ConDigitoControl("210123401250");

            var ok = new ScaleLabelBarcodeParser().TryParse(codigo, Perfil(ReglaImporte()), out var resultado);

            Assert.True(ok);
            Assert.Equal("01234", resultado.Plu);
            Assert.Equal(12.50m, resultado.Amount);
            Assert.Null(resultado.Quantity);
            Assert.Equal("product", resultado.Kind);
            Assert.Equal("importe", resultado.MatchedRuleId);
            Assert.True(resultado.ChecksumValid);
        }

        [Fact]
        public void EtiquetaDePeso_ConTramoFijo_DaLaCantidadEnKilos()
        {
            // The literal segment sits right after the one-digit prefix. In 280042001250 the 8
            // must match it, then come PLU 0042 and value 001250, read with 3 decimals as 1.250.
            var regla = new ScaleLabelBarcodeRule
            {
                Id = "peso",
                Kind = "product",
                Mode = "weight",
                Prefixes = new List<string> { "2" },
                ValueType = "peso",
                ValueDecimals = 3,
                Segments = new List<ScaleLabelBarcodeSegment>
                {
                    new() { Field = "fixed", Len = 1, Literal = "8" },
                    new() { Field = "plu", Len = 4 },
                    new() { Field = "value", Len = 6 }
                }
            };
            var parser = new ScaleLabelBarcodeParser();

            Assert.True(parser.TryParse(ConDigitoControl("280042001250"), Perfil(regla), out var peso));
            Assert.Equal("0042", peso.Plu);
            Assert.Equal(1.250m, peso.Quantity);
            Assert.Null(peso.Amount);
            // El tramo fijo no coincide: ninguna regla lee el código.
            Assert.False(parser.TryParse(ConDigitoControl("270042001250"), Perfil(regla), out _));
        }

        [Fact]
        public void DigitoDeControlInvalido_SeRechazaSalvoQueSePermita()
        {
            var valido = ConDigitoControl("200123401250");
            // Adds one to the correct check digit, wrapping 9 to 0, so the result is wrong
            // whatever the original digit was.
            var invalido = valido[..12] + (char)('0' + (valido[12] - '0' + 1) % 10);
            var parser = new ScaleLabelBarcodeParser();

            Assert.False(parser.TryParse(invalido, Perfil(ReglaImporte()), out _));
            // With allowInvalidChecksum the payload is still read, and ChecksumValid records that
            // the check failed.
            Assert.True(parser.TryParse(invalido, Perfil(ReglaImporte()), out var aceptado, allowInvalidChecksum: true));
            Assert.False(aceptado.ChecksumValid);
            Assert.Equal(12.50m, aceptado.Amount);
        }

        [Fact]
        public void PerfilDeshabilitado_PrefijoAjenoOLargoDistinto_NoSeLeen()
        {
            var parser = new ScaleLabelBarcodeParser();
            var deshabilitado = Perfil(ReglaImporte());
            deshabilitado.Enabled = false;

            Assert.False(parser.TryParse(ConDigitoControl("200123401250"), deshabilitado, out _));
            // Prefix 29 is not among the rule's 20 and 21.
            Assert.False(parser.TryParse(ConDigitoControl("290123401250"), Perfil(ReglaImporte()), out _));
            // Eleven digits do not match the profile's EanLength of 13.
            Assert.False(parser.TryParse("20012340125", Perfil(ReglaImporte()), out _));
        }
    }
}
