/*
 * Models for the low-stock list. Each LowStockItem holds one product's stock figures and turns
 * them into display strings. LowStockSnapshot groups the items with the threshold used for one
 * read. Quantities print in invariant culture with at most three decimals, plus a kg suffix for
 * items sold by weight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using sistemaStock.Helpers;

namespace sistemaStock.Models
{
    public sealed class LowStockItem
    {
        public string StableKey { get; init; } = string.Empty;
        public string CodigoBarra { get; init; } = string.Empty;
        public string Articulo { get; init; } = string.Empty;
        public string Marca { get; init; } = string.Empty;
        public string Categoria { get; init; } = string.Empty;
        public string? Atributo1Valor { get; init; }
        public string? Atributo2Valor { get; init; }
        public string? VarianteAtributo1Nombre { get; init; }
        public string? VarianteAtributo2Nombre { get; init; }
        public decimal CantidadTotal { get; init; }
        public decimal? StockMinimo { get; init; }
        /// <summary>
        /// This is the threshold the display texts below compare and print, not StockMinimo itself.
        /// </summary>
        public decimal UmbralAplicado { get; init; }
        /// <summary>
        /// Any set StockMinimo, even zero, labels the threshold as product-specific in
        /// MinimumDisplay and UmbralOrigenDisplay.
        /// </summary>
        public bool UsaStockMinimoPersonalizado => StockMinimo.HasValue;
        public bool VentaPorPeso { get; init; }
        public DateTime? FechaRegistro { get; init; }

        public string DisplayName
        {
            get
            {
                if (!VariantModeHelper.AreVariantsEnabled())
                {
                    return Articulo;
                }

                var variant = VariantModeHelper.GetVariantSummary(
                    VariantModeHelper.GetAttribute1Label(VarianteAtributo1Nombre),
                    Atributo1Valor,
                    VariantModeHelper.GetAttribute2Label(VarianteAtributo2Nombre),
                    Atributo2Valor);

                // A summary equal to "Sin variantes", in any letter case, counts as having no
                // variant, so only the bare article name is shown.
                return string.Equals(variant, "Sin variantes", StringComparison.OrdinalIgnoreCase)
                    ? Articulo
                    : $"{Articulo} - {variant}";
            }
        }

        public string SecondaryText
        {
            get
            {
                var parts = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(Marca))
                {
                    parts.Add(Marca.Trim());
                }

                if (!string.IsNullOrWhiteSpace(Categoria))
                {
                    parts.Add(Categoria.Trim());
                }

                // When brand and category are both blank the result is "Sin categoría". When only
                // one is blank it is dropped, so no separator is left dangling.
                return parts.Count == 0 ? "Sin categoría" : string.Join(" • ", parts);
            }
        }

        public string QuantityDisplay
        {
            get
            {
                // Whole values print without decimals, so 12.000 gives "12". Other values keep at
                // most three decimals, so 1.25 gives "1.25".
                var quantity = CantidadTotal % 1 == 0
                    ? decimal.Truncate(CantidadTotal).ToString(CultureInfo.InvariantCulture)
                    : CantidadTotal.ToString("0.###", CultureInfo.InvariantCulture);
                return VentaPorPeso ? $"{quantity} kg" : quantity;
            }
        }

        public string MinimumDisplay
        {
            get
            {
                var minimum = UmbralAplicado % 1 == 0
                    ? decimal.Truncate(UmbralAplicado).ToString(CultureInfo.InvariantCulture)
                    : UmbralAplicado.ToString("0.###", CultureInfo.InvariantCulture);
                var suffix = VentaPorPeso ? " kg" : string.Empty;
                return $"{(UsaStockMinimoPersonalizado ? "Mínimo del producto" : "Umbral general")}: {minimum}{suffix}";
            }
        }

        public string UmbralOrigenDisplay => UsaStockMinimoPersonalizado ? "Producto" : "General";

        public string FaltanteDisplay
        {
            get
            {
                // The shortfall is clamped at zero, so a threshold of 5 with a quantity of 7 gives
                // 0. Unlike the other texts it uses es-AR formatting, so 2.5 prints as "2,5".
                var faltante = Math.Max(0m, UmbralAplicado - CantidadTotal);
                return $"Para alcanzar el mínimo: {faltante.ToString("0.###", CultureInfo.GetCultureInfo("es-AR"))}{(VentaPorPeso ? " kg" : " unidades")}";
            }
        }
    }

    public sealed class LowStockSnapshot
    {
        public LowStockSnapshot(int threshold, IReadOnlyList<LowStockItem>? items)
        {
            // A negative threshold is stored as 0, and a null list becomes an empty array, so
            // Items is never null.
            Threshold = Math.Max(0, threshold);
            Items = items ?? Array.Empty<LowStockItem>();
        }

        /// <summary>
        /// A snapshot with no items, for the time before the first read.
        /// </summary>
        public static LowStockSnapshot Empty(int threshold) => new(threshold, null);

        public int Threshold { get; }
        public IReadOnlyList<LowStockItem> Items { get; }
        public int TotalCount => Items.Count;
        /// <summary>
        /// This builds a new list of at most the first five items on every read; StableKeys below
        /// is likewise rebuilt in item order on every access.
        /// </summary>
        public IReadOnlyList<LowStockItem> PreviewItems => Items.Take(5).ToList();
        public IReadOnlyList<string> StableKeys => Items.Select(item => item.StableKey).ToList();
    }
}
