namespace sistemaStock.Services;

using System.Net.Http;
using System.Net.Http.Headers;

/// <summary>Tamaño físico de una etiqueta, en milímetros.</summary>
internal readonly record struct LabelSizeChoice(int WidthMm, int HeightMm)
{
    /// <summary>
    /// Display text for the size, e.g. 50 × 30 mm.
    /// </summary>
    public string Display => $"{WidthMm} × {HeightMm} mm";
}

/// <summary>
/// Configuración de la impresora de etiquetas.
/// </summary>
internal sealed record LabelPrinterConfig(
    string PrinterName,
    string MediaMode,
    string ThermalLanguage,
    int Dpi,
    int LabelWidthMm,
    int LabelHeightMm,
    int GapMm);
