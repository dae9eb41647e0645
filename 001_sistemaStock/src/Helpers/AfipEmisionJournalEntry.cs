namespace sistemaStock.Helpers;

/// <summary>
/// Un CAE que ARCA ya autorizó, registrado en la bitácora antes de guardarlo en la base.
/// Fechas en formato yyyyMMdd; <see cref="Origen"/> es "Venta" o "Nota".
/// </summary>
internal sealed record AfipEmisionJournalEntry(
    long Cuit,
    bool Produccion,
    int TipoCbte,
    int PuntoVenta,
    long Numero,
    long Cae,
    string? VtoCae,
    string? FechaCbte,
    decimal Total,
    string? Origen,
    string? Referencia,
    DateTime RegistradoUtc)
{
    /// <summary>
    /// Tipo, punto de venta-número, CAE y referencia, para nombrar el comprobante al operador.
    /// </summary>
    public string DescripcionCorta =>
        $"tipo {TipoCbte} {PuntoVenta:D5}-{Numero:D8} CAE {Cae}"
        + (string.IsNullOrWhiteSpace(Referencia) ? string.Empty : $" ({Origen} {Referencia})");
}
