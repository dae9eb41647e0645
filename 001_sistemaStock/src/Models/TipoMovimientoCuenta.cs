namespace sistemaStock.Models;

/// <summary>
/// Tipo de un movimiento de cuenta corriente; se guarda como entero en MovimientosCuentaCorriente.TipoMovimiento.
/// </summary>
public enum TipoMovimientoCuenta
{
    Venta = 1,
    Pago = 2,
    NotaCredito = 3,
    NotaDebito = 4,
    AjusteManual = 5
}
