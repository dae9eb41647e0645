using System;
using System.Globalization;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Formato de importes según la moneda del comprobante y el país del negocio. Los códigos AFIP
    /// (PES, DOL) y los ISO (ARS, UYU, USD) se muestran con su código ISO.
    /// </summary>
    public static class CurrencyFormatter
    {
        private static readonly CultureInfo CulturaArgentina = CultureInfo.GetCultureInfo("es-AR");
        private static readonly CultureInfo CulturaUruguay = CultureInfo.GetCultureInfo("es-UY");

        /// <summary>Cultura de la moneda local: es-UY para Uruguay, es-AR en cualquier otro caso.</summary>
        public static CultureInfo LocalCulture => BusinessRegion.IsUruguay ? CulturaUruguay : CulturaArgentina;

        public static string GetLocalDisplayCode() => BusinessRegion.IsUruguay ? "UYU" : "ARS";

        /// <summary>
        /// Código visible de una moneda: vacío, PES o $ son la moneda local del negocio; ARS y UYU
        /// quedan como tales; DOL, USD y U$S son USD.
        /// </summary>
        public static string GetDisplayCode(string? monedaId)
        {
            var codigo = (monedaId ?? string.Empty).Trim().ToUpperInvariant();
            return codigo switch
            {
                "" or "PES" or "$" => GetLocalDisplayCode(),
                "DOL" or "USD" or "U$S" or "US$" => "USD",
                _ => codigo
            };
        }

        public static bool IsLocalCurrency(string? monedaId) =>
            string.Equals(GetDisplayCode(monedaId), GetLocalDisplayCode(), StringComparison.Ordinal);

        public static bool IsUsdCurrency(string? monedaId) =>
            string.Equals(GetDisplayCode(monedaId), "USD", StringComparison.Ordinal);

        /// <summary>Número con dos decimales en la cultura indicada (la local si no se indica).</summary>
        public static string FormatNumber(decimal value, CultureInfo? culture = null) =>
            value.ToString("N2", culture ?? LocalCulture);

        /// <summary>
        /// Importe con su moneda: la local con el símbolo de la cultura, otra con su código al final.
        /// </summary>
        public static string Format(decimal value, string? monedaId)
        {
            if (IsLocalCurrency(monedaId))
                return value.ToCurrencyClean(LocalCulture);

            return $"{FormatNumber(value)} {GetDisplayCode(monedaId)}";
        }

        /// <summary>
        /// Como <see cref="Format"/>, pero una moneda extranjera con símbolo guardado se muestra con él.
        /// </summary>
        public static string FormatDisplay(decimal value, string? monedaId, string? simbolo)
        {
            if (IsLocalCurrency(monedaId) || string.IsNullOrWhiteSpace(simbolo))
                return Format(value, monedaId);

            return $"{simbolo.Trim()} {FormatNumber(value)}";
        }
    }
}
