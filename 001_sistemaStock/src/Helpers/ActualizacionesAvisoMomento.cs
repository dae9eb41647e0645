namespace sistemaStock.Helpers;

/// <summary>El momento que anunció el relevador y en el que se tocó matar la app (hito 1).</summary>
internal enum ActualizacionesAvisoMomento
{
    /// <summary>El relevador está en la red y avisa que pronto va a matar la app.</summary>
    PorVencer = 0,

    /// <summary>El plazo ya pasó y la app sigue viva (el relevador ignoró el anuncio).</summary>
    Vencidas = 1,
}
