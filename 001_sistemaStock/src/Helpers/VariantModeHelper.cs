/*
 * Decides from two user settings whether variants are off, in apparel mode or in generic mode, and
 * builds on that to classify products by family role and to produce attribute labels and variant
 * text. Apparel mode takes precedence: while ModoIndumentaria is set, labels are fixed to "Talle"
 * and "Color" and summaries use the apparel format, whatever names the parent product carries.
 * Otherwise the parent's attribute names are used, with "Variante 1" and "Variante 2" when they
 * are blank. Classification combines a positive PadreID, a non-blank Talle or Color, and a
 * caller-supplied flag saying whether the product has children. All methods are static and read
 * Settings.Default on each call, so a settings change applies on the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Helper central para diferenciar modo indumentaria de modo variantes genérico.
/// </summary>
public static class VariantModeHelper
{
    /// <summary>
    /// Generic-mode labels used whenever a stored attribute name is null or whitespace, both here
    /// and inside the summary methods.
    /// </summary>
    public const string GenericAttribute1Fallback = "Variante 1";
    public const string GenericAttribute2Fallback = "Variante 2";
    /// <summary>
    /// Fixed apparel-mode labels; they override any attribute names stored on the parent.
    /// </summary>
    public const string ApparelAttribute1 = "Talle";
    public const string ApparelAttribute2 = "Color";

    /// <summary>True si el soporte de variantes está habilitado (cualquier modo).</summary>
    public static bool AreVariantsEnabled()
        => Settings.Default.SoporteVariantes || Settings.Default.ModoIndumentaria;

    /// <summary>
    /// True si el modo activo es indumentaria.
    /// </summary>
    public static bool IsApparelMode()
        => Settings.Default.ModoIndumentaria;

    /// <summary>
    /// True si el modo activo es variantes genéricas (no indumentaria).
    /// </summary>
    public static bool IsGenericVariantMode()
        => AreVariantsEnabled() && !IsApparelMode();

    /// <summary>
    /// A product has variant identity when Talle or Color holds non-whitespace text; a null product
    /// has none.
    /// </summary>
    public static bool HasVariantIdentity(Producto? producto)
        => producto != null && (!string.IsNullOrWhiteSpace(producto.Talle) || !string.IsNullOrWhiteSpace(producto.Color));

    public static bool HasVariantIdentity(Variante? variante)
        => variante != null && (!string.IsNullOrWhiteSpace(variante.Talle) || !string.IsNullOrWhiteSpace(variante.Color));

    public static bool HasVariantIdentity(string? talle, string? color)
        => !string.IsNullOrWhiteSpace(talle) || !string.IsNullOrWhiteSpace(color);

    /// <summary>
    /// Only a strictly positive PadreID counts as a link; null, 0 or a negative id all mean "no
    /// parent".
    /// </summary>
    public static bool HasParentLink(Producto? producto)
        => producto != null && HasParentLink(producto.PadreID);

    public static bool HasParentLink(int? padreId)
        => padreId.HasValue && padreId.Value > 0;

    /// <summary>
    /// A null product is Simple regardless of hasChildren.
    /// </summary>
    public static ProductoVariantFamilyState Classify(Producto? producto, bool hasChildren)
    {
        if (producto == null)
        {
            return ProductoVariantFamilyState.Simple;
        }

        return Classify(producto.PadreID, producto.Talle, producto.Color, hasChildren);
    }

    /// <summary>
    /// Decision table: Parent needs children, no link and no identity; Variant needs no children
    /// and a link, with identity ignored; UniqueVariant has identity only; Simple has none of the
    /// three. Any other mix, such as children plus a link, or children plus identity, is
    /// Inconsistent. Example: PadreID 7, Talle "M", hasChildren false gives Variant.
    /// </summary>
    public static ProductoVariantFamilyState Classify(int? padreId, string? talle, string? color, bool hasChildren)
    {
        var hasParentLink = HasParentLink(padreId);
        var hasIdentity = HasVariantIdentity(talle, color);

        if (hasChildren && !hasParentLink && !hasIdentity)
        {
            return ProductoVariantFamilyState.Parent;
        }

        if (!hasChildren && hasParentLink)
        {
            return ProductoVariantFamilyState.Variant;
        }

        if (!hasChildren && !hasParentLink && hasIdentity)
        {
            return ProductoVariantFamilyState.UniqueVariant;
        }

        if (!hasChildren && !hasParentLink && !hasIdentity)
        {
            return ProductoVariantFamilyState.Simple;
        }

        return ProductoVariantFamilyState.Inconsistent;
    }

    public static bool IsCanonicalParent(Producto? producto, bool hasChildren)
        => Classify(producto, hasChildren) == ProductoVariantFamilyState.Parent;

    public static bool IsCanonicalParent(int? padreId, string? talle, string? color, bool hasChildren)
        => Classify(padreId, talle, color, hasChildren) == ProductoVariantFamilyState.Parent;

    /// <summary>
    /// Only a canonical parent is unsellable; Inconsistent, Variant, UniqueVariant and Simple all
    /// count as sellable.
    /// </summary>
    public static bool IsSellable(ProductoVariantFamilyState state)
        => state != ProductoVariantFamilyState.Parent;

    /// <summary>
    /// True si el conjunto de variantes resuelve a una única identidad
    /// (mismo combo talle|color en todas).
    /// </summary>
    public static bool EsFamiliaDeVarianteUnica(IEnumerable<Producto> productos)
    {
        // Keys are "TALLE|COLOR" after trimming and uppercasing, so ("M","Rojo") and (" m","rojo
        // ") both give "M|ROJO". The result is true only for exactly one key, so an empty or null
        // set, or one where no product has identity, returns false; null entries and products
        // without identity are skipped.
        var identidades = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var producto in productos ?? Enumerable.Empty<Producto>())
        {
            if (producto == null || !HasVariantIdentity(producto))
            {
                continue;
            }
            identidades.Add($"{(producto.Talle ?? string.Empty).Trim().ToUpperInvariant()}|{(producto.Color ?? string.Empty).Trim().ToUpperInvariant()}");
        }
        return identidades.Count == 1;
    }

    /// <summary>
    /// Filtra los productos que comparten la misma identidad (talle, color) que
    /// la referencia.
    /// </summary>
    public static List<Producto> FilterSameVariantIdentity(IEnumerable<Producto> productos, Producto? referencia)
    {
        // The input is copied, with null giving an empty list, and the copy is returned unfiltered
        // when there is no reference, variants are disabled or the reference has no identity.
        var candidatos = productos?.ToList() ?? new List<Producto>();
        if (referencia == null || !AreVariantsEnabled() || !HasVariantIdentity(referencia))
        {
            return candidatos;
        }

        var talle = (referencia.Talle ?? string.Empty).Trim();
        var color = (referencia.Color ?? string.Empty).Trim();
        // Both values must match after trimming, case-insensitively, with null treated as empty; a
        // reference with Talle "M" and no Color matches only products whose Color is blank. Null
        // entries are dropped.
        return candidatos.Where(p => p != null
                                     && string.Equals((p.Talle ?? string.Empty).Trim(), talle, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals((p.Color ?? string.Empty).Trim(), color, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Ids que actúan como padre de alguna variante del conjunto.
    /// </summary>
    public static HashSet<int> BuildChildParentIds(IEnumerable<Producto> productos)
    {
        // Collects each positive PadreID once; a null sequence or null elements add nothing.
        var padres = new HashSet<int>();
        if (productos == null)
        {
            return padres;
        }
        foreach (var producto in productos)
        {
            if (HasParentLink(producto?.PadreID))
            {
                padres.Add(producto!.PadreID!.Value);
            }
        }
        return padres;
    }

    /// <summary>
    /// In apparel mode the argument is ignored; otherwise the parent's stored name is trimmed, or
    /// the fallback is used when the parent is null or the name is blank. The string overloads
    /// below follow the same rule.
    /// </summary>
    public static string GetAttribute1Label(Producto? productoPadre = null)
    {
        if (IsApparelMode())
        {
            return ApparelAttribute1;
        }

        return NormalizeLabel(productoPadre?.VarianteAtributo1Nombre, GenericAttribute1Fallback);
    }

    public static string GetAttribute2Label(Producto? productoPadre = null)
    {
        if (IsApparelMode())
        {
            return ApparelAttribute2;
        }

        return NormalizeLabel(productoPadre?.VarianteAtributo2Nombre, GenericAttribute2Fallback);
    }

    public static string GetAttribute1Label(string? attribute1Name)
    {
        if (IsApparelMode())
        {
            return ApparelAttribute1;
        }

        return NormalizeLabel(attribute1Name, GenericAttribute1Fallback);
    }

    public static string GetAttribute2Label(string? attribute2Name)
    {
        if (IsApparelMode())
        {
            return ApparelAttribute2;
        }

        return NormalizeLabel(attribute2Name, GenericAttribute2Fallback);
    }

    /// <summary>
    /// Resolves both labels from the parent, then formats them with the label-based overload.
    /// </summary>
    public static string GetVariantSummary(Producto? productoPadre, string? valor1, string? valor2)
    {
        var label1 = GetAttribute1Label(productoPadre);
        var label2 = GetAttribute2Label(productoPadre);
        return GetVariantSummary(label1, valor1, label2, valor2);
    }

    /// <summary>
    /// Apparel format puts the color first, then the size, with placeholders: ("M", "") gives "Sin
    /// color / M", and the label arguments are ignored. Generic format joins the non-blank "label:
    /// value" parts with " | ": ("Medida","10","Sabor",null) gives "Medida: 10". In both formats,
    /// two blank values give "Sin variantes".
    /// </summary>
    public static string GetVariantSummary(string? label1, string? valor1, string? label2, string? valor2)
    {
        var normalizedValor1 = string.IsNullOrWhiteSpace(valor1) ? string.Empty : valor1.Trim();
        var normalizedValor2 = string.IsNullOrWhiteSpace(valor2) ? string.Empty : valor2.Trim();

        if (IsApparelMode())
        {
            if (string.IsNullOrEmpty(normalizedValor1) && string.IsNullOrEmpty(normalizedValor2))
            {
                return "Sin variantes";
            }

            return $"{(string.IsNullOrEmpty(normalizedValor2) ? "Sin color" : normalizedValor2)} / {(string.IsNullOrEmpty(normalizedValor1) ? "Sin talle" : normalizedValor1)}";
        }

        var parte1 = string.IsNullOrEmpty(normalizedValor1) ? null : $"{NormalizeLabel(label1, GenericAttribute1Fallback)}: {normalizedValor1}";
        var parte2 = string.IsNullOrEmpty(normalizedValor2) ? null : $"{NormalizeLabel(label2, GenericAttribute2Fallback)}: {normalizedValor2}";

        if (parte1 == null && parte2 == null)
        {
            return "Sin variantes";
        }

        if (parte1 == null)
        {
            return parte2!;
        }

        if (parte2 == null)
        {
            return parte1;
        }

        return $"{parte1} | {parte2}";
    }

    public static string GetCompactVariantSummary(Producto? productoPadre, string? valor1, string? valor2)
    {
        var label1 = GetAttribute1Label(productoPadre);
        var label2 = GetAttribute2Label(productoPadre);
        return GetCompactVariantSummary(label1, valor1, label2, valor2);
    }

    /// <summary>
    /// Unlike the full summary, two blank values give an empty string, so callers can omit the
    /// suffix. Apparel mode writes "T:M C:Rojo" in size-then-color order, space-separated. Generic
    /// mode writes the same parts as the full summary.
    /// </summary>
    public static string GetCompactVariantSummary(string? label1, string? valor1, string? label2, string? valor2)
    {
        var normalizedValor1 = string.IsNullOrWhiteSpace(valor1) ? string.Empty : valor1.Trim();
        var normalizedValor2 = string.IsNullOrWhiteSpace(valor2) ? string.Empty : valor2.Trim();

        if (string.IsNullOrEmpty(normalizedValor1) && string.IsNullOrEmpty(normalizedValor2))
        {
            return string.Empty;
        }

        var compactParts = new System.Collections.Generic.List<string>(2);
        if (IsApparelMode())
        {
            if (!string.IsNullOrEmpty(normalizedValor1))
            {
                compactParts.Add($"T:{normalizedValor1}");
            }
            if (!string.IsNullOrEmpty(normalizedValor2))
            {
                compactParts.Add($"C:{normalizedValor2}");
            }
            return string.Join(" ", compactParts);
        }

        if (!string.IsNullOrEmpty(normalizedValor1))
        {
            compactParts.Add($"{NormalizeLabel(label1, GenericAttribute1Fallback)}: {normalizedValor1}");
        }
        if (!string.IsNullOrEmpty(normalizedValor2))
        {
            compactParts.Add($"{NormalizeLabel(label2, GenericAttribute2Fallback)}: {normalizedValor2}");
        }
        return string.Join(" | ", compactParts);
    }

    /// <summary>
    /// Example in apparel mode: "Remera " with "M" and "Rojo" gives "Remera (T:M C:Rojo)". With no
    /// variant values the trimmed base is returned; with a blank base, the suffix is returned on
    /// its own.
    /// </summary>
    public static string AppendCompactVariantSuffix(string? baseText, string? label1, string? valor1, string? label2, string? valor2)
    {
        var normalizedBase = string.IsNullOrWhiteSpace(baseText) ? string.Empty : baseText.Trim();
        var suffix = GetCompactVariantSummary(label1, valor1, label2, valor2);

        if (string.IsNullOrEmpty(suffix))
        {
            return normalizedBase;
        }

        if (string.IsNullOrEmpty(normalizedBase))
        {
            return suffix;
        }

        return $"{normalizedBase} ({suffix})";
    }

    /// <summary>
    /// Whitespace-only or null input yields the fallback; other text is trimmed.
    /// </summary>
    public static string NormalizeLabel(string? raw, string fallback)
    {
        return string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
    }
}
