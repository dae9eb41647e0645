/*
 * Keeps the list of Argentine VAT rates and maps an entered value onto one of them, accepting
 * either a percentage or a fraction. Anything that matches neither comes back as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace sistemaStock.Helpers
{
    public static class AlicuotaIvaRates
    {
        public static readonly IReadOnlyList<decimal> Argentina = new decimal[]
        {
            0m, 2.5m, 5m, 10.5m, 21m, 27m
        };

        public static string Describe() =>
            string.Join(", ", Argentina.Select(r => r.ToString("0.##", CultureInfo.InvariantCulture)));

        public static decimal? Normalize(decimal value)
        {
            var rounded = Math.Round(value, 4);
            if (Argentina.Contains(rounded))
                return rounded;

            // Compatibilidad con digitadores que usan 0.21 en vez de 21 (%).
            if (rounded > 0m && rounded < 1m)
            {
                // A fraction such as 0.105 becomes 10.5 and is accepted only if it lands on a
                // listed rate.
                var pct = Math.Round(rounded * 100m, 4);
                if (Argentina.Contains(pct))
                    return pct;
            }

            return null;
        }
    }
}
