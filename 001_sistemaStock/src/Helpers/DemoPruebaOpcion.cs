namespace sistemaStock.Helpers;

/// <summary>Las opciones del menú flotante de &quot;Modo Prueba&quot;, en orden de arriba abajo.</summary>
internal enum DemoPruebaOpcion
{
    /// <summary>
    /// The numbers follow the menu from top to bottom, so a new option changes the order the menu
    /// shows.
    /// </summary>
    VerBienvenida = 0,
    OfrecerEjemplos = 1,
    BarraCincoDias = 2,
    BarraUltimoDia = 3,
    AvisoTresDias = 4,
    AvisoUnDia = 5,
    AvisoUnaHora = 6,
    VerCierre = 7,
    VerPantallaFinal = 8,
    VerRecorrido = 9,
    ActualizacionesPorVencer = 10,
    ActualizacionesVencidas = 11,
    ActualizacionesLinea = 12,
    Salir = 13,
}
