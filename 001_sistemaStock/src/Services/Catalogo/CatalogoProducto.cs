namespace sistemaStock.Services.Catalogo;

/// <summary>Producto del catálogo: datos, archivo de imagen, su huella sha256 y su tamaño.</summary>
public sealed record CatalogoProducto(
    string Id, string Nombre, string Categoria, bool PorPeso,
    string Imagen, string Sha256, int Bytes);
