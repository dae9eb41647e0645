namespace sistemaStock.Helpers;

/// <summary>
/// Resultado de registrar el QR estático de Mercado Pago como medio de cobro.
/// </summary>
public sealed record QrPagoCuentaRegistration(
    bool RegisteredNow,
    bool AlreadyRegistered,
    long? MovimientoId);
