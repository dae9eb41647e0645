namespace sistemaStock.Helpers;

/// <summary>
/// Mensajes uniformes para acciones relacionadas con movimientos de caja.
/// El mensaje orienta al administrador hacia Usuarios → Permisos → Control de caja.
/// </summary>
internal static class CajaPermisosAyuda
{
    internal const string UbicacionPermisos = "Usuarios → Permisos → Control de caja";

    /// <summary>
    /// With no permissions the text is generic, with one it quotes it, and with several it joins
    /// them with "o", e.g. «A» o «B».
    /// </summary>
    internal static string MensajeBloqueo(string accion, params string[] permisosRequeridos)
    {
        var requiere = permisosRequeridos switch
        {
            null or { Length: 0 } => "el permiso correspondiente",
            { Length: 1 } => $"el permiso «{permisosRequeridos[0]}»",
            _ => "los permisos " + string.Join(" o ", permisosRequeridos.Select(p => $"«{p}»"))
        };
        return $"No tenés permiso para {accion}. Habilitá {requiere} en {UbicacionPermisos}.";
    }

    /// <summary>
    /// Resumen determinístico (sin repetidos y ordenado) de las acciones
    /// bloqueadas; devuelve "NINGUNA" si no hay ninguna.
    /// </summary>
    internal static string ResumirBloqueadas(IEnumerable<string>? acciones)
    {
        // Blank entries are dropped and the rest are trimmed before removing duplicates, so " X"
        // and "X" count once.
        var resumen = (acciones ?? Array.Empty<string>())
            .Where(accion => !string.IsNullOrWhiteSpace(accion))
            .Select(accion => accion.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(accion => accion, StringComparer.Ordinal)
            .ToList();
        // Joined with a bare comma and no spaces, e.g. {"b","a","b"} gives "a,b".
        return resumen.Count == 0 ? "NINGUNA" : string.Join(",", resumen);
    }

    /// <summary>
    /// Returns null for a null or empty collection so callers can skip the message; entries are
    /// only sorted here, not trimmed or deduplicated.
    /// </summary>
    internal static string? MensajeAyudaMovimientos(IReadOnlyCollection<string>? accionesBloqueadas)
    {
        if (accionesBloqueadas is not { Count: > 0 })
            return null;

        var detalle = string.Join(", ", accionesBloqueadas.OrderBy(accion => accion, StringComparer.Ordinal));
        return $"Estas acciones están deshabilitadas por permisos: {detalle}. " +
               $"Pedile al administrador que las habilite en {UbicacionPermisos}.";
    }
}
