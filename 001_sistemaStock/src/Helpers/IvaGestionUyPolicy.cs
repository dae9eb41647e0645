/*
 * Defines the closed set of VAT percentages a product may carry as selectable options, a check, a
 * throwing guard and a display label. The set is 22, 10, 0 (exonerated) or null (not configured).
 * Validate delegates to IsValid, while Format still labels values outside the set instead of
 * failing.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers;

public static class IvaGestionUyPolicy
{
    public const decimal DefaultForNewProduct = 22m;

    public static IReadOnlyList<Option> Options { get; } = Array.AsReadOnly(new[]
    {
        new Option(22m, "22% — Tasa básica"),
        new Option(10m, "10% — Tasa mínima"),
        new Option(0m, "Exonerado"),
        new Option(null, "Sin configurar")
    });

    /// <summary>
    /// Decimal equality ignores scale, so 22.00m passes just like 22m, while any other value, such
    /// as 5m, fails.
    /// </summary>
    public static bool IsValid(decimal? percentage)
        => percentage is null or 0m or 10m or 22m;

    public static void Validate(decimal? percentage)
    {
        if (!IsValid(percentage))
        {
            throw new ArgumentException(
                "El IVA del producto debe ser 22%, 10%, Exonerado o Sin configurar.",
                nameof(percentage));
        }
    }

    /// <summary>
    /// Etiqueta legible para mostrar el IVA configurado en un producto.
    /// </summary>
    public static string Format(decimal? percentage) => percentage switch
    {
        null => "Sin configurar",
        22m => "22% — Tasa básica",
        10m => "10% — Tasa mínima",
        0m => "Exonerado",
        _ => $"{percentage.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% — Revisar"
    };

    public sealed record Option(decimal? Percentage, string Label);
}
