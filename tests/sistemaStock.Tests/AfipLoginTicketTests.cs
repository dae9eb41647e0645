/*
 * Checks CmsHelper.BuildLoginCms together with the certificate settings it depends on. The
 * constructor saves the path, password, CUIT and production flag. It then writes a fresh
 * self-signed PFX whose subject carries CUIT 20123456786 and turns production mode off. Dispose
 * restores all four settings and deletes the file. Each test sets CuitEmisor itself. A matching
 * CUIT yields a signed CMS whose content is the TRA. A different CUIT throws
 * AfipConfigurationException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using sistemaStock.Helpers;
using sistemaStock.Properties;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// El pedido de ticket de acceso (TRA) firmado en CMS con el certificado PFX configurado.
    /// </summary>
    [Collection("AfipSettings")]
    public class AfipLoginTicketTests : IDisposable
    {
        private readonly string _pfxPath = Path.Combine(Path.GetTempPath(), $"afip-prueba-{Guid.NewGuid():N}.pfx");
        /// <summary>
        /// The settings are process-wide, so the prior values are restored after each test.
        /// </summary>
        private readonly (string Ruta, string Clave, long Cuit, bool Produccion) _previo;

        public AfipLoginTicketTests()
        {
            _previo = (Settings.Default.RutaCertificadoPfx, Settings.Default.PasswordCertificado,
                Settings.Default.CuitEmisor, Settings.Default.AfipModoProduccion);

            using var rsa = RSA.Create(2048);
            var pedido = new CertificateRequest("CN=prueba, SERIALNUMBER=CUIT 20123456786", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            File.WriteAllBytes(_pfxPath, cert.Export(X509ContentType.Pfx, "clave"));

            Settings.Default.RutaCertificadoPfx = _pfxPath;
            Settings.Default.PasswordCertificado = "clave";
            Settings.Default.AfipModoProduccion = false;
        }

        public void Dispose()
        {
            Settings.Default.RutaCertificadoPfx = _previo.Ruta;
            Settings.Default.PasswordCertificado = _previo.Clave;
            Settings.Default.CuitEmisor = _previo.Cuit;
            Settings.Default.AfipModoProduccion = _previo.Produccion;
            File.Delete(_pfxPath);
        }

        [Fact]
        public void Tra_SaleFirmadoConElCertificado_ParaElServicioPedido()
        {
            Settings.Default.CuitEmisor = 20123456786;

            var cms = new SignedCms();
            cms.Decode(Convert.FromBase64String(CmsHelper.BuildLoginCms("wsfe")));
            // verifySignatureOnly checks the signature against the embedded certificate without
            // building a trust chain, which a self-signed certificate could not pass.
            cms.CheckSignature(verifySignatureOnly: true);

            var tra = Encoding.UTF8.GetString(cms.ContentInfo.Content);
            Assert.Contains("<service>wsfe</service>", tra);
            // With AfipModoProduccion false, the TRA's destination names the wsaahomo service.
            Assert.Contains("<destination>cn=wsaahomo,o=afip,c=ar,serialNumber=CUIT 33693450239</destination>", tra);
            Assert.Contains("SERIALNUMBER=CUIT 20123456786", cms.SignerInfos[0].Certificate.Subject);
        }

        [Fact]
        public void CertificadoDeOtroCuit_SeRechazaAntesDeFirmar()
        {
            Settings.Default.CuitEmisor = 30711111112;

            var ex = Assert.Throws<AfipConfigurationException>(() => CmsHelper.BuildLoginCms("wsfe"));
            // The message shows the certificate's CUIT split 2-8-1 with dashes: 20123456786
            // becomes 20-12345678-6. It is not the configured 30711111112.
            Assert.Contains("20-12345678-6", ex.Message);
        }
    }
}
