namespace sistemaStock.Services;

/// <summary>Producto encontrado en Frávega: nombre, marca, precio final, imagen y página.</summary>
public sealed record FravegaLookupResult(string Nombre, string? Marca, decimal? PrecioFinal, string? ImagenUrl, string? ProductUrl);
