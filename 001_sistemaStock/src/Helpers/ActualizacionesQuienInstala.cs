namespace sistemaStock.Helpers;

/// <summary>
/// A quién se le ofrecen las versiones que se están subiendo (PROTOCOLO-ACTUALIZACIONES.md, hito 7).
/// El ámbito lo deduce la app sola de los canales con que se arma la lista de publicación.
/// </summary>
internal enum ActualizacionesQuienInstala
{
    /// <summary>Todos los comercios (estable y prueba, los automáticos de la casa, etc.).</summary>
    Todos = 0,

    /// <summary>Solo los administradores del comercio.</summary>
    Administradores = 1,
}
