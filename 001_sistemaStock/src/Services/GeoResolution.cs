namespace sistemaStock.Services
{
    /// <summary>
    /// Coordenadas resueltas para un domicilio/localidad, incluida la procedencia de la geocodificación.
    /// </summary>
    public sealed record GeoResolution(double Latitude, double Longitude, GeoSource Source, string NormalizedAddress);
}
