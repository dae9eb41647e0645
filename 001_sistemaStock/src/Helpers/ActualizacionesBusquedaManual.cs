namespace sistemaStock.Helpers;

/// <summary>Las tres maneras de lanzar la búsqueda manual «Buscar actualizaciones» (hito 4).</summary>
internal enum ActualizacionesBusquedaManual
{
    /// <summary>Pedido normal: pregunta como el chequeo automático del arranque.</summary>
    Normal = 0,

    /// <summary>Pedido manual de un botón: informa el motivo si el chequeo está en pausa.</summary>
    InformarPausa = 1,

    /// <summary>
    /// Tras ausentarse de la instalación (hito 7): nunca queda en silencio y avisa siempre que siga
    /// bloqueado de verdad.
    /// </summary>
    InformarSinPermiso = 2,
}
