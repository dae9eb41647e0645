using System;
using System.Collections.Generic;
using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Canonicaliza el código asociado a un talle para poder detectar si ya
/// existe en la tabla <c>producto_talles</c> sin importar cómo esté escrito
/// (mayúsculas, guiones, puntos, etc.).
///
/// Regla: sólo se conservan letras y dígitos (pasados a minúscula invariante);
/// todo lo demás (espacios, guiones, puntos, barras...) se descarta. Dos
/// códigos cuyo resultado sea idéntico se consideran el mismo. Devuelve
/// <see cref="string.Empty"/> si el input es nulo, vacío o sólo contiene
/// espacios — en ese caso la búsqueda de duplicados se omite (el vacío no
/// matchea contra nada) en vez de explotar.
/// </summary>
internal static class BarcodeLookupHelper
{
    /// <summary>
    /// Largo mínimo de ``Cod Barras`` en ``producto_talles``: se rellena con ceros
    /// a la izquierda hasta llegar a ese largo si el usuario tipeó algo más corto
    /// (ej: ``13`` → ``00013``).
    /// Comparaciones cruzadas NO rellenan automáticamente (``5`` ≠ ``05``);
    /// para eso usá <see cref="GenerarCandidatos"/>.
    /// </summary>
    internal const int LargoMinimoCodigoBarra = 5;

    /// <summary>Devuelve <paramref name="codigo"/> (trim) rellenado con ceros a la izquierda hasta los
    /// <see cref="LargoMinimoCodigoBarra"/> dígitos. Si ya tiene ese largo o más se deja tal
    /// cual; si es vacío/nulo devuelve sólo ceros. No valida que sea numérico:
    /// al Normalizar() el resto de caracteres se descartan igual.</summary>
    internal static string CompletarConCeros(string? codigo)
    {
        var raw = codigo?.Trim() ?? string.Empty;
        // Example: "13" becomes "00013", while "123456" stays as it is; blank or null input gives
        // "00000".
        return raw.Length >= LargoMinimoCodigoBarra ? raw : raw.PadLeft(LargoMinimoCodigoBarra, '0');
    }

    /// <summary>True si hay un código pero es más corto que <see cref="LargoMinimoCodigoBarra"/>.
    /// Útil para dejar un aviso no bloqueante al operador ("Guardado como ... (rellenado)").</summary>
    internal static bool EsDemasiadoCorto(string? codigo)
        => !string.IsNullOrWhiteSpace(codigo)
           && codigo.Trim().Length < LargoMinimoCodigoBarra;

    /// <summary>
    /// Generador de todas las representaciones plausibles del código (para poder
    /// matchear datos viejos cargados con menos ceros o distintos largos).
    /// Orden: primero el original, luego padding creciente, luego sin ceros líderes.
    /// </summary>
    internal static IReadOnlyList<string> GenerarCandidatos(string? codigo)
    {
        // A null or blank code yields no candidates at all, so callers matching against candidates
        // find nothing rather than matching every stored code.
        var raw = codigo?.Trim() ?? string.Empty;
        if (raw.Length == 0)
        {
            return Array.Empty<string>();
        }

        var candidatos = new List<string> { raw };

        // Only all-digit codes get padded variants; a code with letters is matched just as
        // written.
        if (!EsNumerico(raw))
        {
            return candidatos; // si no es numérico, no hay relleno posible
        }

        // Relleno con ceros hasta llegar a un largo estándar:
        // 5 (mínimo), EAN-8, UPC-A, EAN-13, GTIN-14.
        foreach (var largoObjetivo in LargosPlausibles)
        {
            // Padding is added only to lengths longer than the input. Example: "123" gives "123",
            // "00123", "00000123", "000000000123", "0000000000123", "00000000000123".
            if (largoObjetivo > raw.Length)
            {
                candidatos.Add(raw.PadLeft(largoObjetivo, '0'));
            }
        }

        // Forma sin ceros líderes (por si se editó algo viejo y quedó con ceros de sobra).
        var sinLideres = raw.TrimStart('0');
        // An all-zero code such as "000" trims to empty and is skipped, and a code with no leading
        // zeros adds nothing new.
        if (sinLideres.Length > 0 && sinLideres.Length < raw.Length)
        {
            candidatos.Add(sinLideres);
        }

        return candidatos;
    }

