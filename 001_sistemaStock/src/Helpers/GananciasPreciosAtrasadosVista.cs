/*
 * Immutable view data: product rows with sale price, cost, today's and the period's margin text
 * and a reason, plus headline and help text.
 */
namespace sistemaStock.Helpers;

internal sealed record GananciasPrecioAtrasadoFila(
    int ProductoId,
    string Nombre,
    decimal PrecioVenta,
    decimal Costo,
    string MargenHoyTexto,
    string MargenPeriodoTexto,
    string Motivo) : GananciaFilaConImagen;

internal sealed record GananciasPreciosAtrasadosVista(
    string Frase,
    string Ayuda,
    IReadOnlyList<GananciasPrecioAtrasadoFila> Filas);
