/*
 * Result record: Exito, NotaId, optional Mensaje and NumeroInterno.
 */
namespace sistemaStock.Ventanas;

internal readonly record struct NotaPendienteRegistroResultado(
    bool Exito,
    long NotaId,
    string? Mensaje,
    string? NumeroInterno = null);
