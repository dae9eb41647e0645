namespace sistemaStock.Ventanas;

/// <summary>Qué conexión intenta recuperar la ventana de reconexión.</summary>
public enum ModoReconexionVentana
{
    Host,
    Cliente,
    Nube
}
