/*
 * Immutable view data for one group: a key, a title, advice text and its ranked product rows.
 */
namespace sistemaStock.Helpers;

internal sealed record GananciasMapaGrupoVista(
    string Clave,
    string Titulo,
    string Consejo,
    IReadOnlyList<GananciaRankingFila> Productos);
