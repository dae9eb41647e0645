namespace sistemaStock.Ventanas;

/// <summary>Estado del puerto del servidor de la Nube.</summary>
public enum PuertoNube
{
    Conecta,
    Rechazado,
    SinRespuesta
}
