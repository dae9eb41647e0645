namespace sistemaStock.Helpers;

/// <summary>
/// Campo que hay que completar en Ajustes antes de imprimir un remito. Sin esta revisión, un remito
/// en formato <c>Completo</c> y sin receptor imprimía con el texto <c>DATO OBLIGATORIO…</c>.
/// </summary>
internal enum CampoRemitoFaltante
{
    /// <summary>
    /// Ninguno = 0 means nothing is missing; the other values count up in the order the fields are
    /// checked or shown.
    /// </summary>
    Ninguno = 0,
    Formato,
    Copias,
    Bultos,
    Cliente,
    Domicilio,
    EmailDestinatario,

    /// <summary>«Auto» porque el cliente no trae e-mail cargado; falta en su ficha.</summary>
    EmailDelCliente,
}
