namespace sistemaStock.Services;

/// <summary>
/// El comprobante pendiente ya fue completado y no se descarta.
/// </summary>
public sealed class AfipPendienteCompletadoNoDescartadoException : InvalidOperationException
{
    public AfipPendienteCompletadoNoDescartadoException(string message) : base(message) { }
}

/// <summary>
/// Not sealed, unlike its siblings, because AfipPendienteNumeroInexistenteException derives from
/// it.
/// </summary>
public class AfipPendienteRevisionRequeridaException : InvalidOperationException
{
    public AfipPendienteRevisionRequeridaException(string message) : base(message) { }
}

/// <summary>
/// ARCA ya aprobó el comprobante pendiente. No se puede descartar: hay que verificarlo en ARCA
/// y solicitar una revisión antes de modificar la venta.
/// </summary>
public sealed class AfipPendienteAprobadoNoDescartableException : InvalidOperationException
{
    /// <summary>
    /// Builds the message from the number alone, so every throw reads the same text, and it tells
    /// the user to check the invoice at ARCA rather than discard it.
    /// </summary>
    public AfipPendienteAprobadoNoDescartableException(long numero) : base(
        $"El comprobante {numero} ya tiene número y CAE aprobados por ARCA. " +
        "No se puede descartar el pendiente: verificá el comprobante en ARCA y solicitá una revisión antes de modificar la venta.")
    { }
}

/// <summary>
/// El número del comprobante pendiente no existe; requiere revisión.
/// </summary>
public sealed class AfipPendienteNumeroInexistenteException : AfipPendienteRevisionRequeridaException
{
    /// <summary>
    /// Inherits from AfipPendienteRevisionRequeridaException, so a handler catching that base type
    /// also catches this case.
    /// </summary>
    public AfipPendienteNumeroInexistenteException(string message) : base(message) { }
}
