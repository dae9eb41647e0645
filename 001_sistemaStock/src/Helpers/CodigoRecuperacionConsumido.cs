/*
 * Immutable value record holding a code id, a user id and the EntradaLocalQuitada string.
 */
namespace sistemaStock.Helpers;
public sealed record CodigoRecuperacionConsumido(int CodigoId, int UserId, string EntradaLocalQuitada);
