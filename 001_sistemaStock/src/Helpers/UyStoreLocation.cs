namespace sistemaStock.Helpers;

/// <summary>Ubicación de una sucursal en Uruguay: departamento, localidad y coordenadas.</summary>
public sealed record UyStoreLocation(string Department, string Locality, double Latitude, double Longitude);
