/*
 * Data-transfer shapes for exchanges with the web API: a review item that pairs a local and a
 * remote product snapshot with its candidates and allowed actions, plus the store connection
 * status, sync log entries and a sync run summary. Almost everything is a plain property bag. The
 * only logic is in two read-only properties that build display text, Title on the review item and
 * SummaryText on a snapshot. The list properties start as empty lists rather than null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace sistemaStock.Models
{
    /// <summary>
    /// Modelo de entrada de datos desde la Web (API) para la lista de revisiones.
    /// </summary>
    public class TiendaNubeReviewItemDto
    {
        public long Id { get; set; }
        public string Status { get; set; }
        public string? SourceDirection { get; set; }
        public string? ReasonCode { get; set; }
        public int? LocalRootId { get; set; }
        public long? RemoteProductId { get; set; }
        public string? LastError { get; set; }
        public DateTime? CreatedAtUtc { get; set; }
        public DateTime? UpdatedAtUtc { get; set; }
        public DateTime? ResolvedAtUtc { get; set; }
        public TiendaNubeReviewSubjectDto? LocalSnapshot { get; set; }
        public TiendaNubeReviewSubjectDto? RemoteSnapshot { get; set; }
        /// <summary>
        /// Candidates and AllowedActions start as empty lists, so an item built with the default
        /// constructor can be iterated without a null check.
        /// </summary>
        public List<TiendaNubeReviewCandidateDto> Candidates { get; set; } = new();
        public List<string> AllowedActions { get; set; } = new();

        // Propiedad auxiliar para el título
        public string Title
        {
            get
            {
                // A null, empty or whitespace ReasonCode shows as "review_required". The name
                // prefers the local snapshot, then the remote one, then "Revisión #Id". The ??
                // operator skips only nulls, so a local snapshot whose Name is an empty string
                // gives an empty name instead of falling through. For example, Id 7, no
                // ReasonCode, no local snapshot and remote Name "Remera" gives "#7 - Remera
                // (review_required)".
                var reason = string.IsNullOrWhiteSpace(ReasonCode) ? "review_required" : ReasonCode;
                var name = LocalSnapshot?.Name ?? RemoteSnapshot?.Name ?? $"Revisión #{Id}";
                return $"#{Id} - {name} ({reason})";
            }
        }
    }

    /// <summary>
    /// One side, local or remote, of a product under review; the review item holds it as
    /// LocalSnapshot and RemoteSnapshot.
    /// </summary>
    public class TiendaNubeReviewSubjectDto
    {
        public int? LocalRootId { get; set; }
        public long? RemoteProductId { get; set; }
        public string? Name { get; set; }
        public string? Brand { get; set; }
        public string? Category { get; set; }
        public bool HasVariants { get; set; }
        public int VariantCount { get; set; }
        public decimal? TotalStock { get; set; }
        public string? StockSummary { get; set; }
        public string? CostSummary { get; set; }
        public string? PriceSummary { get; set; }

        public string SummaryText
        {
            get
            {
                // Name, Brand and Category fall back when blank. The three summary strings use ??
                // instead, so an empty string prints empty rather than "-". TotalStock uses N2 in
                // the current culture, so 1234.5 shows as "1,234.50" under en-US. The variant
                // count is printed only when HasVariants is true.
                var nombre = string.IsNullOrWhiteSpace(Name) ? "(sin nombre)" : Name;
                var marca = string.IsNullOrWhiteSpace(Brand) ? "-" : Brand;
                var categoria = string.IsNullOrWhiteSpace(Category) ? "-" : Category;
                var stockTotal = TotalStock.HasValue ? TotalStock.Value.ToString("N2", CultureInfo.CurrentCulture) : "-";
                var variantInfo = HasVariants ? $"{VariantCount} variante(s)" : "sin variantes";

                return $"Nombre: {nombre}\n" +
                       $"Marca: {marca}\n" +
                       $"Categoría: {categoria}\n" +
                       $"Variantes: {variantInfo}\n" +
                       $"Stock total: {stockTotal}\n" +
                       $"Stock: {StockSummary ?? "-"}\n" +
                       $"Costo: {CostSummary ?? "-"}\n" +
                       $"Precios: {PriceSummary ?? "-"}";
            }
        }
    }

    /// <summary>
    /// These defaults apply when nothing assigns the property: price list ids 1 and 1, promotional
    /// list 0, and SyncImages and SyncCategories on.
    /// </summary>
    public class TiendaNubeStatusDto
    {
        public bool IsAvailable { get; set; }
        public bool IsConnected { get; set; }
        public long? StoreId { get; set; }
        public string? StoreName { get; set; }
        public DateTime? CreatedAtUtc { get; set; }
        public string Status { get; set; } = string.Empty;
        public bool InitialSyncCompleted { get; set; }
        public string? LastInitialSyncMode { get; set; }
        public int PriceListId { get; set; } = 1;
        public int ImportNormalPriceListId { get; set; } = 1;
        public int ImportPromotionalPriceListId { get; set; }
        public bool VariantSupportEnabled { get; set; }
        public bool ModoIndumentariaEnabled { get; set; }
        public bool SyncImages { get; set; } = true;
        public bool SyncCategories { get; set; } = true;
        public DateTime? LastFullSyncAtUtc { get; set; }
        public DateTime? LastSyncAtUtc { get; set; }
        public int PendingCount { get; set; }
        public int ErrorCount { get; set; }
        public int ReviewPendingCount { get; set; }
        public int LocalProductCount { get; set; }
        /// <summary>
        /// Unlike LocalProductCount, this is nullable, so "not known" stays distinct from zero.
        /// </summary>
        public int? RemoteProductCount { get; set; }
        public bool RemoteHasVariants { get; set; }
        public string? LastError { get; set; }
        public List<TiendaNubeSyncLogDto> RecentLogs { get; set; } = new();
    }

    public class TiendaNubeSyncLogDto
    {
        public string ActionType { get; set; } = string.Empty;
        public string Result { get; set; } = string.Empty;
        public string? Message { get; set; }
        public DateTime? CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// Per-run counters, together with pending, error and review totals under the same names used
    /// in the status model.
    /// </summary>
    public class TiendaNubeSyncSummaryDto
    {
        public string? Mode { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int ReviewRequired { get; set; }
        public int Errors { get; set; }
        public int ContinuesInBackground { get; set; }
        public int Total { get; set; }
        public int PendingCount { get; set; }
        public int ErrorCount { get; set; }
        public int ReviewPendingCount { get; set; }
        public List<TiendaNubeSyncLogDto> RecentLogs { get; set; } = new();
    }
}
