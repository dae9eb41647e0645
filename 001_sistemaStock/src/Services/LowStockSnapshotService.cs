/*
 * Builds the low-stock view of products. A database read returns low-stock rows together with the
 * other members of their barcode groups, and any parent product whose variants are in the same
 * result is dropped. A Grouper then merges the remaining products into identity groups. Each
 * group's summed quantity is checked against the largest member minimum, or against the threshold
 * when no member has one. ItemAccumulator turns every emitted group into a LowStockItem, which is
 * either buffered and sorted into a full snapshot or streamed into a page collector. Grouper holds
 * per-group totals across Add calls and releases merged groups only in Complete, so Complete must
 * follow the last Add.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>Owns the complete workspace low-stock snapshot and final user ordering.</summary>
public sealed class LowStockSnapshotService
{
    private readonly IDatabaseHelper _dbHelper;

    public LowStockSnapshotService(IDatabaseHelper dbHelper)
    {
        _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
    }

    /// <summary>
    /// Returns every active product at or below the supplied threshold after merging equivalent products.
    /// </summary>
    public async Task<LowStockSnapshot> GetSnapshotAsync(
        int threshold,
        CancellationToken cancellationToken = default,
        LowStockSortOrder sortOrder = LowStockSortOrder.MenorCantidad)
    {
        // Negative thresholds are clamped to zero, so -5 is queried and compared as 0, and the
        // clamped value is what the snapshot reports.
        var normalizedThreshold = Math.Max(0, threshold);
        // The members of each barcode group are requested here, which means the grouper sees
        // every member of an identity group before it decides whether the merged total is low.
        var items = BuildItems(
            await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) =>
                    db.GetProductosBajoStockAsync(
                        normalizedThreshold,
                        includeCodigoGroupMembers: true,
                        ct),
                "LowStockSnapshotService.GetSnapshot",
                cancellationToken),
            normalizedThreshold,
            sortOrder);

        return new LowStockSnapshot(normalizedThreshold, items);
    }

    /// <summary>
    /// Null input becomes an empty list. Parent removal runs on the whole buffered result before
    /// grouping, so a parent is dropped even when its variants come after it. Sorting happens only
    /// after Complete has emitted every group.
    /// </summary>
    private static IReadOnlyList<LowStockItem> BuildItems(
        IEnumerable<Producto>? productosBajoStock,
        int threshold,
        LowStockSortOrder sortOrder)
    {
        var productos = ExcludeParentProductsWithVariants(
            (productosBajoStock ?? Enumerable.Empty<Producto>()).ToList());
        var items = new List<LowStockItem>();
        // Variant mode is read once, so every product in this pass is grouped under the same
        // rules.
        var accumulator = new ItemAccumulator(threshold, VariantModeHelper.AreVariantsEnabled(), items.Add);
        foreach (var producto in productos)
            accumulator.Add(producto);
        // Merged groups are released only here; without this call, every group still held in the
        // grouper would be lost.
        accumulator.Complete();
        return SortItems(items, sortOrder);
    }

    /// <summary>
    /// Streams the full Inicio low-stock result into one exact grouping pipeline, collecting only the requested page.
    /// </summary>
    public Task<InicioDetallePagina> GetInicioPageAsync(int threshold,
        InicioDetalleConsulta query, CancellationToken token = default)
    {
        return CloudOfflineUiFallbackHelper.ExecuteReadAsync(_dbHelper,
            async (db, ct) =>
            {
                var normalizedThreshold = Math.Max(0, threshold);
                var variants = VariantModeHelper.AreVariantsEnabled();
                var page = new InicioDetalleCollector(query);
                // Group continuously in database order instead of buffering the full stock result.
                var accumulator = new ItemAccumulator(normalizedThreshold, variants, item =>
                {
                    // Cancellation is checked for each emitted item because Complete can emit many
                    // groups after the database visit has already returned.
                    ct.ThrowIfCancellationRequested();
                    // The row is passed as a factory, so StockRow runs only when the collector
                    // invokes it.
                    page.Add(
                        InicioDashboardService.StockKey(item),
                        InicioDashboardService.PrioridadStock(item.CantidadTotal, item.UmbralAplicado),
                        () => InicioDashboardService.StockRow(item));
                });
                // accumulator.Add is the per-row callback, so grouping happens while rows are
                // read. Complete must run after the visit so held groups are flushed before
                // page.Complete builds the result.
                await db.VisitProductosBajoStockAsync(normalizedThreshold,
                    includeCodigoGroupMembers: true, accumulator.Add, ct);
                accumulator.Complete();
                return page.Complete();
            },
            "Inicio.StockPagina", token);
    }

    /// <summary>
    /// Merges products using the same identity contract that SQL low-stock filtering uses.
    /// </summary>
    public static List<Producto> MergeLowStockProducts(IEnumerable<Producto> productos, int threshold)
    {
        var merged = new List<Producto>();
        // Reuse the exact grouping rules used by the full workspace snapshot.
        var grouper = new Grouper(Math.Max(0, threshold), VariantModeHelper.AreVariantsEnabled(), group =>
        {
            // A one-member group returns the original product instance rather than a copy.
            if (group.Members == 1)
            {
                merged.Add(group.Display);
                return;
            }
            // Merged groups are cloned from the display product so the source products keep their
            // own Cantidad and StockMinimo. For example, members with 3 and 2 units and minimums 6
            // and null become one clone with Cantidad 5 and StockMinimo 6.
            var aggregate = group.Display.Clone();
            aggregate.Cantidad = group.Quantity;
            aggregate.StockMinimo = group.Minimum;
            merged.Add(aggregate);
        });
        // Null input is treated as empty, and parents with variants in the input are removed
        // before grouping, as in BuildItems.
        foreach (var product in ExcludeParentProductsWithVariants(productos?.ToList() ?? new List<Producto>()))
            grouper.Add(product);
        grouper.Complete();
        return merged;
    }

    /// <summary>
    /// Applies the user-selected final sort metric and stable tie breakers.
    /// </summary>
    public static IReadOnlyList<LowStockItem> SortItems(
        IEnumerable<LowStockItem> items,
        LowStockSortOrder sortOrder,
        IReadOnlyDictionary<string, long>? alertRecencyOrder = null)
    {
        var source = items ?? Enumerable.Empty<LowStockItem>();
        // The default and MenorCantidad sort ascending by quantity. A missing registration date
        // counts as MinValue when sorting newest first and as MaxValue when sorting oldest first,
        // so undated items end up last in both orders.
        IOrderedEnumerable<LowStockItem> ordered = sortOrder switch
        {
            LowStockSortOrder.MayorCantidad => source.OrderByDescending(item => item.CantidadTotal),
            LowStockSortOrder.AltaMasReciente => source.OrderByDescending(item => item.FechaRegistro ?? DateTime.MinValue),
            LowStockSortOrder.AltaMasAntigua => source.OrderBy(item => item.FechaRegistro ?? DateTime.MaxValue),
            LowStockSortOrder.AlertasRecientes => source.OrderByDescending(item => GetAlertRecencyOrder(item, alertRecencyOrder)),
            _ => source.OrderBy(item => item.CantidadTotal)
        };

        // Tie breakers compare Articulo, Marca and CodigoBarra case-insensitively in the current
        // culture. OrderBy is stable, so items equal on every key keep their input order.
        return ordered
            .ThenBy(item => item.Articulo, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Marca, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.CodigoBarra, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns 0 when no map is given or the item's StableKey is absent, so under descending
    /// AlertasRecientes those items sort after every item mapped to a positive value.
    /// </summary>
    private static long GetAlertRecencyOrder(
        LowStockItem item,
        IReadOnlyDictionary<string, long>? alertRecencyOrder)
    {
        return alertRecencyOrder?.TryGetValue(item.StableKey, out var order) == true
            ? order
            : 0;
    }

    /// <summary>
    /// Blank text fields get display placeholders, and all other fields are trimmed. StockMinimo is
    /// rounded to three decimals away from zero, while UmbralAplicado keeps the unrounded minimum:
    /// 2.0005 is shown as 2.001, but the applied limit stays 2.0005. With no minimum, the threshold
    /// is applied. An explicit fechaRegistro wins; otherwise the product's text date is parsed.
    /// </summary>
    private static LowStockItem CreateItem(
        Producto producto,
        string stableKey,
        decimal cantidadTotal,
        int threshold,
        decimal? stockMinimo,
        DateTime? fechaRegistro = null) =>
        new()
        {
            StableKey = stableKey,
            CodigoBarra = string.IsNullOrWhiteSpace(producto.CodigoBarra) ? "N/A" : producto.CodigoBarra.Trim(),
            Articulo = producto.Articulo?.Trim() ?? string.Empty,
            Marca = string.IsNullOrWhiteSpace(producto.Marca) ? "Sin Marca" : producto.Marca.Trim(),
            Atributo1Valor = string.IsNullOrWhiteSpace(producto.Talle) ? null : producto.Talle.Trim(),
            Atributo2Valor = string.IsNullOrWhiteSpace(producto.Color) ? null : producto.Color.Trim(),
            VarianteAtributo1Nombre = producto.VarianteAtributo1Nombre,
            VarianteAtributo2Nombre = producto.VarianteAtributo2Nombre,
            Categoria = string.IsNullOrWhiteSpace(producto.Categoria) ? "Sin Cat." : producto.Categoria.Trim(),
            CantidadTotal = cantidadTotal,
            StockMinimo = stockMinimo.HasValue
                ? Math.Round(stockMinimo.Value, 3, MidpointRounding.AwayFromZero)
                : null,
            UmbralAplicado = stockMinimo ?? threshold,
            VentaPorPeso = producto.VentaPorPeso,
            FechaRegistro = fechaRegistro ?? ParseFechaRegistro(producto.FechaRegistro)
        };

    /// <summary>
    /// Tries the current culture before the invariant culture, so an ambiguous text such as 03/04
    /// is read in the current culture's field order whenever it parses there. Both attempts assume
    /// local time, and blank or unparsable text yields null.
    /// </summary>
    private static DateTime? ParseFechaRegistro(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var localDate))
            return localDate;
        return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var invariantDate)
            ? invariantDate
            : null;
    }

    /// <summary>
    /// Picks the most specific identity available. A positive NumeroSucursal gives
    /// producto-num:3:15 for SucursalId 3 and number 15. Failing that, a positive Id gives
    /// producto-id:3:42. Otherwise the key joins the normalized SucursalId, barcode, Articulo,
    /// Marca, Talle and Color. Numbers use the invariant culture, so keys do not change with
    /// machine settings.
    /// </summary>
    private static string BuildVariantStableKey(Producto producto)
    {
        var numeroSucursal = producto.NumeroSucursal ?? 0;
        if (numeroSucursal > 0)
            return $"producto-num:{producto.SucursalId.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{numeroSucursal.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        if (producto.Id > 0)
            return $"producto-id:{producto.SucursalId.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

        return string.Join("|", "producto-fallback",
            NormalizeKeyPart(producto.SucursalId.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            NormalizeKeyPart(producto.CodigoBarra),
            NormalizeKeyPart(producto.Articulo),
            NormalizeKeyPart(producto.Marca),
            NormalizeKeyPart(producto.Talle),
            NormalizeKeyPart(producto.Color));
    }

    /// <summary>
    /// Blank parts become "-" so empty and missing values give the same key. Trimming and
    /// upper-casing make fallback keys ignore case and surrounding spaces.
    /// </summary>
    private static string NormalizeKeyPart(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "-" : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Drops any product whose Id is the positive PadreID of another product in the same list; for
    /// example, Id 7 is removed when a row with PadreID 7 is present. A parent whose variants are
    /// not in the list stays. When no parent references exist, the same list instance is returned.
    /// </summary>
    private static List<Producto> ExcludeParentProductsWithVariants(List<Producto> productos)
    {
        if (productos == null || productos.Count == 0)
            return new List<Producto>();

        var parentIds = productos
            .Where(producto => producto.PadreID.HasValue && producto.PadreID.Value > 0)
            .Select(producto => producto.PadreID!.Value)
            .ToHashSet();

        if (parentIds.Count == 0)
            return productos;

        return productos
            .Where(producto => !parentIds.Contains(producto.Id))
            .ToList();
    }

    /// <summary>
    /// An identity group after its matching products have been merged.
    /// </summary>
    internal sealed record LowStockGroup(
        string StableKey,
        Producto Display,
        decimal Quantity,
        decimal? Minimum,
        DateTime? Date,
        int Members);

    /// <summary>
    /// Collapses one ordered stock result into precise dynamic identity groups.
    /// </summary>
    internal sealed class Grouper
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Minor Code Smell", "S1104:Fields should not have public accessibility",
            Justification = "Private grouping accumulator consumed only inside this class.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Maintainability", "CA1051:Do not declare visible instance fields",
            Justification = "Small private accumulator; properties would add no contract value.")]
        private sealed class Group
        {
            /// <summary>
            /// First is the first product seen for a key and is the display product in barcode
            /// mode. Oldest and Newest are set only in variant mode and are ordered by Compare.
            /// </summary>
            public Producto First = null!;
            public Producto Oldest = null!;
            public Producto Newest = null!;
            public int Members;
            public decimal Quantity;
            /// <summary>
            /// Minimum holds the largest StockMinimo among members, and Date holds the latest
            /// parsed registration date; each stays null when no member supplies one.
            /// </summary>
            public decimal? Minimum;
            public DateTime? Date;
        }

        private readonly int threshold;
        private readonly bool variants;
        private readonly Action<LowStockGroup> emit;
        /// <summary>
        /// Barcode keys match case-insensitively, so ABC1 and abc1 merge into one group.
        /// </summary>
        private readonly Dictionary<string, Group> groups = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only variant mode uses this list, to keep groups in first-seen order, including groups
        /// whose identity key is null and so never enter the dictionary.
        /// </summary>
        private readonly List<Group> ordered = new();

        public Grouper(int threshold, bool variants, Action<LowStockGroup> emit)
        {
            this.threshold = threshold;
            this.variants = variants;
            this.emit = emit;
        }

        /// <summary>
        /// In barcode mode, a product with a blank barcode cannot be grouped and is emitted at once
        /// as its own item, with no threshold check. Every other product merges with others by its
        /// trimmed barcode.
        /// </summary>
        public void Add(Producto product)
        {
            if (variants)
            {
                AddVariant(product);
                return;
            }
            if (string.IsNullOrWhiteSpace(product.CodigoBarra))
            {
                emit(Single(product));
                return;
            }
            var key = product.CodigoBarra.Trim();
            if (!groups.TryGetValue(key, out var group))
                groups[key] = group = new Group { First = product };
            Accumulate(group, product);
        }

        /// <summary>
        /// The identity key comes from barcode, Talle and Color, and a null key creates a new
        /// one-member group each time. For a matched key, Oldest and Newest are updated by
        /// registration date.
        /// </summary>
        private void AddVariant(Producto product)
        {
            var key = ProductoIdentidad.Clave(product.CodigoBarra, product.Talle,
                product.Color, variantes: true);
            if (key == null || !groups.TryGetValue(key, out var group))
            {
                group = new Group { First = product, Oldest = product, Newest = product };
                ordered.Add(group);
                if (key != null) groups[key] = group;
            }
            else
            {
                if (Compare(product, group.Oldest) < 0) group.Oldest = product;
                if (Compare(product, group.Newest) > 0) group.Newest = product;
            }
            Accumulate(group, product);
        }

        /// <summary>
        /// Quantities are summed, the minimum keeps the largest member value and the date keeps the
        /// latest one. For example, members with 3 and 2 units and minimums 4 and 6 give Quantity 5
        /// and Minimum 6.
        /// </summary>
        private static void Accumulate(Group group, Producto product)
        {
            group.Members++;
            group.Quantity += product.Cantidad;
            if (product.StockMinimo is { } minimum && (group.Minimum == null || minimum > group.Minimum))
                group.Minimum = product.StockMinimo;
            var parsed = ParseFechaRegistro(product.FechaRegistro);
            if (parsed.HasValue && (group.Date == null || parsed > group.Date)) group.Date = parsed;
        }

        /// <summary>
        /// Emits the final groups in first-database-result order.
        /// </summary>
        public void Complete()
        {
            // In variant mode, a one-member group is emitted unchecked through Single. A merged
            // group is emitted only when its sum is at or below Minimum, or at or below the
            // threshold when no member has one. It takes its stable key from the oldest member and
            // its shown fields from the newest.
            if (variants)
            {
                foreach (var group in ordered)
                {
                    if (group.Members == 1)
                        emit(Single(group.Oldest));
                    else if (group.Quantity <= (group.Minimum ?? threshold))
                        emit(new LowStockGroup(BuildVariantStableKey(group.Oldest), group.Newest,
                            group.Quantity, group.Minimum, group.Date, group.Members));
                }
                // Clearing lets the same instance start a new pass, and a second Complete with no
                // new Adds emits nothing.
                ordered.Clear();
                groups.Clear();
                return;
            }
            foreach (var item in groups)
            {
                var group = item.Value;
                // Every barcode group, including a one-member group, uses the same limit. With
                // Quantity 5, no Minimum and threshold 5, the group is emitted because 5 <= 5.
                if (group.Quantity <= (group.Minimum ?? threshold))
                    emit(new LowStockGroup("codigo:" + NormalizeKeyPart(item.Key), group.First,
                        group.Quantity, group.Minimum, group.Date, group.Members));
            }
            groups.Clear();
        }

        /// <summary>
        /// Uses the product's own quantity and minimum. Date stays null, so CreateItem parses the
        /// product's own date instead.
        /// </summary>
        private static LowStockGroup Single(Producto product) =>
            new(BuildVariantStableKey(product), product, product.Cantidad, product.StockMinimo, null, 1);

        /// <summary>
        /// Orders by parsed registration date, treating undated products as later than any dated
        /// one, then by Id, so Oldest and Newest are settled even when dates tie.
        /// </summary>
        private static int Compare(Producto a, Producto b)
        {
            var compared = (ParseFechaRegistro(a.FechaRegistro) ?? DateTime.MaxValue)
                .CompareTo(ParseFechaRegistro(b.FechaRegistro) ?? DateTime.MaxValue);
            return compared == 0 ? a.Id.CompareTo(b.Id) : compared;
        }
    }

    /// <summary>
    /// Adapts grouped products to the canonical <see cref="LowStockItem"/> contract.
    /// </summary>
    private sealed class ItemAccumulator
    {
        private readonly Grouper grouper;

        /// <summary>
        /// Each group is converted as soon as the grouper emits it, so items keep the grouper's
        /// emission order. The same threshold fills UmbralAplicado whenever a group has no minimum.
        /// </summary>
        public ItemAccumulator(int threshold, bool variants, Action<LowStockItem> emit) =>
            grouper = new Grouper(threshold, variants, group => emit(CreateItem(
                group.Display, group.StableKey, group.Quantity, threshold, group.Minimum, group.Date)));

        public void Add(Producto product) => grouper.Add(product);
        public void Complete() => grouper.Complete();
    }
}
