/*
 * Builds the notification section that lists barcodes shared by different products. Rows come from
 * the injected reader and are grouped into conflicts by SharedBarcodeConflicts.Detect. Only the
 * first five groups become visible items, while every group's stable key and the group count are
 * kept, so the section's hidden count covers the rest. Item and summary texts are in Spanish, with
 * numbers formatted for es-AR.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock.Services.Notifications
{
    /// <summary>Aviso del centro de avisos para códigos de barras usados por productos distintos.</summary>
    public sealed class SharedBarcodeNotificationProvider : INotificationProvider
    {
        public const string Id = "mismo-codigo";
        public const int MaxPreviewItems = 5;
        private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

        private readonly Func<CancellationToken, Task<IReadOnlyList<SharedBarcodeRow>>> _reader;
        public SharedBarcodeNotificationProvider(Func<CancellationToken, Task<IReadOnlyList<SharedBarcodeRow>>> reader)
            => _reader = reader ?? throw new ArgumentNullException(nameof(reader));

        public string SectionId => Id;
        public string Title => "Productos distintos con el mismo código";
        public NotificationPriority Priority => NotificationPriority.Media;

        public async Task<NotificationSection> GetSectionAsync(CancellationToken cancellationToken)
        {
            var rows = await _reader(cancellationToken).ConfigureAwait(false);
            IReadOnlyList<SharedBarcodeConflictGroup> groups = SharedBarcodeConflicts.Detect(rows);
            // With 8 groups, 5 items are shown and 8 keys are kept with a total of 8, so
            // HiddenCount is 3 and MoreText reads "Y 3 avisos más".
            return new NotificationSection(Id, Title, Priority,
                groups.Take(MaxPreviewItems).Select(ToItem).ToList(),
                groups.Select(g => g.StableKey).ToList(),
                groups.Count)
            { Summary = BuildSummary(groups.Count), ViewAllLabel = "Abrir Stock", ViewAllTarget = new NotificationTarget(NotificationTargetKind.StockSharedBarcode, null, null, null, null) };
        }

        /// <summary>
        /// The item key is the group's stable key, the title is the code followed by the product
        /// names, and the target carries the group's CodigoClave in its last argument.
        /// </summary>
        internal static NotificationItem ToItem(SharedBarcodeConflictGroup group)
            => new(group.StableKey, group.Codigo + " · " + JoinNames(group), null,
                group.Productos.Count.ToString(Ar) + " productos",
                new NotificationTarget(NotificationTargetKind.StockSharedBarcode, null, null, null, group.CodigoClave));

        internal static string JoinNames(SharedBarcodeConflictGroup group)
        {
            var names = group.Productos.Select(p => p.EsFamilia ? p.Articulo + " (con variantes)" : p.Articulo).ToList();
            // Names are joined with commas and a final "y", so three names A, B and C give "A, B y
            // C", and a single name stands alone.
            return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " y " + names[^1];
        }

        /// <summary>
        /// There is no summary when no groups were found, and the singular wording is used for
        /// exactly one.
        /// </summary>
        private static string? BuildSummary(int count) => count == 0
            ? null
            : (count == 1 ? "1 código" : count.ToString(Ar) + " códigos") + " en uso por productos distintos · revisá cuál conserva el código";
    }
}
