namespace sistemaStock.Services;

using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

/// <summary>
/// Qué <i>diseño</i> tiene cada etiqueta.
///
/// Un diseño es cómo está armada por dentro: qué bloques tiene y en qué orden. Es una noción
/// distinta a la <i>forma</i> de una etiqueta, que es el papel que la contiene (su alto y su
/// ancho).
/// </summary>
public static class BarcodeLabelDesigns
{
    /// <summary>
    /// El diseño que se pide, resuelto: el guardado, o el obligado para la actividad y el
    /// modo de artículos de esta empresa.
    /// </summary>
    public static BarcodeLabelDesign Resolve(string stored, bool isApparelMode, bool variantsEnabled)
    {
        // First throws if the resolved model is not in All, so every value ResolveModelo can
        // return needs an entry here.
        var modelo = BarcodeLabelLayouts.ResolveModelo(stored, isApparelMode, variantsEnabled);
        // The match is on Modelo, not on ValorGuardado. The apparel design has Modelo
        // "Indumentaria" but stores "Colgante".
        return All.First(d => d.Modelo == modelo);
    }

    /// <summary>El diseño de un modelo guardado.</summary>
    public static BarcodeLabelDesign For(string modelo) =>
        Resolve(BarcodeLabelLayouts.NormalizeModelo(modelo), isApparelMode: false, variantsEnabled: true);

    /// <summary>Los diseños disponibles.</summary>
    public static IReadOnlyList<BarcodeLabelDesign> All { get; } = new[]
    {
        new BarcodeLabelDesign(
            "Clasica",
            "Clásica",
            "Precio arriba, código de barras, artículo e impuestos. La etiqueta de góndola de siempre.",
            "Clasica"),
        new BarcodeLabelDesign(
            "PrecioGrande",
            "Precio grande",
            "Artículo arriba y el precio en una banda negra para leerlo de lejos. Ideal para ofertas.",
            "PrecioGrande"),
        new BarcodeLabelDesign(
            "Indumentaria",
            "Colgante",
            "Marca y artículo arriba, recuadro de talle, precio y código de barras. La etiqueta de indumentaria.",
            "Colgante"),
    };
}

public sealed record BarcodeLabelDesign(string Modelo, string Nombre, string Descripcion, string ValorGuardado);
