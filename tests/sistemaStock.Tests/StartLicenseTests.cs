/*
 * Checks how the offline license cache is evaluated. A cached entry is built for one key, device
 * PC-1 and Full mode, validated at a fixed instant, and Evaluate decides from the current time and
 * the caller's key, mode and device whether the entry can still be used, giving a reason code when
 * it can't.
 */
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class StartLicenseTests
    {
        private static readonly DateTimeOffset Validada = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// The entry is validated at Validada with status active and a second date 30 days later;
        /// the offline allowance does not follow that second date.
        /// </summary>
        private static LicenseOfflineCacheHelper.LicenseOfflineCacheEntry Entrada(string clave)
            => LicenseOfflineCacheHelper.BuildFullEntry(clave, "PC-1", "active", Validada, Validada.AddDays(30), null);

        [Fact]
        public void CacheOffline_DentroDelPlazo_Autoriza()
        {
            // The key is compared ignoring case. Three days after validation the entry is usable,
            // and its limit is validation plus FullOfflineGrace, not the 30-day date.
            var decision = LicenseOfflineCacheHelper.Evaluate(Entrada("ABCD-1234"), null, "abcd-1234", "Full", "PC-1", Validada.AddDays(3));
            Assert.True(decision.CanUse);
            Assert.Equal(Validada + LicenseOfflineCacheHelper.FullOfflineGrace, decision.AllowedUntilUtc);
        }

        [Fact]
        public void CacheOffline_Vencido_RelojAtrasado_OtroEquipo_NoAutoriza()
        {
            var entrada = Entrada("ABCD-1234");
            // Eight days after validation gives EXPIRED, so the grace is shorter than that. A
            // clock an hour behind the validation gives CLOCK_ROLLBACK instead of being accepted.
            Assert.Equal("EXPIRED", LicenseOfflineCacheHelper.Evaluate(entrada, null, "ABCD-1234", "Full", "PC-1", Validada.AddDays(8)).Reason);
            Assert.Equal("CLOCK_ROLLBACK", LicenseOfflineCacheHelper.Evaluate(entrada, null, "ABCD-1234", "Full", "PC-1", Validada.AddHours(-1)).Reason);
            Assert.Equal("DEVICE_MISMATCH", LicenseOfflineCacheHelper.Evaluate(entrada, null, "ABCD-1234", "Full", "PC-2", Validada).Reason);
            Assert.Equal("KEY_MISMATCH", LicenseOfflineCacheHelper.Evaluate(entrada, null, "OTRA-CLAVE", "Full", "PC-1", Validada).Reason);
            Assert.Equal("MODE_MISMATCH", LicenseOfflineCacheHelper.Evaluate(entrada, null, "ABCD-1234", "Demo", "PC-1", Validada).Reason);
        }
    }
}
