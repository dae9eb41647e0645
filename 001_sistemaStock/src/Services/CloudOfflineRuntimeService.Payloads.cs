/*
 * Declares, as part of a background service class, the small record types that pair local row ids
 * with offline sync commands, a mutable outbox row with three string fields, and the result shapes
 * for stock mirror refreshes and stale stock copy decisions.
 */
using Microsoft.Extensions.Hosting;
using sistemaStock.Models;

namespace sistemaStock.Services;

public sealed partial class CloudOfflineRuntimeService : BackgroundService
{
    sealed partial record OfflineSalePayload;
    sealed record OfflineRemitoPayload(long LocalRemitoId);
    sealed record OfflineRemitoVoidPayload(long LocalRemitoId, string? Motivo, int? UsuarioId);
    sealed record OfflineCajaSessionPayload(long LocalSessionId);
    sealed record OfflineCajaMovementPayload(long LocalMovementId);
    sealed record OfflineAfipRequestPayload(long LocalVentaId, AfipFacturaRequest Request);
    sealed record SyncedNotaPendiente(long RemoteNotaId, string NumeroInterno);

    sealed class HistoryOutboxRow
    {
        /// <summary>
        /// All three properties start as empty strings, so a row built without values holds no
        /// nulls.
        /// </summary>
        public string EntitySyncId { get; set; } = "";
        public string Status { get; set; } = "";
        public string CommandType { get; set; } = "";
    }

    internal sealed record MirrorStockRefreshResult(
        int Reviewed,
        int Updated,
        string? SkippedReason,
        long ElapsedMs);

    internal readonly partial record struct StaleStockCopyDecision(
        bool Applicable,
        bool RequiresAttention,
        long AgeMinutes,
        bool EverRefreshed,
        bool DeferredBySale = false,
        long SaleHeldMinutes = -1);
}
