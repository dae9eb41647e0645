/*
 * Holds the inline-edit checks for a product's barcode. A typed code is rejected only if it is
 * non-empty and too short, and even then it is kept when it equals the original after trimming.
 * The duplicate check looks for another product whose barcode matches any lookup candidate of the
 * code.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    internal static class StockInlineEditRules
    {
        internal static string? ValidateCodigo(string? newCode, string? originalCode)
        {
            var code = newCode?.Trim() ?? string.Empty;
            if (code.Length == 0 || !BarcodeLookupHelper.EsDemasiadoCorto(code)) return null;
            // An unchanged short code passes, so an existing product can still be edited without
            // replacing its barcode.
            if (string.Equals(code, originalCode?.Trim(), StringComparison.Ordinal)) return null;
            return $"El código de barras debe tener al menos {5} caracteres, o quedar vacío.";
        }

        internal static async Task<string?> FindDuplicateArticuloAsync(IDatabaseHelper db, Models.Producto producto, string code, CancellationToken cancellationToken)
        {
            var candidates = BarcodeLookupHelper.GenerarCandidatos(code);
            if (candidates.Count == 0) return null;

            // Excluded from the search are the product itself, its parent, its children and its
            // siblings under the same parent. Only the first clashing Articulo is returned, or
            // null if there is none.
            return (await db.QueryAsync<string>(
                "SELECT Articulo FROM Productos\r\n" +
                "                                 WHERE CodigoBarra IN @Codes AND Id <> @Id\r\n" +
                "                                   AND Id <> COALESCE(@PadreId, 0)\r\n" +
                "                                   AND NOT (PadreID IS NOT NULL AND (PadreID = @Id OR (@PadreId IS NOT NULL AND PadreID = @PadreId)))\r\n" +
                "                                 LIMIT 1",
                new { Codes = candidates.ToList(), Id = producto.Id, PadreId = producto.PadreID },
                cancellationToken,
                "FindDuplicateArticuloAsync"))
                .FirstOrDefault();
        }
    }
}
