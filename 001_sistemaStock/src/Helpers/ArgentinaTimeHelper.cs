using System;
using System.Collections.Generic;
using System.Globalization;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Helper para trabajar con la hora de Argentina (UTC-03:00).
    /// Centraliza la conversión de zonas horarias y el cálculo de "hora local".
    /// </summary>
    internal static class ArgentinaTimeHelper
    {
        /// <summary>
        /// Tries the Windows zone ID first, then the IANA ID, so the lookup works on either
        /// platform; a fixed UTC-03:00 zone with no daylight saving is the final fallback.
        /// </summary>
        private static TimeZoneInfo ResolveUruguayZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Montevideo Standard Time");
            }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }

            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("America/Montevideo");
            }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }

            // Custom zone has no adjustment rules, so it never shifts for daylight saving.
            return TimeZoneInfo.CreateCustomTimeZone(
                "PRIRATO Uruguay",
                TimeSpan.FromHours(-3),
                "Uruguay",
                "Uruguay");
        }

        /// <summary>
        /// Recorta las reglas de horario de verano que siguen vigentes después del último cambio de Uruguay (marzo de 2015).
        /// </summary>
        internal static TimeZoneInfo NormalizeObsoleteUruguayRules(TimeZoneInfo zone)
        {
            try
            {
                var rules = zone.GetAdjustmentRules();
                if (rules.Length == 0)
                    return zone;

                var activeDstEnd = UruguayLastDstChange.AddDays(1);
                var cleanRules = new List<TimeZoneInfo.AdjustmentRule>(rules.Length);
                var changed = false;
                for (var i = 0; i < rules.Length; i++)
                {
                    var rule = rules[i];
                    // Rules with no daylight delta, or rules that end before the last change, are
                    // kept unchanged.
                    if (rule.DaylightDelta == TimeSpan.Zero || rule.DateEnd <= UruguayLastDstChange)
                    {
                        cleanRules.Add(rule);
                        continue;
                    }
                    // Rules that start after the last change would apply daylight saving that no
                    // longer happens, so they are dropped.
                    if (rule.DateStart > UruguayLastDstChange)
                    {
                        changed = true;
                        continue;
                    }

                    // A rule spanning the last change is cut to end one day after it, or one day
                    // before the next rule starts if that comes sooner, so rules never overlap.
                    var end = activeDstEnd;
                    if (i + 1 < rules.Length && rules[i + 1].DateStart <= end)
                        end = rules[i + 1].DateStart.AddDays(-1);
                    // If the cut leaves an empty range, the rule is dropped instead of producing
                    // an invalid rule.
                    if (end < rule.DateStart)
                    {
                        changed = true;
                        continue;
                    }

                    cleanRules.Add(TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                        rule.DateStart,
                        end,
                        rule.DaylightDelta,
                        rule.DaylightTransitionStart,
                        rule.DaylightTransitionEnd,
                        rule.BaseUtcOffsetDelta));
                    changed = true;
                }

                // Only builds a new zone when a rule was removed or trimmed; otherwise the system
                // zone is returned unchanged.
                return !changed
                    ? zone
                    : TimeZoneInfo.CreateCustomTimeZone(
                        "PRIRATO " + zone.Id,
                        zone.BaseUtcOffset,
                        zone.DisplayName,
                        zone.StandardName,
                        string.IsNullOrEmpty(zone.DaylightName) ? zone.StandardName : zone.DaylightName,
                        cleanRules.ToArray());
            }
            catch (ArgumentException)
            {
                return zone;
            }
            catch (InvalidTimeZoneException)
            {
                return zone;
            }
        }

        private static readonly DateTime UruguayLastDstChange = new DateTime(2015, 3, 8);

        /// <summary>
        /// Lazy resolves the zone once and caches it; if both IDs fail, the machine's own zone is
        /// used.
        /// </summary>
        private static readonly Lazy<TimeZoneInfo> _argTz = new Lazy<TimeZoneInfo>(() =>
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Argentina Standard Time"); }
            catch { /* probar siguiente ID */ }
            try { return TimeZoneInfo.FindSystemTimeZoneById("America/Argentina/Buenos_Aires"); }
            catch { /* fallback: local del sistema */ }
            return TimeZoneInfo.Local;
        });

        private static readonly Lazy<TimeZoneInfo> _uyTz = new Lazy<TimeZoneInfo>(() =>
        {
            return NormalizeObsoleteUruguayRules(ResolveUruguayZone());
        });

        /// <summary>
        /// Zona habitual del local: Uruguay o Argentina según configuración.
        /// </summary>
        public static TimeZoneInfo ArgentinaTimeZone => BusinessRegion.IsUruguay ? _uyTz.Value : _argTz.Value;

        /// <summary>
        /// Devuelve la fecha y hora actual en la zona horaria configurada.
        /// </summary>
        public static DateTime Now => ToArgentinaTime(DateTime.UtcNow);

        /// <summary>
        /// Texto ISO de la fecha y hora actual en la zona horaria configurada.
        /// </summary>
        public static string NowIsoLocalString() => Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Convierte un DateTime a la zona horaria configurada.
        /// </summary>
        /// <param name="dt">Fecha y hora a convertir. Se asume UTC si el Kind es Unspecified.</param>
        /// <returns>Fecha y hora convertida.</returns>
        public static DateTime ToArgentinaTime(this DateTime dt)
        {
            var tz = ArgentinaTimeZone;
            // Utc and Local kinds are converted from their real instant; Unspecified is treated as
            // UTC.
            if (dt.Kind == DateTimeKind.Utc)
                return TimeZoneInfo.ConvertTimeFromUtc(dt, tz);
            if (dt.Kind == DateTimeKind.Local)
                return TimeZoneInfo.ConvertTimeFromUtc(dt.ToUniversalTime(), tz);
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dt, DateTimeKind.Utc), tz);
        }

        /// <summary>
        /// Convierte una hora del local (Uruguay o Argentina según configuración regional) a UTC para persistir.
        /// </summary>
        public static DateTime FromArgentinaLocalToUtc(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Utc)
                return dt;
            // Kind is forced to Unspecified so the value is read as shop-local time, whatever the
            // machine zone is.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), ArgentinaTimeZone);
        }
    }
}
