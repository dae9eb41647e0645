/*
 * Immutable value grouping the parsed fields of one asociado entry, with optional Fecha, Cuit and
 * Importe.
 */
using System;

namespace sistemaStock.Ventanas;

internal readonly record struct AsociadoParsed(int Tipo, int PuntoVenta, long Numero, DateTime? Fecha, long? Cuit, decimal? Importe, bool EsPrincipal);
