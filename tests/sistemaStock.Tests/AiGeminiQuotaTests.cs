using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Cuotas de Gemini por modelo y plan, y la calibración del ritmo ante una respuesta 429.
    /// </summary>
    public class AiGeminiQuotaTests
    {
        [Fact]
        public void CuotaSaleDelModeloYDelPlan()
        {
            var gratis = GeminiModelQuota.GetFor("gemini-3.1-flash-lite", GeminiQuotaPlan.Free);
            Assert.Equal(15, gratis.RequestsPerMinute);
            Assert.Equal(500, gratis.RequestsPerDay);

            // Un modelo que el plan no lista toma el valor por defecto del plan.
            Assert.Equal(GeminiModelQuota.DefaultFor(GeminiQuotaPlan.Tier1).RequestsPerMinute,
                GeminiModelQuota.GetFor("modelo-desconocido", GeminiQuotaPlan.Tier1).RequestsPerMinute);
        }

        [Fact]
        public void Respuesta429BajaElRitmoAlOchentaPorCiento()
        {
            var settings = new GeminiServiceSettings { MaxRequestsPerMinute = 15, GeminiAutoCalibrateThrottling = true };
            var calibrador = new GeminiThrottlingCalibrator(settings);
            for (var i = 0; i < 10; i++)
                calibrador.RegisterRequest();

            Assert.Equal(8, calibrador.OnRateLimited());
            Assert.Equal(8, settings.MaxRequestsPerMinute);
            // Recién pasadas 24 horas sin 429 se vuelve a subir.
            Assert.Null(calibrador.MaybeRelaxEffectiveRpm());

            var sinCalibrar = new GeminiThrottlingCalibrator(new GeminiServiceSettings { GeminiAutoCalibrateThrottling = false });
            Assert.Equal(-1, sinCalibrar.OnRateLimited());
        }
    }
}
