/*
 * Immutable record holding one code/talle/color print selection with its copies and price list.
 */
namespace sistemaStock.Helpers;

internal record BarcodePrintCacheItem(string Code, string Talle, string Color, bool IsSelected, int Copies, int ListaPrecioId);
