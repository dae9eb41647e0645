using System.Collections.Generic;

namespace sistemaStock.Services.Catalogo;

/// <summary>Resultado de confirmar la carga del catálogo: contadores para el
/// operador, errores y la ruta de un respaldo.</summary>
public sealed record CatalogoCargaResultado(
    int Agregados,
    int YaCargados,
    int SinFoto,
    int SinPrecio,
    bool Cancelado,
    IReadOnlyList<string> Errores,
    string? RespaldoPath);
