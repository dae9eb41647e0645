/*
 * Field used to group printed cash movements; None leaves them ungrouped.
 */
namespace sistemaStock.Models;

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
