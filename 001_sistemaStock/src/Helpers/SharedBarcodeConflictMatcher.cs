/*
 * Data shapes for products that share a barcode: raw rows, product summaries with their member
 * Ids, and conflict groups identified by a stable string key.
 */
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Helpers;

public sealed class SharedBarcodeRow
{
    public int Id { get; set; }
    public long? NumeroSucursal { get; set; }
    public string? Articulo { get; set; }
    public string? CodigoBarra { get; set; }
    public int? PadreId { get; set; }
    public string? PadreArticulo { get; set; }
    public bool HasChildren { get; set; }
}

public sealed record SharedBarcodeProduct(
    int Id,
    string Articulo,
    bool EsFamilia,
    long? NumeroSucursal,
    IReadOnlyList<int> Ids);

public sealed record SharedBarcodeConflictGroup(
    string Codigo,
    string CodigoClave,
    IReadOnlyList<SharedBarcodeProduct> Productos)
{
    /// <summary>
    /// The key follows the order of Productos, e.g. CodigoClave "X1" with Ids 4 and 9 gives
    /// "mismo-codigo:X1:4-9". Invariant culture keeps the digits the same in every locale.
    /// </summary>
    public string StableKey { get; } = "mismo-codigo:" + CodigoClave + ":" +
        string.Join("-", Productos.Select(p => p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
