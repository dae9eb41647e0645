/*
 * Immutable records carry per-period sales, cost and profit figures with preformatted texts, plus
 * trend chips; an abstract base record adds image fields that stay settable.
 */
namespace sistemaStock.Helpers;

internal sealed record GananciasChip(string Texto, GananciasTendencia Tendencia);

internal sealed record GananciasMetricaChips(GananciasChip Anterior, GananciasChip AnioAnterior);

internal sealed record GananciaPeriodoFila(
    string Etiqueta,
    DateTime Desde,
    DateTime Hasta,
    decimal Ventas,
    decimal Costo,
    decimal Ganancia,
    string MargenTexto,
    decimal SinCosto,
    string SinCostoTexto)
{
    /// <summary>
    /// True only for strictly negative profit; zero counts as non-negative.
    /// </summary>
    public bool GananciaNegativa => Ganancia < 0m;
}

internal abstract record GananciaFilaConImagen
{
    public string? ImagenUrl { get; set; }

    public string? ImagenPath { get; set; }
}
