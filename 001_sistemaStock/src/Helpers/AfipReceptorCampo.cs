namespace sistemaStock.Helpers;

/// <summary>
/// Campo del receptor en el que AFIP detectó el error (resuelto desde <c>Obs[].Id</c>).
/// El diálogo de error usa esto para resaltar en rojo el control que el cajero tiene que
/// corregir antes de reintentar.
/// </summary>
internal enum AfipReceptorCampo
{
    /// <summary>Campo 17 del XML: Condición IVA del receptor (códigos 10140, 10242, 10243, 10244,
    /// 11510).</summary>
    CondicionIva = 0,

    /// <summary>Campo 19 del XML: tipo de documento del receptor (código 10015).</summary>
    TipoDocumento = 1,

    /// <summary>Campo 19 del XML: número de documento del receptor (código 10015).</summary>
    NumeroDocumento = 2,

    /// <summary>Campo 18 del XML: razón social del receptor.</summary>
    RazonSocial = 3,

    /// <summary>Campo 24 del XML: domicilio del receptor.</summary>
    Domicilio = 4,

    /// <summary>Campo 20 del XML: tipo de comprobante (A/B/C).</summary>
    Comprobante = 5,
}
