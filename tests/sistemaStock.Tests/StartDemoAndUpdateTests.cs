/*
 * Checks the pure policy helpers behind the demo and update prompts. They decide when a demo or
 * updates-expiry warning is due and how a seen record suppresses it, whether closing the demo
 * waits for a sale in progress, which keys have the demo shape, the version floor for the Inno
 * bridge, and whether an update manifest is signed by a pinned key. Each test builds its own
 * values, and the only thing the tests share is the fixed Expira instant that every time is
 * measured from.
 */
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class StartDemoAndUpdateTests
    {
        /// <summary>
        /// Fixed expiry instant; the tests only use offsets from it, so its own value doesn't
        /// matter.
        /// </summary>
        private static readonly DateTimeOffset Expira = new(2026, 7, 28, 15, 0, 0, TimeSpan.Zero);

        [Fact]
        public void Demo_AvisoSeMuestraUnaVezPorMomento_YUnaExtensionLoReactiva()
        {
            // 20 hours before expiry is inside the one-day window but not the one-hour one, and
            // with no seen record (null) the one-day warning is pending.
            var ahora = Expira.AddHours(-20);
            Assert.Equal(DemoAvisoMomento.UnDia, DemoAvisosPolicy.AvisoPendiente(Expira, ahora, null));

            var vistos = DemoAvisosPolicy.MarcarVisto(null, Expira, DemoAvisoMomento.UnDia);
            Assert.Null(DemoAvisosPolicy.AvisoPendiente(Expira, ahora, vistos));
            // 30 minutes before expiry reaches the one-hour moment, which the record doesn't
            // cover.
            Assert.Equal(DemoAvisoMomento.UnaHora, DemoAvisosPolicy.AvisoPendiente(Expira, Expira.AddMinutes(-30), vistos));

            var extendida = Expira.AddDays(1);
            Assert.Equal(DemoAvisoMomento.UnDia, DemoAvisosPolicy.AvisoPendiente(extendida, extendida.AddHours(-20), vistos));
        }

        [Fact]
        public void Demo_CierreEsperaUnaVentaEnCurso_SoloHastaElLimite()
        {
            // 10 minutes past expiry with a sale in progress defers the close; without a sale it
            // closes. At 31 minutes it closes even with a sale, so the wait is capped between
            // those two values. A sale check that throws also leads to a close.
            Assert.Equal(DemoCierre.Diferir, DemoAvisosPolicy.DecidirCierre(Expira, Expira.AddMinutes(10), () => true));
            Assert.Equal(DemoCierre.Cerrar, DemoAvisosPolicy.DecidirCierre(Expira, Expira.AddMinutes(10), () => false));
            Assert.Equal(DemoCierre.Cerrar, DemoAvisosPolicy.DecidirCierre(Expira, Expira.AddMinutes(31), () => true));
            Assert.Equal(DemoCierre.Cerrar, DemoAvisosPolicy.DecidirCierre(Expira, Expira, () => throw new InvalidOperationException()));
        }

        [Fact]
        public void Actualizaciones_AvisoPorVencerYVencidas_UnaVezPorFecha()
        {
            // The epoch seconds arrive as a JSON string, not a number, and LeerHastaUtc must turn
            // them back into the same instant.
            using var json = System.Text.Json.JsonDocument.Parse("{\"updates_until_epoch\":\"" + Expira.ToUnixTimeSeconds() + "\"}");
            Assert.Equal(Expira, ActualizacionesAvisoPolicy.LeerHastaUtc(json.RootElement));

            // Three days before expiry the about-to-expire warning is pending.
            Assert.Equal(ActualizacionesAvisoMomento.PorVencer, ActualizacionesAvisoPolicy.AvisoPendiente(Expira, Expira.AddDays(-3), null));
            var vistos = ActualizacionesAvisoPolicy.MarcarVisto(null, Expira, ActualizacionesAvisoMomento.PorVencer);
            // Once PorVencer is marked seen, two days before expiry shows nothing. At expiry,
            // Vencidas is a separate moment that the record doesn't cover.
            Assert.Null(ActualizacionesAvisoPolicy.AvisoPendiente(Expira, Expira.AddDays(-2), vistos));
            Assert.Equal(ActualizacionesAvisoMomento.Vencidas, ActualizacionesAvisoPolicy.AvisoPendiente(Expira, Expira, vistos));

            // A day past expiry, the line is shown only when the first argument is false.
            Assert.False(ActualizacionesAvisoPolicy.DebeMostrarLinea(true, Expira, Expira.AddDays(1)));
            Assert.True(ActualizacionesAvisoPolicy.DebeMostrarLinea(false, Expira, Expira.AddDays(1)));
        }

        [Fact]
        public void Demo_ClaveConFormaDeDemo()
        {
            // Surrounding spaces are ignored and groups of five digits are accepted; groups of
            // letters are not.
            Assert.True(DemoAvisosPolicy.EsClaveDemo(" 12345-67890-12345-67890 "));
            Assert.False(DemoAvisosPolicy.EsClaveDemo("ABCD-EFGH-IJKL-MNOP"));
        }

        [Fact]
        public void Actualizacion_PuenteInnoNuncaBajaDeVersion()
        {
            Assert.True(UpdateVersionPolicy.AllowsInnoBridgeVersion("1.7.4", "1.7.4.0"));
            Assert.True(UpdateVersionPolicy.AllowsInnoBridgeVersion("1.8.0.0", "1.7.4.0"));
            Assert.False(UpdateVersionPolicy.AllowsInnoBridgeVersion("1.7.3.9", "1.7.4.0"));
            Assert.False(UpdateVersionPolicy.AllowsInnoBridgeVersion("latest", "1.7.4.0"));
        }

        [Fact]
        public void Actualizacion_ManifiestoSoloConFirmaDeUnaClaveFijada()
        {
            // Two fresh P-256 keys: editor signs the manifest and is pinned, while otro is never
            // pinned.
            using var editor = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            using var otro = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            var manifiesto = System.Text.Encoding.UTF8.GetBytes("{\"version\":\"1.8.0.0\",\"channel\":\"stable\"}");
            var firma = Convert.ToBase64String(editor.SignData(manifiesto, System.Security.Cryptography.HashAlgorithmName.SHA256));
            var fijadas = new[] { Convert.ToBase64String(editor.ExportSubjectPublicKeyInfo()) };

            Assert.True(UpdateManifestTrust.Verify(manifiesto, firma, fijadas).Trusted);
            // A null signature is reported with its own code, before any key is tried.
            Assert.Equal("MISSING_SIGNATURE", UpdateManifestTrust.Verify(manifiesto, null, fijadas).Code);
            Assert.False(UpdateManifestTrust.Verify(manifiesto, firma, new[] { Convert.ToBase64String(otro.ExportSubjectPublicKeyInfo()) }).Trusted);
            // Flipping one bit of the payload after signing makes the pinned key's check fail with
            // SIGNATURE_MISMATCH.
            manifiesto[2] ^= 1;
            Assert.Equal("SIGNATURE_MISMATCH", UpdateManifestTrust.Verify(manifiesto, firma, fijadas).Code);
        }
    }
}
