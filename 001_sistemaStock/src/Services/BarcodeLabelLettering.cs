namespace sistemaStock.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// La letra y la alineación de cada bloque de una etiqueta, guardadas en <c>Bloques</c> junto
/// con los tamaños.
///
/// <para>La cadena vacía es la etiqueta de siempre, letra por defecto y centrada.</para>
/// </summary>
public sealed record BarcodeLabelLettering(string Typeface, bool AlignLeft)
{
    /// <summary>Las letras que se pueden elegir para las etiquetas.</summary>
    public static IReadOnlyList<string> Typefaces { get; } = new[]
    {
        "Segoe UI",
        "Arial",
        "Verdana",
        "Trebuchet MS",
        "Georgia"
    };

    /// <summary>La letra y la alineación de siempre.</summary>
    public static BarcodeLabelLettering Default { get; } = new(string.Empty, false);

    /// <summary>Si es la letra de siempre, centrada.</summary>
    public bool IsDefault => Typeface.Length == 0 && !AlignLeft;

    /// <summary>
    /// Separa <c>Typeface|A</c>. Si hay algo guardado y la letra no existe, se lee la de siempre:
    /// una etiqueta no deja de poder usarse porque cambie la lista de letras.
    /// </summary>
    public static BarcodeLabelLettering Parse(string? stored)
    {
        // Null, empty or whitespace-only text reads as the default lettering.
        if (string.IsNullOrWhiteSpace(stored))
            return Default;

        var parts = stored.Split('|');
        // Unknown typefaces become the empty default while the alignment is still read, so "Foo|L"
        // gives the default typeface aligned left.
        var typeface = Typefaces.FirstOrDefault(t =>
            string.Equals(t, parts[0].Trim(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        // Anything other than "L", including a missing second part, means centred.
        var align = parts.Length > 1 &&
            string.Equals(parts[1].Trim(), "L", StringComparison.OrdinalIgnoreCase);

        return new BarcodeLabelLettering(typeface, align);
    }

    /// <summary>La cadena que se guarda; vacía —por lo tanto sin guardar— si es la de siempre.</summary>
    public string Serialize()
    {
        // Round-trips with Parse. The default typeface aligned left is stored as "|L", and Arial
        // centred as "Arial|C".
        return IsDefault ? string.Empty : Typeface + "|" + (AlignLeft ? "L" : "C");
    }
}
