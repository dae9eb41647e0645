namespace sistemaStock.Helpers;

/// <summary>
/// De dónde viene la dirección de actualizaciones que está en uso. Lo reporta
/// <see cref="ActualizacionesClient.CurrentOrigin"/> y lo usa el diagnóstico y el chequeo automático
/// para saber qué puede esperar de cada fuente.
/// </summary>
internal enum ActualizacionesOrigen
{
    /// <summary>Hay una base configurada (interna o de campo) que está respondiendo.</summary>
    Base = 0,

    /// <summary>
    /// No hay base. Se usó la copia local que quedó guardada de las últimas actualizaciones: es el
    /// mismo camino que el chequeo automático prueba primero (<c>CheckSource: LocalCopy</c>).
    /// </summary>
    CopiaLocal = 1,

    /// <summary>
    /// No hay base ni copia local. El chequeo automático consulta la dirección pública
    /// (<c>CheckSource: ProductionDefault</c>), así que el diagnóstico puede llegar a ver un
    /// comercio que el aviso de actualización nunca mostraría.
    /// </summary>
    PorDefecto = 2,
}
