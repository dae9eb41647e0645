/*
 * Immutable value records that hold preformatted text and decimal amounts for display, grouped
 * into a single view record; they hold no logic of their own, and being records they compare by
 * value.
 */
namespace sistemaStock.Helpers
{
    internal sealed record GananciasDescuentoVendedorFila(
        string Nombre,
        decimal Descuentos,
        string SobreGananciaTexto);

    /// <summary>
    /// ProductoId is nullable, so a row can exist without a product id.
    /// </summary>
    internal sealed record GananciasDevueltoFila(
        string Nombre,
        int? ProductoId,
        decimal Monto,
        decimal Unidades) : GananciaFilaConImagen;

    internal sealed record GananciasBajoCostoFila(
        string Nombre,
        int? ProductoId,
        decimal Perdida,
        string CausaTexto) : GananciaFilaConImagen;

    /// <summary>
    /// Pairs text lines with the row lists they accompany; SinFugas is a separate string.
    /// </summary>
    internal sealed record GananciasFugasVista(
        string LineaDescuentos,
        System.Collections.Generic.IReadOnlyList<GananciasDescuentoVendedorFila> PorVendedor,
        string LineaDevoluciones,
        System.Collections.Generic.IReadOnlyList<GananciasDevueltoFila> Devueltos,
        string LineaBajoCosto,
        string LineaCausas,
        System.Collections.Generic.IReadOnlyList<GananciasBajoCostoFila> BajoCosto,
        string SinFugas);

    /// <summary>
    /// Destino is nullable, so an alert may carry no destination.
    /// </summary>
    internal sealed record GananciasAlertaFila(
        string Codigo,
        string Mensaje,
        GananciasAlertaDestino? Destino);
}
