namespace sistemaStock.Helpers;

/// <summary>Los primeros pasos que sigue la tarjeta del Inicio.</summary>
internal enum PrimerPasoTipo
{
    Producto,
    Venta,
    Ticket,
}
