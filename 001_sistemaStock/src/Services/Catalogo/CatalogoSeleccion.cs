namespace sistemaStock.Services.Catalogo;

/// <summary>Selección aceptada de un producto del catálogo, con su modo de
/// venta y su precio si ya se cargó.</summary>
public sealed record CatalogoSeleccion(CatalogoProducto Producto, bool PorPeso, decimal? Precio)
{
}
