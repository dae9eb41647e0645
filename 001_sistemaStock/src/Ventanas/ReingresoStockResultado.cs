/*
 * Result record: flags Intentado and Exitoso plus an optional Mensaje.
 */
namespace sistemaStock.Ventanas;

internal readonly record struct ReingresoStockResultado(
    bool Intentado,
    bool Exitoso,
    string? Mensaje);
