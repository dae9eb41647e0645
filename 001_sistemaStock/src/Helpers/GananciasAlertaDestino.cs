namespace sistemaStock.Helpers;

/// <summary>
/// A dónde ir cuando se toca un renglón de la lista de «Qué requiere atención»
/// (<c>Ganancias.xaml</c>).
/// </summary>
public enum GananciasAlertaDestino
{
    /// <summary>
    /// Each value is one kind of row in the attention list.
    /// </summary>
    PreciosAtrasados,
    Fugas,
    ProductosSinCosto,
    MovimientosCaja,
}
