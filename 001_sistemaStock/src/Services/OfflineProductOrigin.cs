namespace sistemaStock.Services;

/// <summary>Origen de un producto del espejo: bajado de la Nube o creado sin conexión.</summary>
public enum OfflineProductOrigin
{
    None,
    Unknown,
    FromCloud,
    CreatedOffline
}
