/*
 * Carriers for product saves: a product with a quantity to add and an edit flag, a family request
 * of a parent, children with stock deltas and ids to delete, and the resulting ids. All values are
 * set in constructors and exposed through get-only properties.
 */
namespace sistemaStock.Models;

/// <summary>
/// Un producto paired con la cantidad a agregar y una flag de edición.
/// </summary>
public sealed class ProductoConStockLinea
{
    public ProductoConStockLinea(Producto producto, decimal cantidadAgregar, bool esEdicion)
    {
        Producto = producto;
        CantidadAgregar = cantidadAgregar;
        EsEdicion = esEdicion;
    }

    public Producto Producto { get; }
    public decimal CantidadAgregar { get; }
    public bool EsEdicion { get; }
}

public sealed class ProductoFamiliaHijo
{
    /// <summary>
    /// stockDelta defaults to 0, so a child built without it carries no stock change.
    /// </summary>
    public ProductoFamiliaHijo(Producto producto, bool esEdicion, decimal stockDelta = 0m)
    {
        Producto = producto;
        EsEdicion = esEdicion;
        StockDelta = stockDelta;
    }

    public Producto Producto { get; }
    public bool EsEdicion { get; }
    public decimal StockDelta { get; }
}

public sealed class ProductoFamiliaSaveRequest
{
    public ProductoFamiliaSaveRequest(
        Producto padre,
        bool padreEsEdicion,
        IReadOnlyList<ProductoFamiliaHijo> hijos,
        IReadOnlyCollection<int>? idsEliminar = null)
    {
        Padre = padre;
        PadreEsEdicion = padreEsEdicion;
        Hijos = hijos;
        // A null idsEliminar becomes an empty list, so IdsEliminar is never null.
        IdsEliminar = idsEliminar ?? new List<int>();
    }

    public Producto Padre { get; }
    public bool PadreEsEdicion { get; }
    public IReadOnlyList<ProductoFamiliaHijo> Hijos { get; }
    public IReadOnlyCollection<int> IdsEliminar { get; }
}

public sealed class ProductoFamiliaSaveResult
{
    public ProductoFamiliaSaveResult(int padreId, IReadOnlyList<int> hijosIds)
    {
        PadreId = padreId;
        HijosIds = hijosIds;
    }

    public int PadreId { get; }
    public IReadOnlyList<int> HijosIds { get; }
    /// <summary>
    /// Parent first, then children in order: parent 10 with children 11 and 12 gives 10, 11, 12;
    /// the sequence is rebuilt on each read.
    /// </summary>
    public IEnumerable<int> TodosLosIds => new[] { PadreId }.Concat(HijosIds);
}
