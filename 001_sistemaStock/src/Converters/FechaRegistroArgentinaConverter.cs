/*
 * Shows stored timestamp strings as "dd/MM/yyyy HH:mm" in Argentina time. Text is parsed with the
 * invariant culture, then with the current culture, and is returned unchanged if both fail.
 * Strings marked as UTC or carrying an offset are shifted from UTC to the zone found by
 * ResolveTimeZone, local-kind times are converted from the machine zone, and unspecified ones
 * print as parsed.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace sistemaStock.Converters;

public class FechaRegistroArgentinaConverter : IValueConverter
{
    private static readonly TimeZoneInfo ArgentinaTimeZone = ResolveTimeZone();
    private static readonly CultureInfo ArgentinaCulture = CultureInfo.GetCultureInfo("es-AR");

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string raw || string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var texto = raw.Trim();
        // RoundtripKind keeps the kind the text implies: a Z suffix gives Utc, an offset gives
        // Local, and no marker gives Unspecified.
        if (!DateTime.TryParse(
                texto,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var fechaRaw))
        {
            if (!DateTime.TryParse(
                    texto,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.RoundtripKind,
                    out fechaRaw))
            {
                return raw;
            }
        }

        // Si la cadena no trae Z/offset explícito ni es UTC, no se la trata como hora UTC.
        if (HasExplicitUtcMarker(texto) || fechaRaw.Kind == DateTimeKind.Utc)
        {
            try
            {
                // A string with an explicit marker that parsed as Local is converted to UTC, and one
                // that parsed as Unspecified is forced to UTC, before converting to Argentina time.
                var baseUtc = fechaRaw.Kind == DateTimeKind.Utc
                    ? fechaRaw
                    : fechaRaw.Kind == DateTimeKind.Local
                        ? fechaRaw.ToUniversalTime()
                        : DateTime.SpecifyKind(fechaRaw, DateTimeKind.Utc);
                return TimeZoneInfo.ConvertTimeFromUtc(baseUtc, ArgentinaTimeZone)
                    .ToString("dd/MM/yyyy HH:mm", ArgentinaCulture);
            }
            catch
            {
                // If the zone conversion throws, the parsed value prints without shifting.
                return fechaRaw.ToString("dd/MM/yyyy HH:mm", ArgentinaCulture);
            }
        }

        // Reached when an offset parsed as Local but HasExplicitUtcMarker missed it, as happens
        // when a space rather than 'T' separates date and time.
        if (fechaRaw.Kind == DateTimeKind.Local)
        {
            try
            {
                return TimeZoneInfo.ConvertTime(fechaRaw, ArgentinaTimeZone)
                    .ToString("dd/MM/yyyy HH:mm", ArgentinaCulture);
            }
            catch
            {
                return fechaRaw.ToString("dd/MM/yyyy HH:mm", ArgentinaCulture);
            }
        }

        return fechaRaw.ToString("dd/MM/yyyy HH:mm", ArgentinaCulture);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;

    /// <summary>
    /// Tries the Windows zone id first, then the IANA id, and falls back to the machine's local
    /// zone when neither is found.
    /// </summary>
    private static TimeZoneInfo ResolveTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById("Argentina Standard Time");
        }
        catch
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("America/Argentina/Buenos_Aires");
            }
            catch
            {
                return TimeZoneInfo.Local;
            }
        }
    }

    private static bool HasExplicitUtcMarker(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        if (raw.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            return true;

        var timeStart = raw.IndexOf('T');
        if (timeStart < 0)
            return false;

        // Hyphens are searched only after the time separator, so the date's own hyphens do not
        // count, while an offset such as "-03:00" or "+01:00" does.
        return raw.IndexOf('+', timeStart) >= 0 || raw.IndexOf('-', timeStart + 1) >= 0;
    }
}
