namespace sistemaStock.Helpers;

/// <summary>Localidad de Uruguay con su posición.</summary>
public sealed record UyLocality(string Name, double Latitude, double Longitude);
