/*
 * Loads and saves the suggestion lists for the two variant attributes, which are stored as strings
 * in user settings; the apparel flag picks which pair of settings is read or written. Saving
 * normalizes each value through VariantValueNormalizer, drops case-insensitive duplicates, writes
 * a JSON array and then asks UserSettingsSaveHelper to persist. Loading accepts that JSON array,
 * or comma- or semicolon-separated text that is merged after the built-in defaults. A blank
 * setting yields the defaults. Only apparel mode has defaults; generic mode gets none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using sistemaStock.Helpers;

namespace sistemaStock.Helpers;

/// <summary>
/// Helper para cargar y guardar sugerencias de variantes por modo.
/// Indumentaria: TallesPersonalizados y ColoresPersonalizados.
/// Genérico: VariantesAtributo1/2Personalizados.
/// </summary>
internal static class VariantSuggestionSettingsHelper
{
    /// <summary>
    /// Shared empty set passed as "defaults" in generic mode, so a blank generic setting loads no
    /// suggestions.
    /// </summary>
    private static readonly string[] EmptySuggestions = Array.Empty<string>();

    /// <summary>
    /// Loaded through attribute-1 normalization, so "Unico" comes back as "Único".
    /// </summary>
    public static readonly string[] DefaultTalles = new[]
    {
        "Unico", "XS", "S", "M", "L", "XL", "XXL",
        "36", "37", "38", "39", "40", "41", "42", "43", "44"
    };

    public static readonly string[] DefaultColores = new[]
    {
        "Negro", "Blanco", "Rojo", "Azul", "Verde", "Gris", "Marrón"
    };

    // ── Acceso según modo actual ──────────────────────────────────────────────

    public static IReadOnlyList<string> LoadTalles() => LoadTalles(VariantModeHelper.IsApparelMode());

    /// <summary>
    /// The bool picks both the stored setting and whether apparel defaults apply. ToList
    /// materializes the lazy pipeline once, so callers do not re-run normalization on each
    /// enumeration.
    /// </summary>
    public static IReadOnlyList<string> LoadTalles(bool useApparelDefaults)
    {
        return ParseList(GetStoredAttribute1Suggestions(useApparelDefaults), useApparelDefaults ? DefaultTalles : EmptySuggestions, isAttribute1: true).ToList();
    }

    public static IReadOnlyList<string> LoadColores() => LoadColores(VariantModeHelper.IsApparelMode());

    public static IReadOnlyList<string> LoadColores(bool useApparelDefaults)
    {
        return ParseList(GetStoredAttribute2Suggestions(useApparelDefaults), useApparelDefaults ? DefaultColores : EmptySuggestions, isAttribute1: false).ToList();
    }

    public static IReadOnlyList<string> GetDefaultTallesForCurrentMode()
        => VariantModeHelper.IsApparelMode() ? DefaultTalles : EmptySuggestions;

    public static IReadOnlyList<string> GetDefaultColoresForCurrentMode()
        => VariantModeHelper.IsApparelMode() ? DefaultColores : EmptySuggestions;

    public static bool HasStoredTalles()
        => HasStoredTalles(VariantModeHelper.IsApparelMode());

    /// <summary>
    /// True for any non-blank stored text, including "[]". An empty saved list therefore counts as
    /// stored and loads as empty rather than as the defaults.
    /// </summary>
    public static bool HasStoredTalles(bool apparelMode)
        => !string.IsNullOrWhiteSpace(NormalizeValue(GetStoredAttribute1Suggestions(apparelMode)));

    public static bool HasStoredColores()
        => HasStoredColores(VariantModeHelper.IsApparelMode());

    public static bool HasStoredColores(bool apparelMode)
        => !string.IsNullOrWhiteSpace(NormalizeValue(GetStoredAttribute2Suggestions(apparelMode)));

    public static void SaveTalles(IEnumerable<string> talles)
        => SaveTalles(talles, VariantModeHelper.IsApparelMode());

    /// <summary>
    /// The value is assigned in memory first, and persisting is requested afterwards. Sizes are
    /// serialized with attribute-1 rules, which map size codes such as "xl" to "XL".
    /// </summary>
    public static void SaveTalles(IEnumerable<string> talles, bool apparelMode)
    {
        var serialized = SerializeFullList(talles);
        if (apparelMode)
        {
            Settings.Default.TallesPersonalizados = serialized;
        }
        else
        {
            Settings.Default.VariantesAtributo1Personalizados = serialized;
        }

        UserSettingsSaveHelper.TrySaveFromCaller();
    }

    public static void SaveColores(IEnumerable<string> colores)
        => SaveColores(colores, VariantModeHelper.IsApparelMode());

    public static void SaveColores(IEnumerable<string> colores, bool apparelMode)
    {
        // Colors pass isAttribute1 false, so they skip the size-code mapping and only get the
        // per-word casing rules.
        var serialized = SerializeFullList(colores, isAttribute1: false);
        if (apparelMode)
        {
            Settings.Default.ColoresPersonalizados = serialized;
        }
        else
        {
            Settings.Default.VariantesAtributo2Personalizados = serialized;
        }

        UserSettingsSaveHelper.TrySaveFromCaller();
    }

    private static string GetStoredAttribute1Suggestions(bool apparelMode)
        => apparelMode
            ? Settings.Default.TallesPersonalizados
            : Settings.Default.VariantesAtributo1Personalizados;

    private static string GetStoredAttribute2Suggestions(bool apparelMode)
        => apparelMode
            ? Settings.Default.ColoresPersonalizados
            : Settings.Default.VariantesAtributo2Personalizados;

    /// <summary>
    /// Three paths: blank text gives the normalized defaults, text starting with '[' is read as a
    /// JSON string list, and anything else is split on ',' and ';'. If the JSON is malformed, the
    /// exception is swallowed and the same text is split as a list, so bracket characters stay
    /// inside the first and last items.
    /// </summary>
    private static IEnumerable<string> ParseList(string csv, IEnumerable<string> defaults, bool isAttribute1)
    {
        var raw = NormalizeValue(csv);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return isAttribute1
                ? NormalizeFullValues(defaults)
                : NormalizeFullColorValues(defaults);
        }

        if (raw.StartsWith("[", StringComparison.Ordinal))
        {
            try
            {
                var deserialized = JsonSerializer.Deserialize<List<string>>(raw);
                if (deserialized != null)
                {
                    return isAttribute1
                        ? NormalizeFullValues(deserialized)
                        : NormalizeFullColorValues(deserialized);
                }
            }
            catch
            {
            }
        }

        // The list path puts the defaults before the stored items, so Distinct keeps a default's
        // spelling over a stored duplicate. Example in apparel mode: "XXXL;m" loads the default
        // sizes plus "XXXL", while "m" normalizes to "M" and is dropped as a repeat.
        var list = new List<string>(defaults);
        list.AddRange(raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeValue));
        return isAttribute1
            ? NormalizeFullValues(list)
            : NormalizeFullColorValues(list);
    }

    /// <summary>
    /// Blank results, which the normalizer returns as null, are removed; among case-insensitive
    /// duplicates, the first occurrence is kept.
    /// </summary>
    private static IEnumerable<string> NormalizeFullValues(IEnumerable<string> values)
        => values
            .Select(VariantValueNormalizer.NormalizeAttribute1)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> NormalizeFullColorValues(IEnumerable<string> values)
        => values
            .Select(VariantValueNormalizer.NormalizeAttribute2)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static string SerializeFullList(IEnumerable<string> values, bool isAttribute1 = true)
        => JsonSerializer.Serialize(isAttribute1
            ? NormalizeFullValues(values)
            : NormalizeFullColorValues(values));

    private static string NormalizeValue(string? value)
        => (value ?? string.Empty).Trim();
}
