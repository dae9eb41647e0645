/*
 * Decides, without any I/O, when a notice about the updates expiry is due and what it says.
 * LeerHastaUtc pulls the expiry instant out of a JSON payload. AvisoPendiente picks which of the
 * two notices applies and filters out those already recorded in a caller-held string, which
 * MarcarVisto writes and ParseVistos reads back. TextoAviso, TextoLinea and DebeMostrarLinea
 * supply the wording and the condition for the post-expiry line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>
/// Declared order matters, because MarcarVisto sorts recorded moments by these values.
/// </summary>
internal enum ActualizacionesAvisoMomento
{
    PorVencer = 0,
    Vencidas = 1
}

/// <summary>
/// Reglas puras del aviso informativo de actualizaciones. La vencida usa el mismo
/// instante enviado por el backend (<c>hasta_utc</c>) y no tiene gracia local.
/// </summary>
internal static class ActualizacionesAvisoPolicy
{
    /// <summary>
    /// A PorVencer notice is due once the expiry is this many days away or less.
    /// </summary>
    internal const int DiasDeAnticipacion = 15;
    internal const string TituloAviso = "Actualizaciones";
    internal const string BotonRenovar = "Renovar por WhatsApp";
    internal const string BotonMasTarde = "Más tarde";
    internal const string MensajeWhatsApp = "Hola, quiero renovar las actualizaciones de PRIRATO.";
    internal const string TextoWhatsAppNoAbre = "No pudimos abrir WhatsApp. Escribinos al 11-5550-0100 para renovar tus actualizaciones.";

    private const string NumeroWhatsApp = "5491155500100";
    private const string TextoSigueFuncionando = "PRIRATO sigue funcionando igual, pero no vas a recibir versiones nuevas. Escribinos por WhatsApp para renovarlas.";

    /// <summary>
    /// EscapeDataString percent-encodes the spaces, commas and accented letters in the message so
    /// it survives as the text query value.
    /// </summary>
    internal static string UrlWhatsApp =>
        "https://wa.me/" + NumeroWhatsApp + "?text=" + Uri.EscapeDataString(MensajeWhatsApp);

    /// <summary>
    /// Lee el único campo autorizado. Un dato ausente, inválido, string inválido
    /// o número absoluto fuera de rango se trata como ausente.
    /// </summary>
    internal static DateTimeOffset? LeerHastaUtc(JsonElement root)
    {
        // Accepts the epoch seconds either as a JSON integer or as a string of digits. A
        // fractional number such as 1.5 fails TryGetInt64 and yields null, and so do zero or
        // negative seconds.
        try
        {
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("updates_until_epoch", out var property))
            {
                return null;
            }

            long seconds;
            if (property.ValueKind == JsonValueKind.Number)
            {
                if (!property.TryGetInt64(out seconds)) return null;
            }
            else if (property.ValueKind != JsonValueKind.String
                || !long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
            {
                return null;
            }

            // FromUnixTimeSeconds throws ArgumentOutOfRangeException for seconds beyond the
            // representable range, and the filter below turns that into null.
            return seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException
            || ex is InvalidOperationException
            || ex is FormatException)
        {
            return null;
        }
    }

    /// <summary>Devuelve el único momento que todavía debe mostrarse para este hasta_utc.</summary>
    internal static ActualizacionesAvisoMomento? AvisoPendiente(
        DateTimeOffset hastaUtc,
        DateTimeOffset ahoraUtc,
        string? vistos)
    {
        // With the expiry 10 days ahead the result is PorVencer, 20 days ahead it is null, and at
        // or past the expiry instant it is Vencidas. A moment already recorded in vistos for this
        // same expiry is then suppressed.
        ActualizacionesAvisoMomento? momento = ahoraUtc >= hastaUtc
            ? ActualizacionesAvisoMomento.Vencidas
            : hastaUtc - ahoraUtc <= TimeSpan.FromDays(DiasDeAnticipacion)
                ? ActualizacionesAvisoMomento.PorVencer
                : null;

        return momento.HasValue && !ParseVistos(vistos, hastaUtc).Contains(momento.Value)
            ? momento
            : null;
    }

    internal static string MarcarVisto(string? vistos, DateTimeOffset hastaUtc, ActualizacionesAvisoMomento momento)
    {
        var parsed = ParseVistos(vistos, hastaUtc);
        parsed.Add(momento);
        // The output is the expiry's epoch seconds, a bar, then the sorted moment names. Marking
        // Vencidas and then PorVencer for expiry 1000 yields "1000|Vencidas" and then
        // "1000|PorVencer,Vencidas". A vistos string for another expiry is discarded, so a new
        // date starts with nothing seen.
        return Clave(hastaUtc) + "|" + string.Join(",", parsed.OrderBy(m => m).Select(m => m.ToString()));
    }

    internal static string TextoAviso(
        ActualizacionesAvisoMomento momento,
        DateTimeOffset hastaUtc,
        TimeZoneInfo? zona = null)
    {
        return momento == ActualizacionesAvisoMomento.Vencidas
            ? TextoLinea(hastaUtc, zona) + ". " + TextoSigueFuncionando
            : "Tus actualizaciones vencen el " + Fecha(hastaUtc, zona) + ". Después de esa fecha " + TextoSigueFuncionando;
    }

    internal static string TextoLinea(DateTimeOffset hastaUtc, TimeZoneInfo? zona = null)
    {
        return "Tus actualizaciones vencieron el " + Fecha(hastaUtc, zona);
    }

    internal static bool DebeMostrarLinea(bool esDemo, DateTimeOffset? hastaUtc, DateTimeOffset ahoraUtc)
    {
        return !esDemo && hastaUtc.HasValue && ahoraUtc >= hastaUtc.Value;
    }

    private static string Fecha(DateTimeOffset hastaUtc, TimeZoneInfo? zona)
    {
        var local = TimeZoneInfo.ConvertTime(hastaUtc, zona ?? TimeZoneInfo.Local);
        // The invariant culture keeps slashes as separators on any machine, and the day is taken
        // in the given zone, or the local one when none is passed.
        return local.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    private static string Clave(DateTimeOffset hastaUtc) =>
        hastaUtc.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

    private static HashSet<ActualizacionesAvisoMomento> ParseVistos(string? vistos, DateTimeOffset hastaUtc)
    {
        var result = new HashSet<ActualizacionesAvisoMomento>();
        var parts = (vistos ?? string.Empty).Split('|');
        // Anything other than exactly one bar, or a key for another expiry, counts as nothing
        // seen.
        if (parts.Length != 2
            || !string.Equals(parts[0], Clave(hastaUtc), StringComparison.Ordinal))
        {
            return result;
        }

        foreach (var name in parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // IsDefined rejects numeric names such as "7", which TryParse would otherwise accept
            // as an undefined value.
            if (Enum.TryParse<ActualizacionesAvisoMomento>(name, out var momento) && Enum.IsDefined(momento))
                result.Add(momento);
        }
        return result;
    }
}
