namespace sistemaStock.Services;

/// <summary>Propuesta de emitir el comprobante con la fecha de hoy en lugar de la original.</summary>
public sealed record AfipEmisionConFechaDeHoyOferta(DateTime FechaOriginal, DateTime Hoy);

/// <summary>
/// Propuesta de corrección de los datos del receptor de un comprobante.
/// </summary>
public sealed record AfipCorreccionReceptorOferta(
    string LetraComprobante,
    decimal Total,
    string MonedaId,
    decimal TotalEnPesos,
    int TipoDocumento,
    long NumeroDocumento,
    string RazonSocial,
    int? CondicionIva,
    string Domicilio,
    string Motivo,
    string MensajeArca);
