/*
 * Holds printing helpers: millimetre conversion to printer dots and WPF units, a strict
 * single-byte encoding for ESC/POS thermal printers, and ThermalLabelContent. MmToDots rounds to
 * the nearest dot: 10 mm at 203 dpi is 79.92, so 80 dots. ThermalLabelContent.Build turns a
 * product and a BarcodeLabelTemplate into label text lines. It normalizes the code, picks the
 * currency label and the price without VAT, then fills each line only when the template shows it
 * and the source text is not blank, leaving other lines null. BuildDefaultTemplate supplies a
 * Clasica template sized from the label dimensions.
 */
using System;
using System.Text;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Conversión de unidades de medida para impresión.
    /// </summary>
    public static class UnitConv
    {
        /// <summary>Milímetros a dots de impresora según la resolución indicada.</summary>
        public static int MmToDots(double mm, int dpi)
            => (int)Math.Round(mm / 25.4 * dpi);

        /// <summary>Milímetros a Device Independent Units WPF (96 dpi escala base).</summary>
        public static double MmToDiu(double mm)
            => mm / 25.4 * 96;
    }

    /// <summary>
    /// Encoding para impresoras térmicas.
    /// </summary>
    public static class ThermalEncoding
    {
        /// <summary>
        /// Encodings from GetEncoding are read-only, so a clone is needed before setting fallbacks;
        /// exception fallbacks make an unmappable character throw instead of being silently
        /// replaced.
        /// </summary>
        private static Encoding CreateEncoding(Encoding encoding)
        {
            var configured = (Encoding)encoding.Clone();
            configured.EncoderFallback = EncoderFallback.ExceptionFallback;
            configured.DecoderFallback = DecoderFallback.ExceptionFallback;
            return configured;
        }

        private static Encoding BuildDefaultEscPosEncoding()
        {
            try
            {
                // Code page 1252 throws ArgumentException when no provider supplies it, as on .NET
                // Core without the CodePages provider registered; Latin-1 is then used.
                return CreateEncoding(Encoding.GetEncoding(1252));
            }
            catch (ArgumentException)
            {
                return CreateEncoding(Encoding.Latin1);
            }
        }

        /// <summary>
        /// Built on the first read of EscPos and shared afterwards; the default Lazy mode lets only
        /// one thread run the builder.
        /// </summary>
        private static readonly Lazy<Encoding> _escPosEncoding = new(BuildDefaultEscPosEncoding);

        /// <summary>Encoding para impresoras ESC/POS (Windows-1252, con Latin-1 como alternativa).</summary>
        public static Encoding EscPos => _escPosEncoding.Value;
    }

    internal sealed class ThermalLabelContent
    {
        /// <summary>
        /// Code holds the normalized barcode; CodeText is the human-readable text printed with it,
        /// or a notice when there is no barcode.
        /// </summary>
        public string Code             = string.Empty;
        public string CodeText         = string.Empty;
        public bool   HasBarcode;
        /// <summary>
        /// These lines stay null unless Build fills them, so a null line means the block is not
        /// printed.
        /// </summary>
        public string PriceLine;
        public string NameLine;
        public string DetailTaxLine;
        public string DetailUnitLine;
        public string TalleText;
        public string MarcaLine;
        public string ColorLine;
        /// <summary>
        /// Same defaults as Build applies; Modelo and TalleEstilo are overwritten with normalized
        /// template values.
        /// </summary>
        public string Modelo           = "Clasica";
        public string TalleEstilo      = "Recuadro";
        public bool   DigitosEspaciados = true;
        public bool   AlineacionIzquierda;
        /// <summary>
        /// Default block order, repeated in Build and BuildDefaultTemplate.
        /// </summary>
        public System.Collections.Generic.List<BarcodeBlockKind> OrdenBloques = new()
        {
            BarcodeBlockKind.Precio,
            BarcodeBlockKind.CodigoBarras,
            BarcodeBlockKind.Articulo,
            BarcodeBlockKind.Impuestos,
            BarcodeBlockKind.PrecioUnidad,
        };

        /// <summary>
        /// EsIndumentaria and EsPrecioGrande decide in Build whether color gets its own line.
        /// </summary>
        public bool EsIndumentaria =>
            BarcodeLabelLayouts.EsIndumentaria(Modelo);

        public bool EsPrecioGrande =>
            string.Equals(Modelo, "PrecioGrande", StringComparison.OrdinalIgnoreCase);

        public static ThermalLabelContent Build(
            string code, string name, decimal price,
            bool ventaPorPeso, BarcodeLabelTemplate tpl, decimal iva,
            string dato, string unidadMedida,
            string talle, string color, string marca = null)
        {
            // A blank result after normalization means no barcode: HasBarcode is false and
            // CodeText becomes the notice text.
            string normalized = BarcodeLabelRenderer.NormalizeBarcodeForThermal(code);
            bool hasBarcode = !string.IsNullOrWhiteSpace(normalized);

            string currencyLabel = CurrencyFormatter.IsUsdCurrency(Settings.Default.MonedaId) ? "USD" : "$";
            string weightSuffix = ventaPorPeso ? " /kg" : string.Empty;
            // Price 121 with iva 21 gives 121 / 1.21 = 100.00; decimal.Round uses banker's
            // rounding to two places, and iva of zero or less leaves the price unchanged.
            decimal priceWithoutIva = iva > 0
                ? decimal.Round(price / (1m + iva / 100m), 2)
                : price;

            var content = new ThermalLabelContent
            {
                Code    = normalized,
                CodeText = hasBarcode
                    ? (tpl.DigitosEspaciados
                        ? string.Join(" ", normalized.ToCharArray())
                        : normalized)
                    : "Codigo de barras no disponible",
                HasBarcode = hasBarcode,
                Modelo = BarcodeLabelLayouts.NormalizeModelo(tpl.Modelo),
                TalleEstilo = BarcodeLabelLayouts.NormalizeTalleEstilo(tpl.TalleEstilo),
                DigitosEspaciados = tpl.DigitosEspaciados,
                AlineacionIzquierda = tpl.TextAlignment == System.Windows.TextAlignment.Left,
                OrdenBloques = tpl.OrdenBloques.Count > 0
                    ? new System.Collections.Generic.List<BarcodeBlockKind>(tpl.OrdenBloques)
                    : new System.Collections.Generic.List<BarcodeBlockKind>
                    {
                        BarcodeBlockKind.Precio,
                        BarcodeBlockKind.CodigoBarras,
                        BarcodeBlockKind.Articulo,
                        BarcodeBlockKind.Impuestos,
                        BarcodeBlockKind.PrecioUnidad,
                    },
            };

            // With ventaPorPeso the price line ends in " /kg".
            if (tpl.ShowPrice)
                content.PriceLine = tpl.ApplyCase(
                    BarcodeBlockKind.Precio,
                    $"{currencyLabel} {BarcodeLabelRenderer.FormatPrice(price)}{weightSuffix}");

            string marcaNorm = (marca ?? string.Empty).Trim();
            if (tpl.ShowMarca && !string.IsNullOrWhiteSpace(marcaNorm))
                content.MarcaLine = tpl.ApplyCase(BarcodeBlockKind.Marca, marcaNorm);

            string talleNorm = (talle ?? string.Empty).Trim();
            string colorNorm = (color ?? string.Empty).Trim();
            string articulo = name ?? string.Empty;

            // Clothing and large-price models print name and color on separate lines. Other models
            // append the color to the name, so "Remera" and "Azul" give "Remera Azul", and a blank
            // name gives just the color.
            if (content.EsIndumentaria || content.EsPrecioGrande)
            {
                if (tpl.ShowName && !string.IsNullOrWhiteSpace(articulo))
                    content.NameLine = tpl.ApplyCase(BarcodeBlockKind.Articulo, articulo);
                if (tpl.ShowColor && !string.IsNullOrWhiteSpace(colorNorm))
                    content.ColorLine = tpl.ApplyCase(BarcodeBlockKind.Color, colorNorm);
            }
            else
            {
                if (tpl.ShowColor && !string.IsNullOrWhiteSpace(colorNorm))
                    articulo = string.IsNullOrWhiteSpace(articulo) ? colorNorm : $"{articulo} {colorNorm}";
                if (tpl.ShowName && !string.IsNullOrWhiteSpace(articulo))
                    content.NameLine = tpl.ApplyCase(BarcodeBlockKind.Articulo, articulo);
            }

            // The tax and unit-price lines also depend on ShowPrice; the unit line stays null when
            // CalcularPrecioUnidad returns null.
            if (tpl.ShowPrice)
            {
                content.DetailTaxLine = tpl.ApplyCase(
                    BarcodeBlockKind.Impuestos,
                    $"Precio sin impuestos nac.: {currencyLabel} {BarcodeLabelRenderer.FormatPrice(priceWithoutIva)}{weightSuffix}");
                // The unit price is built from the full price, not the price without VAT.
                string? unitLine = BarcodeLabelRenderer.CalcularPrecioUnidad(currencyLabel, price, dato, unidadMedida);
                content.DetailUnitLine = unitLine is not null
                    ? tpl.ApplyCase(BarcodeBlockKind.PrecioUnidad, unitLine)
                    : null;
            }

            if (tpl.ShowTalle && !string.IsNullOrWhiteSpace(talleNorm))
                content.TalleText = tpl.ApplyCase(BarcodeBlockKind.Talle, talleNorm);

            return content;
        }

        /// <summary>
        /// The image takes 75% of the label width and 30% of its height, so a 50 x 30 mm label
        /// gives about 141.7 x 34.0 DIU. Talle and color are shown only when non-blank values are
        /// passed, and brand is always off.
        /// </summary>
        public static BarcodeLabelTemplate BuildDefaultTemplate(
            double widthMm, double heightMm,
            bool showName, bool showPrice, string talle, string color)
        {
            return new BarcodeLabelTemplate
            {
                Modelo = "Clasica",
                DigitosEspaciados = true,
                ShowName = showName, ShowPrice = showPrice,
                ShowTalle = !string.IsNullOrWhiteSpace(talle),
                ShowColor = !string.IsNullOrWhiteSpace(color),
                ShowMarca = false,
                OrdenBloques = new System.Collections.Generic.List<BarcodeBlockKind>
                {
                    BarcodeBlockKind.Precio,
                    BarcodeBlockKind.CodigoBarras,
                    BarcodeBlockKind.Articulo,
                    BarcodeBlockKind.Impuestos,
                    BarcodeBlockKind.PrecioUnidad,
                },
                ImageWidth    = UnitConv.MmToDiu(widthMm * 0.75),
                ImageHeight   = UnitConv.MmToDiu(heightMm * 0.30),
                PriceFontSize = 20,
                CodeFontSize  = 11,
                NameFontSize  = 12,
                DetailsFontSize = 9,
            };
        }
    }
}
