namespace sistemaStock.Ventanas;

/// <summary>Lo que eligió el usuario en un aviso de la demo.</summary>
internal enum DemoAvisoAccion
{
    Quiero,
    YaTengoClave,
    ComprarOnline,
    ConsultarWhatsApp,
    Ampliar,
}
