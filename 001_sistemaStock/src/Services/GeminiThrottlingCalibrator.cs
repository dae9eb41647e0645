using System;
using System.Collections.Concurrent;
using System.Net.Http;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Writes the adjusted limit straight into the shared settings object; every method does
    /// nothing while GeminiAutoCalibrateThrottling is off.
    /// </summary>
    internal sealed class GeminiThrottlingCalibrator
    {
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
        // Ventana de relajación: si en este tiempo no hubo 429, se permite subir RPM hacia el máximo del modelo.
        private static readonly TimeSpan RelaxWindow = TimeSpan.FromHours(24);

        private readonly GeminiServiceSettings _settings;
        private readonly ConcurrentQueue<DateTime> _recentRequestsUtc = new();
        private readonly object _lockObj = new();
        private DateTime _last429Utc = DateTime.MinValue;
        // Marca del último ajuste aplicado.
        private DateTime _lastAppliedAdjustUtc = DateTime.MinValue;

        public GeminiThrottlingCalibrator(GeminiServiceSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public void RegisterRequest()
        {
            if (!_settings.GeminiAutoCalibrateThrottling)
            {
                return;
            }

            _recentRequestsUtc.Enqueue(DateTime.UtcNow);
            PruneOld();
        }

        /// <summary>
        /// Se invoca cuando Gemini responde 429. Siempre intenta bajar el RPM efectivo para que los siguientes requests evitan volver a dar 429.
        /// Regla: newRpm = floor(requestsInLastWindow * 0.8). Mínimo 1.
        /// </summary>
        public int OnRateLimited()
        {
            if (!_settings.GeminiAutoCalibrateThrottling)
            {
                return -1;
            }

            // Prune, count and write back run under the lock so concurrent rate-limit replies and
            // relax calls don't interleave their updates to MaxRequestsPerMinute.
            lock (_lockObj)
            {
                PruneOld();
                var effectivePastRpm = _recentRequestsUtc.Count;
                if (effectivePastRpm <= 0)
                {
                    // An empty window still yields a candidate of 1, so a rate-limit reply always
                    // leaves a positive limit.
                    effectivePastRpm = 1;
                }

                // Example: 10 requests in the last minute gives floor(8.0) = 8; 1 request gives
                // floor(0.8) = 0, raised to 1.
                var candidate = Math.Max(1, (int)Math.Floor(effectivePastRpm * 0.8));
                // MaxRequestsPerMinute at zero or below counts as no limit, so the candidate alone
                // is used; the result never rises above the current limit.
                var newRpm = Math.Min(_settings.MaxRequestsPerMinute > 0 ? _settings.MaxRequestsPerMinute : candidate, candidate);
                _settings.MaxRequestsPerMinute = newRpm;
                _last429Utc = DateTime.UtcNow;
                _lastAppliedAdjustUtc = _last429Utc;
                return newRpm;
            }
        }

        /// <summary>
        /// Si ha pasado <see cref="RelaxWindow"/> sin 429 y el RPM efectivo es menor que el máximo del modelo, intenta subir el RPM.
        /// No incrementa más del 10% del valor previo, para mantener un ajuste suave.
        /// </summary>
        public int? MaybeRelaxEffectiveRpm()
        {
            if (!_settings.GeminiAutoCalibrateThrottling)
            {
                return null;
            }

            lock (_lockObj)
            {
                if (_last429Utc == DateTime.MinValue)
                {
                    return null; // No hay evidencia de que el valor actual sea incorrecto.
                }

                var elapsed = DateTime.UtcNow - _last429Utc;
                if (elapsed < RelaxWindow)
                {
                    return null; // La ventana de relajación no ha concluido.
                }

                var currentRpm = _settings.MaxRequestsPerMinute;
                var quota = GeminiModelQuota.GetFor(_settings.GeminiModelName, _settings.GeminiQuotaPlan);
                var maxAllowed = Math.Min(int.MaxValue, quota.RequestsPerMinute);
                if (currentRpm >= maxAllowed)
                {
                    return null; // Ya está al tope.
                }

                // Step is ceil(10%) with a floor of 1: 8 rises to 9, 25 rises to 28, capped at the
                // quota's RequestsPerMinute.
                var increment = Math.Max(1, (int)Math.Ceiling(currentRpm * 0.1));
                var newRpm = Math.Min(maxAllowed, currentRpm + increment);
                if (newRpm == currentRpm)
                {
                    return null;
                }

                _settings.MaxRequestsPerMinute = newRpm;

                // Hasta un nuevo 429 no se vuelve a relajar.
                _last429Utc = DateTime.MinValue;
                return newRpm;
            }
        }

        private void PruneOld()
        {
            var now = DateTime.UtcNow;
            // Entries are enqueued in time order, so pruning from the head stops at the first
            // request still inside the window.
            while (_recentRequestsUtc.TryPeek(out var t) && (now - t) > Window)
            {
                _recentRequestsUtc.TryDequeue(out _);
            }
        }
    }
}
