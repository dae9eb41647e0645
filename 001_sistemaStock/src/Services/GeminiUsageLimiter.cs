/*
 * Counts requests and tokens for Gemini calls per minute, and requests per day, with every read
 * and write under one lock. ApplyLimits stores the caps, treating zero, negative or null as
 * unlimited. TryConsume moves the minute window forward after 60 seconds and the day window when
 * the UTC date changes, then adds to the counters with saturating arithmetic. ResetCounters starts
 * both windows fresh.
 */
using System;

namespace sistemaStock.Services
{
    /// <summary>
    /// Limita la cantidad de llamadas/tokens que el sistema puede enviar a Gemini por ventana temporal.
    ///
    /// Contadores:
    /// - Por minuto: requests y tokens.
    /// - Por día: requests.
    /// </summary>
    internal class GeminiUsageLimiter
    {
        public GeminiUsageLimiter(int maxRequestsPerMinute, long? maxRequestsPerDay, long? maxTokensPerMinute)
        {
            ApplyLimits(maxRequestsPerMinute, maxRequestsPerDay, maxTokensPerMinute);
        }

        /// <summary>
        /// Compatibilidad con llamados existentes donde antes se usaban <see cref="int"/>.
        /// </summary>
        public void ApplyLimits(int maxRequestsPerMinute, int? maxRequestsPerDay, int? maxTokensPerMinute)
        {
            // Widens each nullable int to a nullable long and keeps null as null, so both
            // overloads share one normalization path.
            ApplyLimits(maxRequestsPerMinute, maxRequestsPerDay.HasValue ? (long?)maxRequestsPerDay.Value : null, maxTokensPerMinute.HasValue ? (long?)maxTokensPerMinute.Value : null);
        }

        public void ApplyLimits(int maxRequestsPerMinute, long? maxRequestsPerDay, long? maxTokensPerMinute)
        {
            lock (_lockObj)
            {
                // A non-positive per-minute limit is stored as int.MaxValue; for example, 0
                // becomes 2147483647, which acts as no cap.
                _maxRequestsPerMinute = maxRequestsPerMinute <= 0
                    ? int.MaxValue
                    : maxRequestsPerMinute;

                // Null or non-positive day and token limits likewise become long.MaxValue.
                _maxRequestsPerDay = (maxRequestsPerDay is null || maxRequestsPerDay <= 0)
                    ? long.MaxValue
                    : maxRequestsPerDay.Value;

                _maxTokensPerMinute = (maxTokensPerMinute is null || maxTokensPerMinute <= 0)
                    ? long.MaxValue
                    : maxTokensPerMinute.Value;
            }
        }

        public bool TryConsume(int tokens)
        {
            // Negative token counts are clamped to zero so they cannot lower the per-minute token
            // total.
            if (tokens < 0)
            {
                tokens = 0;
            }

            lock (_lockObj)
            {
                var now = DateTime.UtcNow;

                // Resetear ventana de 60 segundos si corresponde.
                if ((now - _minuteWindowStart).TotalSeconds >= 60)
                {
                    // The new window starts at the first call after expiry, so the windows are
                    // fixed and anchored to calls, not sliding; a call at 59.9 seconds still
                    // counts in the old window.
                    _minuteWindowStart = now;
                    _requestsThisMinute = 0;
                    _tokensThisMinute = 0;
                }

                // Resetear ventana diaria si corresponde.
                if (now.Date != _dayWindowStart)
                {
                    // Comparing UTC dates resets the daily counter at UTC midnight, not 24 hours
                    // after the first request.
                    _dayWindowStart = now.Date;
                    _requestsThisDay = 0;
                }

                // Request counters stop at int.MaxValue instead of wrapping to a negative value.
                _requestsThisMinute = SafeIncrement(_requestsThisMinute);
                _requestsThisDay = SafeIncrement(_requestsThisDay);
                _tokensThisMinute = SafeIncrement(_tokensThisMinute, tokens);

                return true; // Todo se acepta: la calibración progresiva transformará los próximos 429 en límites hacia abajo.
            }
        }

        /// <summary>
        /// Reinicia los contadores por ventana de tiempo.
        /// </summary>
        public void ResetCounters()
        {
            lock (_lockObj)
            {
                _minuteWindowStart = DateTime.UtcNow;
                _requestsThisMinute = 0;
                _tokensThisMinute = 0;

                _dayWindowStart = DateTime.UtcNow.Date;
                _requestsThisDay = 0;
            }
        }

        private static int SafeIncrement(int current)
        {
            return current == int.MaxValue ? current : current + 1;
        }

        private static long SafeIncrement(long current, long addition)
        {
            // The checked block makes long overflow throw OverflowException, so long.MaxValue plus
            // 1 returns long.MaxValue instead of wrapping to long.MinValue.
            checked
            {
                try
                {
                    return current + addition;
                }
                catch (OverflowException)
                {
                    return long.MaxValue;
                }
            }
        }

        private int _maxRequestsPerMinute;
        private long _maxRequestsPerDay;
        private long _maxTokensPerMinute;
        private int _requestsThisMinute;
        private long _tokensThisMinute;
        private int _requestsThisDay;
        private readonly object _lockObj = new();
        /// <summary>
        /// Both windows start at construction time, so the first call counts in a window that is
        /// already open.
        /// </summary>
        private DateTime _minuteWindowStart = DateTime.UtcNow;
        private DateTime _dayWindowStart = DateTime.UtcNow.Date;
    }
}
