/*
 * Finds barcodes that are assigned to more than one distinct product. Rows are first sorted into
 * families: a row whose PadreId is positive belongs to that parent, and a row that is named as a
 * parent or flagged HasChildren heads its own family. Non-blank barcodes are grouped by a
 * normalized key, and each group's rows are merged into products. A group is reported only when it
 * yields at least two products, and groups come out ordered by key.
 */
using sistemaStock.Services.Catalogo;

namespace sistemaStock.Helpers;

/// <summary>Detects a barcode wrongly shared across distinct products.</summary>
public static class SharedBarcodeConflicts
{
    public static IReadOnlyList<SharedBarcodeConflictGroup> Detect(
        IEnumerable<SharedBarcodeRow>? rows)
    {
        if (rows == null) return Array.Empty<SharedBarcodeConflictGroup>();
        var all = rows.Where(r => r != null).ToList();
        // Parent ids are gathered from all rows, not per barcode, so a family head is recognized
        // even when its children carry other barcodes.
        var parentIds = new HashSet<int>(
            all.Where(r => IsParentLink(r.PadreId))
               .Select(r => r.PadreId!.Value));
        foreach (var r in all.Where(r => r.HasChildren))
            parentIds.Add(r.Id);
        var conflicts = new List<SharedBarcodeConflictGroup>();
        foreach (var barcode in all.Where(r => !string.IsNullOrWhiteSpace(r.CodigoBarra))
                     .GroupBy(r => CodeKey(r.CodigoBarra), StringComparer.Ordinal)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var products = BuildProducts(barcode, parentIds);
            // Rows that all resolve to a single product are not a conflict.
            if (products.Count < 2) continue;
            // Shows the ordinally smallest trimmed spelling; for example "00123" and "123" share
            // key "123" and display "00123".
            var displayCode = barcode.Select(r => r.CodigoBarra.Trim())
                .Distinct(StringComparer.Ordinal)
                .OrderBy(c => c, StringComparer.Ordinal)
                .First();
            conflicts.Add(new SharedBarcodeConflictGroup(
                displayCode, barcode.Key, products));
        }
        return conflicts;
    }

    private static List<SharedBarcodeProduct> BuildProducts(
        IEnumerable<SharedBarcodeRow> rows, ISet<int> parentIds)
    {
        var products = new List<SharedBarcodeProduct>();
        foreach (var group in rows.GroupBy(r => ProductKey(r, parentIds),
                     StringComparer.Ordinal))
        {
            var items = group.OrderBy(r => r.Id).ToList();
            var isFamily = group.Key[0] == 'F';
            // The family head is the row without a parent link; if only children share this
            // barcode it is null.
            var family = isFamily
                ? items.FirstOrDefault(r => !IsParentLink(r.PadreId))
                : null;
            // Prefers the parent's name as carried on the children, then the head's own name, then
            // any item's name.
            var articuloSource = isFamily
                ? items.Select(r => r.PadreArticulo).Prepend(family?.Articulo)
                       .Concat(items.Select(r => r.Articulo))
                : items.Select(r => (string?)r.Articulo);
            var articulo = FirstText(articuloSource);
            var rep = family ?? items[0];
            // The family id is parsed back from the key, so it is the parent id even when the head
            // row is absent from this group.
            var id = isFamily
                ? int.Parse(group.Key.AsSpan(1), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture)
                : rep.Id;
            products.Add(new SharedBarcodeProduct(
                id, articulo, isFamily, rep.NumeroSucursal, items.Select(r => r.Id).ToList()));
        }
        return products.OrderBy(p => p.Id).ToList();
    }

    private static string ProductKey(SharedBarcodeRow row, ISet<int> parentIds)
    {
        if (IsParentLink(row.PadreId))
            return "F" + row.PadreId!.Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        if (parentIds.Contains(row.Id))
            return "F" + row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Rows outside any family merge by normalized name, so same-named loose rows count as one
        // product.
        return "L" + CatalogoManifest.NormalizarNombre(row.Articulo);
    }

    private static string FirstText(IEnumerable<string?> candidates) =>
        candidates.Select(c => c?.Trim())
                  .FirstOrDefault(c => !string.IsNullOrEmpty(c)) ?? string.Empty;

    private static bool IsParentLink(int? padreId) => padreId.HasValue && padreId.Value > 0;

    internal static string CodeKey(string code)
    {
        var trimmed = code.Trim();
        // Numeric codes drop leading zeros, so "007" becomes "7" and "000" becomes "0"; other
        // codes are only upper-cased.
        if (trimmed.Length > 0 && trimmed.All(c => c >= '0' && c <= '9'))
        {
            var normalized = trimmed.TrimStart('0');
            return normalized.Length == 0 ? "0" : normalized;
        }
        return trimmed.ToUpperInvariant();
    }
}
