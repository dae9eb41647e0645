/*
 * Records holding a guide step's destination and texts, and section tips.
 */
namespace sistemaStock.Helpers;

internal sealed record GuiaPaso(
    GuiaPasoDestino Destino,
    string Titulo,
    string Texto,
    string Abriendo);

internal sealed record GuiaConsejo(GuiaSeccion Seccion, string Titulo, string Texto);
