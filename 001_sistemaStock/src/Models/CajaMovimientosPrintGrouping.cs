namespace sistemaStock.Models;

/// <summary>Agrupación de los movimientos de caja al imprimirlos.</summary>
public enum CajaMovimientosPrintGrouping
{
    None,
    Tipo,
    Categoria,
    Metodo,
    Usuario,
    Sesion,
    Sucursal
}
