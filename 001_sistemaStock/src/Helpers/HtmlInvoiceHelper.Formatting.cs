/*
 * Formats sale and invoice data for HTML invoices: item table rows, amounts and VAT rates in the
 * es-AR culture, document labels and numbers, and AFIP voucher type codes. GenerarFilasItems asks
 * CalcularFilasItemsFiscales for one FilaItemFiscal per sale item, then writes each as a table row
 * whose sixth column is either the VAT rate or the discount amount. Each row's discount comes from
 * comparing the item's own total with its prorated subtotal. The remaining helpers are small
 * predicates on item descriptions and string fallbacks. All shared fields are static readonly, so
 * no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Web;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static partial class HtmlInvoiceHelper
    {
        private static readonly Uri LegacyChromeDriverDownloadUri = new Uri("https://chromedriver.storage.googleapis.com/109.0.5414.74/chromedriver_win32.zip");

        /// <summary>
        /// Lets payment-method JSON parse even with trailing commas or property names in a
        /// different letter case.
        /// </summary>
        private static readonly JsonSerializerOptions MetodoPagoJsonOptions = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        };

        private static readonly CultureInfo CulturaArgentina = CultureInfo.GetCultureInfo("es-AR");

        /// <summary>
        /// The consumer-final check ignores case, but the other types must match exactly; null or
        /// any unknown type gets the generic label "Documento".
        /// </summary>
        private static string MapearEtiquetaDocumento(string tipoDoc)
        {
            if (tipoDoc != null && tipoDoc.Equals("Cons. Final", StringComparison.OrdinalIgnoreCase))
            {
                return "DNI";
            }

            switch (tipoDoc)
            {
                case "CUIT":
                    return "CUIT";
                case "CUIL":
                    return "CUIL";
                case "DNI":
                    return "DNI";
                case "Pasaporte":
                    return "Pasaporte";
                default:
                    return "Documento";
            }
        }

        /// <summary>
        /// Keeps only letters and digits, so "20-12345678-9" becomes "20123456789". A blank number
        /// reads "No informado" only when the type is exactly "Cons. Final" (case-sensitive here),
        /// otherwise "-".
        /// </summary>
        private static string NormalizarDocumentoValor(string numero, string tipoDoc)
        {
            if (string.IsNullOrWhiteSpace(numero))
            {
                return tipoDoc == "Cons. Final" ? "No informado" : "-";
            }

            string limpio = new string(numero.Where(char.IsLetterOrDigit).ToArray());
            // Input made only of separators, such as "--", cleans to empty and also shows "-".
            return string.IsNullOrWhiteSpace(limpio) ? "-" : limpio;
        }

        private static string GenerarFilasItems(IReadOnlyList<VentaItem> items, IReadOnlyList<FacturaItemHelper.ItemProrrateado> prorrateados, string moneda, decimal tasa, bool mostrarAlicuotaPorItem, decimal subtotalBruto, decimal descuentoGlobal, bool itemsEnMonedaDestino)
        {
            var sb = new StringBuilder();
            // Both headers have seven columns, so the row loop must swap exactly one cell to stay
            // aligned with the chosen header.
            string encabezado = mostrarAlicuotaPorItem
                ? "<tr><td>Producto</td><td>Cantidad</td><td>U. Medida</td><td>Precio Unit.</td><td>% Bonif.</td><td>Alícuota IVA</td><td>Subtotal</td></tr>"
                : "<tr><td>Producto</td><td>Cantidad</td><td>U. Medida</td><td>Precio Unit.</td><td>% Bonif.</td><td>Imp. Bonif.</td><td>Subtotal</td></tr>";
            sb.Append(encabezado);

            foreach (FilaItemFiscal fila in CalcularFilasItemsFiscales(items, prorrateados, moneda, tasa, subtotalBruto, descuentoGlobal, itemsEnMonedaDestino))
            {
                // DescripcionHtml is inserted as is, while the unit was already HTML-encoded when
                // the row was built.
                sb.Append("<tr>")
                  .Append($"<td>{fila.DescripcionHtml}</td>")
                  .Append($"<td>{fila.Cantidad}</td>")
                  .Append($"<td>{fila.UnidadHtml}</td>")
                  .Append($"<td>{fila.Precio}</td>")
                  .Append($"<td>{fila.PorcentajeBonificacion}</td>")
                  .Append(mostrarAlicuotaPorItem ? "<td>" + fila.Alicuota + "</td>" : "<td>" + fila.BonificacionImporte + "</td>")
                  .Append($"<td>{fila.Subtotal}</td>")
                  .Append("</tr>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns one row per entry of items, in the same order, pairing each item with the
        /// prorated entry at the same index.
        /// </summary>
        private static List<FilaItemFiscal> CalcularFilasItemsFiscales(IReadOnlyList<VentaItem> items, IReadOnlyList<FacturaItemHelper.ItemProrrateado> prorrateados, string moneda, decimal tasa, decimal subtotalBruto, decimal descuentoGlobal, bool itemsEnMonedaDestino)
        {
            var filas = new List<FilaItemFiscal>(items.Count);
            CultureInfo cultura = CultureInfo.GetCultureInfo("es-AR");

            // The percentage is global and repeats on every row: a 150 discount on a 1000 gross
            // subtotal gives 15.00, shown as "15,00". A zero subtotal leaves it at 0 so no
            // division happens.
            decimal porcentajeDescuento = 0m;
            if (descuentoGlobal > 0m && subtotalBruto > 0m)
            {
                porcentajeDescuento = Math.Round(descuentoGlobal / subtotalBruto * 100m, 2, MidpointRounding.AwayFromZero);
            }
            string porcentajeTexto = porcentajeDescuento.ToString("N2", cultura);

            for (int i = 0; i < items.Count; i++)
            {
                VentaItem item = items[i];
                // If prorrateados is shorter than items, the extra items get null and therefore no
                // discount.
                FacturaItemHelper.ItemProrrateado prorrateado = i < prorrateados.Count ? prorrateados[i] : null;

                decimal precio = item.PrecioVenta;
                decimal total = item.Total;
                decimal totalAjustado = prorrateado == null ? total : prorrateado.SubtotalConAjuste;
                // An item total of 400 prorated to 340 gives a difference of 60, which is shown as
                // the item's discount. A negative difference, as when a surcharge raised the
                // prorated value, is shown as 0. So is any difference when there is no global
                // discount.
                decimal diferencia = total - totalAjustado;
                decimal bonificacion = diferencia > 0m && descuentoGlobal > 0m
                    ? Math.Round(diferencia, 2, MidpointRounding.AwayFromZero)
                    : 0m;

                // Conversion happens after the discount is worked out in the item currency, so
                // price, total and discount are all converted with the same rate and flag.
                decimal precioConvertido = ConvertirMoneda(precio, moneda, tasa, itemsEnMonedaDestino);
                decimal totalConvertido = ConvertirMoneda(total, moneda, tasa, itemsEnMonedaDestino);
                decimal bonificacionConvertida = ConvertirMoneda(bonificacion, moneda, tasa, itemsEnMonedaDestino);
                string bonificacionTexto = FormatearImporteTabla(bonificacionConvertida, moneda, true);

                string descripcionHtml = BuildTicketItemDescriptionHtml(item);
                // Weighed items are labelled "kg" at one or more and "g" below one; for example,
                // 0.5 reads "g". Other items fall back to "Unidad" when they have no unit of
                // measure.
                string unidad = item.VentaPorPeso
                    ? (item.Cantidad >= 1m ? "kg" : "g")
                    : (string.IsNullOrWhiteSpace(item.UnidadMedida) ? "Unidad" : item.UnidadMedida);
                string unidadHtml = HttpUtility.HtmlEncode(unidad);

                filas.Add(new FilaItemFiscal(
                    descripcionHtml,
                    PesoHelper.Format(item.Cantidad, item.VentaPorPeso, false),
                    unidadHtml,
                    FormatearImporteTabla(precioConvertido, moneda, true),
                    porcentajeTexto,
                    FormatearAlicuota(item.AlicuotaIva),
                    bonificacionTexto,
                    FormatearImporteTabla(totalConvertido, moneda, true),
                    bonificacionConvertida));
            }

            return filas;
        }

        /// <summary>
        /// Always uses two decimals with es-AR separators, so 1234.5 becomes "1.234,50". When
        /// asked, non-local currencies get a space and their display code appended.
        /// </summary>
        private static string FormatearImporteTabla(decimal valor, string moneda, bool incluirEtiquetaParaMonedaExtranjera)
        {
            CultureInfo cultura = CultureInfo.GetCultureInfo("es-AR");
            string codigo = CurrencyFormatter.GetDisplayCode(moneda);
            if (!CurrencyFormatter.IsLocalCurrency(codigo) && incluirEtiquetaParaMonedaExtranjera)
            {
                return valor.ToString("N2", cultura) + " " + codigo;
            }
            return valor.ToString("N2", cultura);
        }

        /// <summary>
        /// Zero or negative rates print "0%"; others drop trailing zeros, so 21 gives "21%" and
        /// 10.5 gives "10,5%".
        /// </summary>
        private static string FormatearAlicuota(decimal alicuota)
        {
            if (alicuota <= 0m)
            {
                return "0%";
            }
            CultureInfo cultura = CultureInfo.GetCultureInfo("es-AR");
            return alicuota.ToString("0.##", cultura) + "%";
        }

        private static decimal CalcularSubtotal(IEnumerable<VentaItem> items)
        {
            return items.Sum(i => i.Total);
        }

        /// <summary>
        /// Maps letters A, B and C and the NC and ND prefixes for credit and debit notes to AFIP
        /// voucher type codes: A=1, ND A=2, NC A=3, B=6, ND B=7, NC B=8, C=11, ND C=12, NC C=13.
        /// Matching ignores case, and null or any other value yields 0.
        /// </summary>
        private static int MapearTipoCbteAAfip(string letra)
        {
            switch (letra?.ToUpperInvariant())
            {
                case "A":
                    return 1;
                case "B":
                    return 6;
                case "C":
                    return 11;
                case "NCA":
                    return 3;
                case "NCB":
                    return 8;
                case "NCC":
                    return 13;
                case "NDA":
                    return 2;
                case "NDB":
                    return 7;
                case "NDC":
                    return 12;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed; if none qualifies,
        /// returns an empty string.
        /// </summary>
        internal static string PrimerValorNoVacio(params string[] valores)
        {
            foreach (string valor in valores)
            {
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    return valor.Trim();
                }
            }
            return string.Empty;
        }

        internal static bool EsItemDescuento(VentaItem it)
        {
            return it.Descripcion.Equals("Descuento", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool EsItemRecargo(VentaItem it)
        {
            return it.Descripcion.Equals("Recargo", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool EsItemSaldoAFavor(VentaItem it)
        {
            // The item counts as a balance-in-favour line through either flag, or through its
            // description, whatever its letter case.
            return it.EsItemSaldoAFavor || it.EsNotaCredito || it.Descripcion.Equals("Saldo a Favor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// On failure, result is set to an empty string rather than null, so callers can use it
        /// without a null check.
        /// </summary>
        internal static bool TryObtenerRutaExistente(string path, out string result)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                result = path;
                return true;
            }
            result = string.Empty;
            return false;
        }

        internal static bool EsLineaDescuento(VentaItem it)
        {
            return it.Descripcion.Equals("Descuento", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool EsLineaRecargo(VentaItem it)
        {
            return it.Descripcion.Equals("Recargo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Two-value form of PrimerValorNoVacio; the chosen value is trimmed, and the result is
        /// empty when both values are blank.
        /// </summary>
        internal static string ValorOAlternativo(string primary, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(primary))
            {
                return primary.Trim();
            }
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback.Trim();
            }
            return string.Empty;
        }

        private readonly record struct MetodoPagoResumenHtml(string Metodo, decimal Monto, bool TieneMonto);

        /// <summary>
        /// Holds two pieces of note text; Combined joins them with no separator, and Empty holds
        /// two empty strings.
        /// </summary>
        private readonly struct NotaMetaHtml
        {
            public static readonly NotaMetaHtml Empty = new NotaMetaHtml(string.Empty, string.Empty);

            public NotaMetaHtml(string left, string right)
            {
                Left = left;
                Right = right;
            }

            public string Left { get; }

            public string Right { get; }

            public string Combined => Left + Right;
        }

        /// <summary>
        /// Pairs a driver factory with the strategy it represents, so an attempt can be reported by
        /// strategy.
        /// </summary>
        private sealed record DriverAttempt<TDriver>(Func<TDriver> Factory, DriverResolutionStrategy Strategy);

        private sealed record FilaItemNoFiscal(string Cantidad, string DescripcionHtml, string Precio, string Importe);

        /// <summary>
        /// The string fields are ready-to-render cells, and Bonificacion keeps the converted
        /// discount as a number.
        /// </summary>
        private sealed record FilaItemFiscal(string DescripcionHtml, string Cantidad, string UnidadHtml, string Precio, string PorcentajeBonificacion, string Alicuota, string BonificacionImporte, string Subtotal, decimal Bonificacion);
    }
}
