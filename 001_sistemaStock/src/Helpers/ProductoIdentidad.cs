/*
 * Builds the in-memory key that identifies a product from its trimmed, upper-cased barcode,
 * optionally adding size, color and branch. It also emits SQL expressions that apply the same
 * COALESCE, TRIM and UPPER steps, so comparisons in memory and in queries follow one rule.
 */
using System;
using System.Globalization;

namespace sistemaStock.Helpers
{
    public static class ProductoIdentidad
    {
        /// <summary>
        /// A control character keeps the parts apart: size "S" with an empty color gives a
        /// different key from an empty size with color "S".
        /// </summary>
        public const char Separador = '\u001f';
        public const string PrefijoClave = "codigo:";

        public static string Normalizar(string? value)
            => (value ?? string.Empty).Trim().ToUpperInvariant();

        public static string? Clave(string? codigoBarra, string? talle, string? color, bool variantes, int? sucursalId = null)
        {
            // A product without a barcode gets no key, so MismoProducto never reports it as equal
            // to anything.
            if (string.IsNullOrWhiteSpace(codigoBarra))
                return null;

            // Example: Clave(" ab12 ", "m", "rojo", true, 3) yields "codigo:AB12", then separator
            // "M", separator "ROJO", separator "S3".
            var clave = PrefijoClave + Normalizar(codigoBarra);
            if (variantes)
                clave += Separador + Normalizar(talle) + Separador + Normalizar(color);
            if (sucursalId.HasValue)
                clave += Separador + "S" + sucursalId.Value.ToString(CultureInfo.InvariantCulture);
            return clave;
        }

        public static bool MismoProducto(
            string? codigoBarraA,
            string? talleA,
            string? colorA,
            string? codigoBarraB,
            string? talleB,
            string? colorB,
            bool variantes)
        {
            // No branch id is passed here, so the same product stocked in different branches
            // compares as equal.
            var claveA = Clave(codigoBarraA, talleA, colorA, variantes);
            return claveA is not null
                && string.Equals(claveA, Clave(codigoBarraB, talleB, colorB, variantes), StringComparison.Ordinal);
        }

        public static string SqlCodigo(string alias)
            => $"UPPER(TRIM(COALESCE({alias}.CodigoBarra, '')))";

        /// <summary>
        /// With variants off, size becomes a constant empty literal, just as Clave leaves size out
        /// of the key.
        /// </summary>
        public static string SqlTalle(string alias, bool variantes)
            => variantes ? $"UPPER(TRIM(COALESCE({alias}.Talle, '')))" : "''";

        public static string SqlColor(string alias, bool variantes)
            => variantes ? $"UPPER(TRIM(COALESCE({alias}.Color, '')))" : "''";

        public static string SqlSinCodigo(string alias)
            => $"TRIM(COALESCE({alias}.CodigoBarra, '')) = ''";
    }
}
