namespace sistemaStock.Services;

/// <summary>
/// Nivel de la ubicación resuelta: dirección, localidad o provincia.
/// </summary>
public enum GeoSource
{
    Address,
    Locality,
    Province
}
