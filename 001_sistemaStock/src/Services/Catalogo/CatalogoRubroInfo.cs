using System;
using System.Collections.Generic;

namespace sistemaStock.Services.Catalogo;

/// <summary>
/// Par clave/nombre + fuente del catálogo de un rubro. POCO puro, sin UI ni red.
/// </summary>
public sealed record CatalogoRubroInfo(string Clave, string Nombre, Uri BaseUri)
{
    /// <summary>Rubros habilitados; para habilitar más se agregan acá.</summary>
    public static IReadOnlyList<CatalogoRubroInfo> Disponibles { get; } = new CatalogoRubroInfo[]
    {
        new("verduleria", "Verdulería", new Uri("https://tienda-catalogos.example/catalogos/verduleria/v1/")),
    };

    /// <summary>
    /// Uri(base, relative) replaces the last segment unless BaseUri ends in '/', so every base here
    /// keeps its trailing slash to stay inside the version folder.
    /// </summary>
    public Uri ManifestUri => new(BaseUri, "manifest.json");
}
