/*
 * Checks CUIT check digits and which field AfipReceptorValidacion.Validar points to when the
 * receiver data doesn't fit the invoice letter.
 */
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class AfipReceptorValidacionTests
    {
        [Fact]
        public void FacturaA_ConCuitValidoDeInscripto_EsAceptada()
        {
            Assert.True(AfipReceptorValidacion.CuitValido("20123456786"));
            // Null means accepted; the CUIT written with dashes still validates.
            Assert.Null(AfipReceptorValidacion.Validar("A", "IVA Responsable Inscripto", "CUIT",
                "20-12345678-6", "Comercio SA", "Calle 1", 1000m));
        }

        [Fact]
        public void Receptor_Invalido_SeñalaElCampo()
        {
            // Changing only the check digit flags NumeroDocumento, and letter B for a Monotributo
            // receiver flags Comprobante. A final consumer without identification at exactly the
            // threshold amount flags TipoDocumento, so the threshold is inclusive.
            Assert.Equal(AfipReceptorCampo.NumeroDocumento, AfipReceptorValidacion.Validar("A",
                "IVA Responsable Inscripto", "CUIT", "20123456787", "Comercio SA", "Calle 1", 1m).Campo);
            Assert.Equal(AfipReceptorCampo.Comprobante, AfipReceptorValidacion.Validar("B",
                "Monotributo", "CUIT", "20123456786", "Comercio SA", "Calle 1", 1m).Campo);
            Assert.Equal(AfipReceptorCampo.TipoDocumento, AfipReceptorValidacion.Validar("B",
                "Consumidor Final", AfipReceptorValidacion.TipoConsumidorFinal, "", "", "",
                AfipReceptorValidacion.UmbralIdentificacionConsumidorFinal).Campo);
        }
    }
}
