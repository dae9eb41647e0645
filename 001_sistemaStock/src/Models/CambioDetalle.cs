namespace sistemaStock.Models;

/// <summary>
/// Una línea del detalle de cambios que se muestra al confirmar una venta.
/// </summary>
public sealed class CambioDetalle
{
}
