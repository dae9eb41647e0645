namespace sistemaStock.Helpers;

/// <summary>
/// Un pago de la venta como se imprime en el ticket: forma, importe aplicado, moneda, monto
/// recibido y vuelto entregado.
/// </summary>
public sealed record PagoRegistrado(string Forma, decimal Importe, string Moneda, decimal Recibido, decimal Vuelto);
