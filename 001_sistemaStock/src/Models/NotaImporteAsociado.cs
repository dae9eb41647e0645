/*
 * Immutable positional record pairing a Tipo, PuntoVenta and Numero with an Importe.
 */
namespace sistemaStock.Models;

/// <summary>
/// EsPrincipal is false when omitted, and equality compares all five values.
/// </summary>
public record NotaImporteAsociado(int Tipo, int PuntoVenta, long Numero, decimal Importe, bool EsPrincipal = false);
