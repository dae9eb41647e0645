namespace sistemaStock.Helpers;

/// <summary>Los dos modos conocidos en que el servidor rechaza el sello de la demo.</summary>
internal enum DemoClaveFalla
{
    /// <summary>Servidor alcanzado pero negador.</summary>
    Rechazada = 0,

    /// <summary>Sin respuesta del servidor.</summary>
    SinRespuesta = 1,
}