    /// <summary>
    /// True si <paramref name="codigoGuardado"/> y <paramref name="codigoEscaneado"/> son el mismo
    /// número aunque escritos con distinto largo/ceros a la izquierda (ej: "13" ≡ "00013",
    /// "0013" ≡ "13"). Ambos deben ser puramente numéricos.
    /// </summary>
    internal static bool CoincideConCeros(string? codigoGuardado, string? codigoEscaneado)
    {
        // Both codes are trimmed first, so surrounding spaces never stop a match.
        var a = codigoGuardado?.Trim() ?? string.Empty;
        var b = codigoEscaneado?.Trim() ?? string.Empty;
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        // Letters or separators in either code make this false, even if Normalizar would treat the
        // two as equal; CoincideConCandidatos covers that case through Coincide.
        if (!EsNumerico(a) || !EsNumerico(b))
        {
            return false;
        }

        // Leading zeros are stripped on both sides, so "0013" and "13" compare equal. "000" and
        // "0" both become empty and are also equal.
        return string.Equals(a.TrimStart('0'), b.TrimStart('0'), StringComparison.Ordinal);
    }

    /// <summary>
    /// True si <paramref name="codigoGuardado"/> coincide con la representación normalizada o con
    /// alguno de los <paramref name="candidatos"/> tolerados por ceros a la izquierda.
    /// </summary>
    internal static bool CoincideConCandidatos(string? codigoGuardado, IReadOnlyList<string> candidatos, string codigoNormalizado)
    {
        // The normalized comparison runs first and handles codes with letters or separators; the
        // zero-tolerant loop only helps purely numeric codes.
        if (Coincide(codigoGuardado, codigoNormalizado))
        {
            return true;
        }

        foreach (var candidato in candidatos)
        {
            if (CoincideConCeros(codigoGuardado, candidato))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True si <paramref name="codigo"/> (trim) está formado solo por dígitos.</summary>
    internal static bool EsNumericoParaRelleno(string? codigo)
        => !string.IsNullOrWhiteSpace(codigo) && EsNumerico(codigo.Trim());

    /// <summary>
    /// An empty string returns true here, so callers must reject empty input before calling.
    /// char.IsDigit also accepts Unicode digits beyond ASCII 0 to 9.
    /// </summary>
    private static bool EsNumerico(string valor)
    {
        foreach (var c in valor)
        {
            if (!char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    // Largos a los que intentar "rellenar" un código numérico corto de forma progresiva.
    private static readonly int[] LargosPlausibles = new[] { 5, 8, 12, 13, 14 };

    /// <summary>
    /// Keeps only letters and digits, lowered with the invariant culture, so "AB-12.c" becomes
    /// "ab12c". Null or blank input gives an empty string.
    /// </summary>
    internal static string Normalizar(string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(codigo.Length);
        foreach (var c in codigo)
        {
            if (char.IsLetterOrDigit(c))
            {
                // Minúscula invariante: el resultado no depende de la cultura,
                // así que la comparación final sigue siendo determinística.
                builder.Append(char.ToLowerInvariant(c));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// An empty normalized code never matches, which keeps a blank search from matching stored
    /// codes that are themselves blank.
    /// </summary>
    internal static bool Coincide(string? codigoGuardado, string codigoNormalizado)
        => codigoNormalizado.Length > 0
           && string.Equals(Normalizar(codigoGuardado), codigoNormalizado, StringComparison.Ordinal);
}
