namespace sistemaStock.Helpers
{
    /// <summary>Datos fijos del receptor (DNI / CUIT) para persistir en un pendiente.</summary>
    public sealed record AfipReceptorDatos(
        int TipoDocumento,
        long NumeroDocumento,
        string RazonSocial,
        int CondicionIva,
        string Domicilio);
}
