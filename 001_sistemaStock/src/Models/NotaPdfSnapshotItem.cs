/*
 * Immutable line-item record holding description, quantity, unit price and VAT rate.
 */
namespace sistemaStock.Models;

public sealed record NotaPdfSnapshotItem(string Descripcion, decimal Cantidad, decimal PrecioUnitario, decimal AlicuotaIva);
