namespace sistemaStock.Helpers;

/// <summary>
/// Decisión del cajero ante un duplicado por código en <c>EditarProducto</c>/<c>Productos</c>.
/// Existe un valor propio en vez de <c>MessageBoxResult</c> porque aquí hay tres salidas válidas.
/// </summary>
public enum DuplicadoCodigoDecision
{
    /// <summary>«Sí, es para agregar»: se suman las unidades al producto existente.</summary>
    Sumar,

    /// <summary>«No, necesitan códigos distintos»: se crea un lote aparte con el mismo código.</summary>
    CrearLote,

    /// <summary>«No, voy a tipear otro código» (o se cerró la ventana): no se guarda y se avisa.</summary>
    Cancelar,
}
