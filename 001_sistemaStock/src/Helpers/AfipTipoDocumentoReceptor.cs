namespace sistemaStock.Helpers;

/// <summary>
/// AFIP codes of the receptor's document types used on fiscal vouchers.
/// </summary>
public static class AfipTipoDocumentoReceptor
{
    public const int Cuit = 80;
    public const int Dni = 96;

    /// <summary>
    /// Names of the document types as printed on the voucher.
    /// </summary>
    public static class Snapshot
    {
        /// <summary>
        /// Printed name of a document type code; an unknown or missing code prints as "DOC.".
        /// </summary>
        public static string ObtenerNombre(int? codigo) =>
            codigo is int c ? AfipReceptorValidacion.NombreTipoDocumento(c) ?? "DOC." : "DOC.";
    }
}
