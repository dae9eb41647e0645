using System;
using System.Linq;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper
{
    /// <summary>
    /// Stock targets per product id, together with the revision and owner of a cart
    /// reservation. Targets starts empty rather than null.
    /// </summary>
    public sealed class CartStockReceipt
    {
        public long Revision { get; set; }
        public CartReservationOwnership Owner { get; set; }
        public Dictionary<int, decimal> Targets { get; set; } = new();
    }
    /// <summary>
    /// Updated is the number of rows changed. Blocked reports that the mirror apply did not go
    /// ahead.
    /// </summary>
    public readonly record struct MirrorStockApplyResult(int Updated, bool Blocked);

    /// <summary>
    /// Outcome of releasing a cart's reserved stock; values are pinned explicitly so reordering
    /// members cannot change their codes.
    /// </summary>
    public enum CartReleaseResult : int
    {
        Released = 0,
        AlreadyReleased = 1,
        RequiresReview = 2
    }
}

/// <summary>
/// Fila persistida de un cobro por Point (tabla PointCobros).
/// </summary>
public sealed class PointCheckoutDbRow
{
    public string OriginId { get; set; }
    public string OperationId { get; set; } = "";
    public string Estado { get; set; } = "Prepared";
    public int AttemptSequence { get; set; } = 1;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "ARS";
    public string TerminalId { get; set; }
    public string DraftHash { get; set; }
    public string DraftHashEconomico { get; set; }
    public string? OrderId { get; set; }
    public string? PaymentId { get; set; }
    public string? PaymentNumber { get; set; }
    public string? AuthorizationCode { get; set; }
    public string? StatusDetail { get; set; }
    public long? VentaId { get; set; }
    public string? SaleDraftJson { get; set; }
    public bool AckPending { get; set; }
    public string? CreatedAtUtc { get; set; }
    public string? UpdatedAtUtc { get; set; }
}

/// <summary>
/// Borra el cobro de Point de una operación cuando quedó cerrado (rechazado, cancelado o vencido)
/// sin venta asociada ni confirmación pendiente, para que la operación pueda cobrarse por QR.
/// Devuelve true si se borró.
/// </summary>
public static class PointCheckoutQrDbExtensions
{
    public static async Task<bool> DiscardClosedPointChargeForQrAsync(
        this IDatabaseHelper database,
        string operationId,
        global::System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (string.IsNullOrWhiteSpace(operationId)) return false;

        // The trimmed id is used for both statements so they target the same operation.
        var parameters = new { OperationId = operationId.Trim() };
        // The count and the delete repeat the same filter, so only a row still closed, unsold and
        // unacknowledged at delete time is removed.
        var eliminable = await database.QueryAsync<long>(
            "SELECT COUNT(1) FROM PointCobros WHERE OperationId = @OperationId "
            + "AND Estado IN ('Rejected','Canceled','Expired') AND VentaId IS NULL AND AckPending = 0",
            parameters, cancellationToken, nameof(DiscardClosedPointChargeForQrAsync)).ConfigureAwait(false);
        // No matching closed row means nothing is discarded, so the caller must not take the QR
        // path as freed.
        if (eliminable.FirstOrDefault() == 0L) return false;
        // The result returns true from the earlier count, not from the rows this delete reports,
        // so a concurrent change between the two statements is not reflected.
        await database.ExecuteAsync(
            "DELETE FROM PointCobros WHERE OperationId = @OperationId "
            + "AND Estado IN ('Rejected','Canceled','Expired') AND VentaId IS NULL AND AckPending = 0",
            parameters, cancellationToken, nameof(DiscardClosedPointChargeForQrAsync)).ConfigureAwait(false);
        return true;
    }
}

/// <summary>
/// Marca temporal sobre una instancia de <see cref="Producto"/> mientras dura el ámbito.
/// </summary>
internal static class FamilyParentScope
{
    // El marcado vive sobre la identidad del artículo. No se muta el producto: la tabla asocia
    // por referencia y la marca desaparece al soltar el ámbito.
    private static readonly global::System.Runtime.CompilerServices.ConditionalWeakTable<Producto, object> Marked = new();
    private static readonly object Marker = new();

    /// <summary>
    /// Marca el artículo hasta que se libere el objeto devuelto.
    /// </summary>
    internal static IDisposable Begin(Producto parent)
    {
        // AddOrUpdate lets nested Begin calls on the same instance succeed, but the first Release
        // to be disposed clears the mark for all of them.
        Marked.AddOrUpdate(parent, Marker);
        return new Release(parent);
    }

    /// <summary>
    /// Indica si esta instancia está marcada. La búsqueda es por referencia, no por Equals.
    /// </summary>
    internal static bool IsActive(Producto producto)
    {
        // A null product is never marked, so it returns false instead of reaching the table.
        return producto != null && Marked.TryGetValue(producto, out _);
    }

    private sealed class Release : IDisposable
    {
        private readonly Producto _parent;
        public Release(Producto parent) { _parent = parent; }
        public void Dispose() { Marked.Remove(_parent); }
    }
}
