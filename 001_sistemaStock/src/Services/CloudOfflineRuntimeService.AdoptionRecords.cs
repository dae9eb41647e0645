/*
 * Groups the nested data shapes that the partial CloudOfflineRuntimeService passes between its
 * parts: immutable records for cloud product rows, product adoption, support-cycle results and
 * outbox rows, plus a deconstructor for the stale-stock decision.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;

namespace sistemaStock.Services
{
    public sealed partial class CloudOfflineRuntimeService : BackgroundService
    {
        internal readonly partial record struct StaleStockCopyDecision
        {
            /// <summary>
            /// Callers unpack the decision positionally, so this parameter order is part of the
            /// contract; because neighbouring outputs share types (bool, long), reordering them
            /// would compile yet swap values at call sites.
            /// </summary>
            public void Deconstruct(out bool Applicable, out bool RequiresAttention, out long AgeMinutes, out bool EverRefreshed, out bool DeferredBySale, out long SaleHeldMinutes)
            {
                Applicable = this.Applicable;
                RequiresAttention = this.RequiresAttention;
                AgeMinutes = this.AgeMinutes;
                EverRefreshed = this.EverRefreshed;
                DeferredBySale = this.DeferredBySale;
                SaleHeldMinutes = this.SaleHeldMinutes;
            }
        }

        private sealed record CloudProductRow(
            int Id,
            string OfflineSyncId,
            string Articulo,
            string CodigoBarra,
            int? PadreID,
            string Talle,
            string Color);

        private sealed record ProductAdoptionRecord(
            string Adopted,
            string Own,
            int RemoteId,
            string Pre,
            List<string> Written);

        internal sealed record SupportResolutionCycleResult(
            int Blocked,
            int Resolved,
            bool ReportPublished);

        internal sealed class BlockedReportOperation
        {
            /// <summary>
            /// Only this property may be null; the strings below default to empty.
            /// </summary>
            public string? EntitySyncId { get; init; }
            public DateTime CreatedAtUtc { get; init; }
            public int Attempts { get; init; }
            public string OperationId { get; init; } = string.Empty;
            public string CommandType { get; init; } = string.Empty;
            public string Reason { get; init; } = string.Empty;
        }

        internal sealed record OfflineOutboxRowView(
            string OperationId,
            string CommandType,
            string EntitySyncId,
            DateTime CreatedAtUtc,
            int Attempts,
            string LastError);
    }
}
