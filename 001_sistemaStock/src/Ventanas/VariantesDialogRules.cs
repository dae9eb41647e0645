/*
 * Validates the variants dialog: one check accepts a zero quantity only for an existing variant,
 * and one scan reports the first variant whose normalized size and color are both empty or repeat
 * an earlier pair.
 */
using System;
using System.Collections.Generic;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

/// <summary>Regla pura del diálogo de variantes: completar stock inicial no equivale a querer crearla.</summary>
internal static class VariantesDialogRules
{
    /// <summary>
    /// Example: 0 passes only when the variant already exists, and a negative quantity never
    /// passes.
    /// </summary>
    internal static bool CantidadEsValida(decimal cantidad, bool varianteExistente)
        => cantidad > 0 || (cantidad == 0 && varianteExistente);

    internal static IdentityProblem? FindIdentityProblem(
        IReadOnlyList<Variante> variantes, string atributo1, string atributo2)
    {
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < variantes.Count; i++)
        {
            var a = sistemaStock.Helpers.VariantValueNormalizer.BuildComparisonKey(variantes[i].Talle);
            var b = sistemaStock.Helpers.VariantValueNormalizer.BuildComparisonKey(variantes[i].Color);
            if (a.Length == 0 && b.Length == 0)
                return new IdentityProblem(i,
                    $"La variante {i + 1} está vacía: completá {atributo1} o {atributo2}, o eliminala.");
            // Joining both normalized values means a match needs equal size and equal color.
            var key = a + "|" + b;
            if (seen.TryGetValue(key, out var previous))
                return new IdentityProblem(i,
                    $"Las variantes {previous + 1} y {i + 1} tienen el mismo {atributo1} y {atributo2}. Cambiá una o eliminala.");
            // This stores the index so a later duplicate's message cites this earlier row.
            seen[key] = i;
        }
        return null;
    }

    internal sealed record IdentityProblem(int Index, string Message);
}
