/*
 * Result record for emitting a note: success flag plus optional message.
 */
namespace sistemaStock.Ventanas;

internal readonly record struct EmitirNotaResultado(
    bool Exito,
    string? Mensaje);
