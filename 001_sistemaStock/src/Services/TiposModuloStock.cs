namespace sistemaStock.Services;

/// <summary>
/// Módulos de la pantalla principal que muestran stock.
/// </summary>
public enum TiposModuloStock
{
    Productos,
    StockPorSucursal
}
