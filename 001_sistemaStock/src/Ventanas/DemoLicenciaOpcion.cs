namespace sistemaStock.Ventanas;

/// <summary>Opciones del menú de licencia de la demo.</summary>
internal enum DemoLicenciaOpcion
{
    Online,
    ComprarOnline,
    ConsultarWhatsApp,
    Ampliar,
}
