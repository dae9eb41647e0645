/*
 * Carries the AFIP web-service settings: an environment flag, the issuer CUIT and point of sale,
 * the certificate path and passphrase, fixed WSFE endpoints for test and production, and a timeout
 * in seconds.
 */
using System.Runtime.CompilerServices;

namespace sistemaStock.Models
{
    public class AfipSettings
    {
        public bool IsProdEnvironment { get; set; } = false; // false = homologación, true = producción

        public long CuitEmisor { get; set; } = 0;
        public int PuntoVenta { get; set; } = 0;

        // Rutas de certificados
        public string CertPath { get; set; } = "";
        public string CertPassphrase { get; set; } = "";

        // URLs WSFE
        public string TestWsfeUrl => "https://wswhomo.afip.gov.ar/wsfev1/service.asmx";
        /// <summary>
        /// Both endpoint URLs are getter-only and return constants, so configuration can never
        /// override them.
        /// </summary>
        public string ProdWsfeUrl => "https://servicios1.afip.gov.ar/wsfev1/service.asmx";

        // Timeouts (segundos)
        public int TimeoutSeconds { get; set; } = 30;
    }
}
