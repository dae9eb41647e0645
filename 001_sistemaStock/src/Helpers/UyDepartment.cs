using System.Collections.Generic;

namespace sistemaStock.Helpers;

/// <summary>Departamento de Uruguay con su centroide y sus localidades.</summary>
public sealed record UyDepartment(string Id, string Name, double Latitude, double Longitude, IReadOnlyList<UyLocality> Localities);
