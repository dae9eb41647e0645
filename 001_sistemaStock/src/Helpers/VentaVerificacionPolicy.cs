using System;

namespace sistemaStock.Helpers;

/// <summary>
/// Plazos de la verificación de una venta tras un corte al guardarla.
/// </summary>
internal static class VentaVerificacionPolicy
{
    /// <summary>Pausa entre una consulta a la base y la siguiente.</summary>
    public static readonly TimeSpan EsperaEntreIntentos = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Tiempo desde el corte que tiene que pasar, con la base respondiendo que la venta no está, para
    /// darla por no registrada (el servidor pudo estar terminando de guardarla).
    /// </summary>
    public static readonly TimeSpan EsperaMinimaParaDarlaPorNoRegistrada = TimeSpan.FromSeconds(30);
}
