/*
 * Immutable view data holding one sentence and a flag saying whether it is available.
 */
namespace sistemaStock.Helpers;

internal sealed record GananciasPuenteVista(string Frase, bool Disponible);
