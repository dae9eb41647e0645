using System.Globalization;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>Genera la sugerencia de reposición: bajo mínimo + demanda reciente por producto.</summary>
public sealed class ReposicionService
{
    private readonly IDatabaseHelper _dbHelper;
    private readonly LowStockSnapshotService _lowStock;

    public ReposicionService(IDatabaseHelper dbHelper, LowStockSnapshotService? lowStock = null)
    {
        _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
        _lowStock = lowStock ?? new LowStockSnapshotService(dbHelper);
    }

    public async Task<ReposicionReporte> GetReporteAsync(
        int threshold,
        int diasVentas,
        int pedirParaDias,
        CancellationToken cancellationToken = default,
        DateTime? ahora = null)
    {
        // A negative threshold is treated as 0.
        var umbral = Math.Max(0, threshold);

        var snapshot = await _lowStock.GetSnapshotAsync(umbral, cancellationToken, LowStockSortOrder.MenorCantidad);
        // When ahora is not given, the period is computed from the Argentina local time helper, so
        // tests can fix the date by passing it in.
        var (desde, hasta) = ReposicionCalculator.GetPeriodo(ahora ?? ArgentinaTimeHelper.Now, diasVentas);
        var ventas = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(_dbHelper,
            (db, ct) => db.GetProductosVentasNetasAsync(desde, hasta, ct), "ReposicionService.Ventas", cancellationToken);
        var datos = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(_dbHelper,
            (db, ct) => db.GetProductosReposicionDatosAsync(ct), "ReposicionService.Datos", cancellationToken);

        var items = Combinar(snapshot.Items, ventas, VariantModeHelper.AreVariantsEnabled(), diasVentas, pedirParaDias,
            datos, umbral);
        return new ReposicionReporte(umbral, diasVentas, pedirParaDias, desde, hasta, items);
    }

    // --- Combinación pura: fácil de testear sin base de datos ---

    /// <summary>
    /// Un mismo producto físico puede tener varias filas en ventas tras cambios de modo (ej. variantes off→on los
    /// fragmenta). Se agrupa sumando ventas y stock, y se resuelve contra el límite BAJO MÍNIMO con el mismo
    /// criterio del stock crítico (StableKey), no con el dibujo actual de la grilla: así una variante que deja de
    /// tener mínimo propio no "devora" el mínimo de las demás del mismo producto.
    /// </summary>
    internal static IReadOnlyList<ReposicionItem> Combinar(
        IReadOnlyList<LowStockItem> bajoStock,
        IReadOnlyList<ProductoRotacionRow> ventas,
        bool variantes,
        int diasVentas,
        int pedirParaDias,
        IReadOnlyList<ProductoReposicionDatos>? datos = null,
        int? umbral = null)
    {
        var index = new SalesIndex(ventas ?? Array.Empty<ProductoRotacionRow>(), datos, variantes);
        var items = new List<ReposicionItem>();
        var matched = new List<(LowStockItem Low, ProductGroup? Group)>();

        // Primero se resuelven TODOS los pares (low-stock, producto) y cada grupo acumula los low-stock que le
        // corresponden.
        foreach (var low in bajoStock ?? Array.Empty<LowStockItem>())
        {
            // All matches are resolved before any item is built, so group.Lows holds every
            // low-stock row of the group by the time the first item for it is built.
            // MinimoEfectivo and MaxFecha depend on that complete list.
            var group = index.Match(low);
            group?.Lows.Add(low);
            matched.Add((low, group));
        }

        // Después se arman los ítems. Key-first: si varios low-stock colapsan en la misma fila de ventas el
        // producto se reporta UNA vez.
        foreach (var (low, group) in matched)
        {
            if (group is null)
            {
                items.Add(ItemSinVentas(low, diasVentas, pedirParaDias));
            }
            else if (!group.Emitted)
            {
                group.Emitted = true;
                // Only a group with several members and variants enabled uses summed stock and the
                // group minimum. With one member, the low-stock row's own stock and threshold
                // apply.
                if (variantes && group.Members.Count > 1)
                {
                    // El grupo físico es uno solo aunque un paso de modo lo haya partido: el stock SUMA todas sus
                    // filas y el límite es el mínimo efectivo del grupo — el mayor de sus variantes con umbral
                    // propio o, si ninguna lo tiene, el umbral aplicado. Si el grupo no queda listado por el
                    // cálculo, no se reporta.
                    var minimoEfectivo = group.MinimoEfectivo(umbral);
                    var calculo = ReposicionCalculator.Calcular(group.Stock, minimoEfectivo, group.Sold,
                        group.VentaPorPeso, diasVentas, pedirParaDias);
                    if (calculo.Listado)
                    {
                        // The item takes the StableKey and display fields of the first low-stock
                        // row that matched this group. The other low-stock rows of the same group
                        // are folded into it.
                        items.Add(CrearItem(group, low.StableKey, group.Stock, minimoEfectivo,
                            group.TieneMinimoPropio || low.UsaStockMinimoPersonalizado, group.Sold,
                            MaxFecha(group.Lows), calculo, low));
                    }
                }
                else
                {
                    // Un solo renglón (o variantes off): el stock es el del low, nunca el del grupo, que podría
                    // sumar variantes de otros colores con el mismo código.
                    var calculo = ReposicionCalculator.Calcular(low.CantidadTotal, low.UmbralAplicado, group.Sold,
                        low.VentaPorPeso, diasVentas, pedirParaDias);
                    items.Add(CrearItem(group, low.StableKey, low.CantidadTotal, low.UmbralAplicado,
                        low.UsaStockMinimoPersonalizado, group.Sold, low.FechaRegistro, calculo, low));
                }
            }
        }

        // Productos que vendieron y siguen teniendo stock pero no emergen del snapshot bajo mínimo (stock mayor al
        // límite extremo, o configurado por encima).
        foreach (var group in index.Unused())
        {
            // A group with no net sales, or with zero or negative stock, is skipped. Without a
            // low-stock row there is no threshold to justify a suggestion.
            if (group.Sold <= 0m || group.Stock <= 0m)
            {
                continue;
            }
            // A null minimum is passed, so listing depends only on stock against sales for the
            // requested days.
            var calculo = ReposicionCalculator.Calcular(group.Stock, null, group.Sold, group.VentaPorPeso, diasVentas,
                pedirParaDias);
            // Solo se sugiere si el cálculo lo lista.
            if (!calculo.Listado)
            {
                continue;
            }
            items.Add(CrearItem(group, group.Key, group.Stock, null, false, group.Sold, null, calculo, null));
        }

        return items;
    }

    /// <summary>Fecha efectiva más reciente entre las filas bajo mínimo de un grupo consolidado.</summary>
    private static DateTime? MaxFecha(IEnumerable<LowStockItem> lows)
        => lows.Where(l => l.FechaRegistro.HasValue).Select(l => l.FechaRegistro).DefaultIfEmpty().Max();

    private static ReposicionItem ItemSinVentas(LowStockItem low, int diasVentas, int pedirParaDias)
    {
        var calculo = ReposicionCalculator.Calcular(low.CantidadTotal, low.UmbralAplicado, null, low.VentaPorPeso,
            diasVentas, pedirParaDias);
        return new ReposicionItem
        {
            StableKey = low.StableKey,
            CodigoBarra = low.CodigoBarra,
            Articulo = low.Articulo,
            Marca = low.Marca,
            Atributo1Valor = low.Atributo1Valor,
            Atributo2Valor = low.Atributo2Valor,
            Categoria = low.Categoria,
            CantidadTotal = low.CantidadTotal,
            UmbralAplicado = low.UmbralAplicado,
            UsaStockMinimoPersonalizado = low.UsaStockMinimoPersonalizado,
            VentaPorPeso = low.VentaPorPeso,
            FechaRegistro = low.FechaRegistro,
            VentasNetas = null,
            Calculo = calculo
        };
    }

    private static ReposicionItem CrearItem(
        ProductGroup group,
        string stableKey,
        decimal stock,
        decimal? minimo,
        bool minimoPropio,
        decimal vendidas,
        DateTime? fechaRegistro,
        ReposicionCalculo calculo,
        LowStockItem? low)
    {
        // Identidad visual (código, artículo, marca, atributos): la del bajo-mínimo cuando lo hay — es lo que muestra
        // la grilla de Stock —; la de la primera fila del grupo si el producto solo emerge por ventas.
        var first = group.First;
        return new ReposicionItem
        {
            StableKey = stableKey,
            CodigoBarra = low?.CodigoBarra ?? (string.IsNullOrWhiteSpace(first.CodigoBarra) ? "N/A" : first.CodigoBarra.Trim()),
            Articulo = low?.Articulo ?? first.Articulo?.Trim() ?? string.Empty,
            Marca = low?.Marca ?? (string.IsNullOrWhiteSpace(first.Marca) ? "Sin Marca" : first.Marca.Trim()),
            Atributo1Valor = low != null ? low.Atributo1Valor : NullIfBlank(first.Atributo1Valor),
            Atributo2Valor = low != null ? low.Atributo2Valor : NullIfBlank(first.Atributo2Valor),
            Categoria = low?.Categoria ?? (string.IsNullOrWhiteSpace(first.Categoria) ? "Sin Cat." : first.Categoria.Trim()),
            // Proveedor principal del grupo (de la fila más antigua); imagen: la primera con path o URL.
            Proveedor = group.Proveedor,
            CantidadTotal = stock,
            UmbralAplicado = minimo,
            UsaStockMinimoPersonalizado = minimoPropio,
            VentaPorPeso = low?.VentaPorPeso ?? group.VentaPorPeso,
            FechaRegistro = fechaRegistro,
            VentasNetas = vendidas,
            ImagenUrl = group.ImagenUrl,
            ImagenPath = group.ImagenPath,
            CostoUnitario = group.CostoUnitario,
            Calculo = calculo
        };
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Fila de ventas + datos enriquecidos del mismo producto (las dos listas conviven en memoria).</summary>
    private sealed class ProductRow
    {
        public ProductoRotacionRow Venta = null!;
        public ProductoReposicionDatos? Datos;
        /// <summary>
        /// The stock from the replenishment data takes precedence, and the sales row is used only
        /// when that data is missing. Mixing the two sources in one group is possible.
        /// </summary>
        public decimal Stock => Datos?.Stock ?? Venta.Stock;
    }

    /// <summary>
    /// Producto físico (fila-vista). Sus miembros son las filas de ventas que cayeron en el mismo grupo — varias por
    /// un quiebre de modo, o una sola en el día a día.
    /// </summary>
    private sealed class ProductGroup
    {
        public string Key = string.Empty;
        public bool Used;
        /// <summary>Ya se armó su ítem de reposición: evita duplicar cuando varios low-stock colapsan en la misma fila.</summary>
        public bool Emitted;
        public decimal Stock;
        public decimal Sold;
        public string? ImagenUrl;
        public string? ImagenPath;
        public readonly List<ProductRow> Members = new();
        public readonly List<LowStockItem> Lows = new();

        public ProductoRotacionRow First => Members[0].Venta;
        public bool VentaPorPeso => Members.Any(m => m.Venta.VentaPorPeso);
        public bool TieneMinimoPropio => Members.Any(m => m.Datos?.StockMinimo != null);

        public void Add(ProductRow row)
        {
            Members.Add(row);
            Stock += row.Stock;
            Sold += row.Venta.UnidadesVendidas;
            // The image is taken from the first member that has a URL or a path, and both values
            // come from that same row, so a URL and a path from different rows are never paired.
            if (string.IsNullOrWhiteSpace(ImagenUrl) && string.IsNullOrWhiteSpace(ImagenPath))
            {
                ImagenUrl = string.IsNullOrWhiteSpace(row.Venta.ImagenUrl) ? null : row.Venta.ImagenUrl;
                ImagenPath = string.IsNullOrWhiteSpace(row.Venta.ImagenPath) ? null : row.Venta.ImagenPath;
            }
        }

        /// <summary>
        /// Mínimo que se aplica a las filas de este producto consolidado: el MAYOR entre las variantes con mínimo
        /// propio (o, si no hay, entre los bajo-mínimo del grupo). Si ninguna tiene, el umbral dado o el aplicado
        /// al primer bajo-mínimo.
        /// </summary>
        public decimal? MinimoEfectivo(int? umbral)
        {
            var propios = Members
                .Where(m => m.Datos?.StockMinimo != null)
                .Select(m => m.Datos!.StockMinimo!.Value)
                .ToList();
            if (propios.Count == 0)
            {
                // Variant minimums from the data take priority. The thresholds carried by the
                // low-stock rows are used only if no member has one.
                propios = Lows.Where(l => l.StockMinimo != null).Select(l => l.StockMinimo!.Value).ToList();
            }

            if (propios.Count > 0)
            {
                // With minimums 2.5 and 4.0005 the result is 4.001: the largest is taken and
                // rounded to 3 decimals, with halves rounded away from zero.
                return Math.Round(propios.Max(), 3, MidpointRounding.AwayFromZero);
            }

            // The umbral passed in overrides the first low-stock threshold. When neither exists
            // the result is null.
            return umbral.HasValue ? umbral.Value : Lows.Count > 0 ? Lows[0].UmbralAplicado : null;
        }

        /// <summary>Miembros en orden estable de antigüedad, nunca el orden de la base.</summary>
        private IEnumerable<ProductRow> PorAntiguedad() => Members
            .OrderBy(m => m.Datos?.FechaRegistro ?? DateTime.MaxValue)
            .ThenBy(m => m.Venta.Id);

        /// <summary>Proveedor principal del grupo: el primero no vacío entre sus miembros, de la fila más antigua.</summary>
        public string Proveedor
        {
            get
            {
                var proveedores = PorAntiguedad()
                    .Select(m => m.Datos?.Proveedor)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .ToList();
                return proveedores.Count > 0 ? proveedores[0]!.Trim() : string.Empty;
            }
        }

        /// <summary>Último costo unitario con el que figura el producto: el más reciente entre sus miembros.</summary>
        public decimal? CostoUnitario
        {
            get
            {
                // Zero and negative prices are ignored. If no member has a positive price, the
                // cost is null.
                var conPrecio = Members.Where(m => m.Venta.PrecioUnitario > 0m).ToList();
                if (conPrecio.Count == 0)
                {
                    return null;
                }

                // Sin fecha de registro queda el mayor precio registrado entre ellos.
                var conFecha = conPrecio.Where(m => m.Datos?.FechaRegistro != null).ToList();
                if (conFecha.Count == 0)
                {
                    return conPrecio.Max(m => m.Venta.PrecioUnitario);
                }

                var ultima = conFecha.Max(m => m.Datos!.FechaRegistro!.Value);
                // Several members may share the latest date. The highest price among them is used.
                return conFecha.Where(m => m.Datos!.FechaRegistro!.Value == ultima).Max(m => m.Venta.PrecioUnitario);
            }
        }
    }

    private sealed class SalesIndex
    {
        private readonly Dictionary<string, ProductGroup> byKey = new(StringComparer.Ordinal);
        private readonly Dictionary<int, ProductGroup> byId = new();
        private readonly Dictionary<(int SucursalId, long Numero), int> idByNumero = new();
        private readonly Dictionary<string, List<ProductGroup>> byIdentity = new(StringComparer.Ordinal);
        private readonly List<ProductGroup> all = new();

        public SalesIndex(
            IEnumerable<ProductoRotacionRow> rows,
            IReadOnlyList<ProductoReposicionDatos>? datos,
            bool variants)
        {
            var datosPorId = new Dictionary<int, ProductoReposicionDatos>();
            foreach (var d in datos ?? Array.Empty<ProductoReposicionDatos>())
            {
                // If the same Id appears more than once, the last row wins.
                datosPorId[d.Id] = d;
                if (d.NumeroSucursal is > 0)
                {
                    // Only positive branch numbers are indexed, so a zero or null NumeroSucursal
                    // can never resolve a "producto-num:" key. If the pair repeats, the last row
                    // wins.
                    idByNumero[(d.SucursalId, d.NumeroSucursal.Value)] = d.Id;
                }
            }

            foreach (var row in rows)
            {
                var merged = new ProductRow { Venta = row, Datos = datosPorId.TryGetValue(row.Id, out var d) ? d : null };
                var key = GrupoClave(row, variants);
                ProductGroup group;
                // A null key means the row cannot be grouped by code. It gets its own group keyed
                // "repo-id:<Id>", which is never added to byKey and so can only be reached through
                // byId or identity.
                if (key != null && byKey.TryGetValue(key, out var existing))
                {
                    group = existing;
                }
                else
                {
                    group = new ProductGroup { Key = key ?? ("repo-id:" + row.Id.ToString(CultureInfo.InvariantCulture)) };
                    if (key != null)
                    {
                        byKey[key] = group;
                    }
                    all.Add(group);
                }

                group.Add(merged);
                // Every sales row id points to its group, so a "producto-id:" key for any member
                // of a merged group finds the whole group.
                byId[row.Id] = group;
                var identity = Identity(row.CodigoBarra, row.Articulo, row.Marca, row.Atributo1Valor, row.Atributo2Valor);
                if (!byIdentity.TryGetValue(identity, out var identityGroups))
                {
                    byIdentity[identity] = identityGroups = new List<ProductGroup>();
                }
                // The same group can be added under one identity several times, once per member.
                // The Contains check keeps the candidate count in Match at one group, not one per
                // row.
                if (!identityGroups.Contains(group)) identityGroups.Add(group);
            }
        }

        /// <summary>
        /// Clave de grupo de una fila de ventas, la misma que genera el bajo-mínimo, así que el cruce es key-first.
        /// </summary>
        internal static string? GrupoClave(ProductoRotacionRow row, bool variants)
            => ProductoIdentidad.Clave(row.CodigoBarra, row.Atributo1Valor, row.Atributo2Valor, variants);

        /// <summary>
        /// Grupo de ventas que corresponde a un low-stock. Primero key-first (misma clave que el umbral aplicado,
        /// propagada por StableKey). Si la fila low-stock no trae StableKey útil, usa la identidad por campos como
        /// red de seguridad, pero solo si la combinación identifica un único grupo todavía no usado.
        /// </summary>
        public ProductGroup? Match(LowStockItem low)
        {
            ProductGroup? group = null;
            var stableKey = low.StableKey ?? string.Empty;
            if (stableKey.StartsWith("codigo:", StringComparison.Ordinal))
            {
                // A "codigo:" key is looked up by the normalized barcode of the low-stock row, not
                // by the text after the prefix, so it matches only if the sales rows were keyed
                // with the same normalization and the same variant mode.
                byKey.TryGetValue("codigo:" + ProductoIdentidad.Normalizar(low.CodigoBarra), out group);
            }
            else if (stableKey.StartsWith("producto-id:", StringComparison.Ordinal))
            {
                // The id is taken after the last colon, so "producto-id:42" resolves to 42. Text
                // that does not parse leaves group null.
                if (int.TryParse(stableKey[(stableKey.LastIndexOf(':') + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                {
                    byId.TryGetValue(id, out group);
                }
            }
            else if (stableKey.StartsWith("producto-num:", StringComparison.Ordinal))
            {
                // Las ventas guardan el id del producto, no el número de sucursal, así que se cruza por el padrón de
                // datos de reposición.
                var parts = stableKey.Split(':');
                // The key must have exactly three parts, "producto-num:<sucursal>:<numero>". Any
                // other shape, or a pair missing from the replenishment data, leaves the row
                // unmatched.
                if (parts.Length == 3
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sucursal)
                    && long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero)
                    && idByNumero.TryGetValue((sucursal, numero), out var prodId))
                {
                    byId.TryGetValue(prodId, out group);
                }
            }

            // The field-based fallback runs only for keys that are neither "codigo:" nor
            // "producto-id:". A miss on those two prefixes stays a miss and the row is reported
            // without sales, so a precise key is never rebound to a group matched only by name.
            if (group is null && !stableKey.StartsWith("codigo:", StringComparison.Ordinal) && !stableKey.StartsWith("producto-id:", StringComparison.Ordinal))
            {
                var identity = Identity(
                    string.Equals(low.CodigoBarra, "N/A", StringComparison.Ordinal) ? null : low.CodigoBarra,
                    low.Articulo,
                    string.Equals(low.Marca, "Sin Marca", StringComparison.OrdinalIgnoreCase) ? null : low.Marca,
                    low.Atributo1Valor,
                    low.Atributo2Valor);
                if (byIdentity.TryGetValue(identity, out var identityGroups))
                {
                    // Only unclaimed groups count, and only a single candidate is accepted. With
                    // two groups sharing the same fields the match is ambiguous and no sales are
                    // attached.
                    var candidates = identityGroups.Where(g => !g.Used).ToList();
                    if (candidates.Count == 1) group = candidates[0];
                }
            }

            // Marking the group as used keeps it out of Unused(), so a product already reported
            // through its low-stock row is not suggested a second time as a sales-only item.
            if (group != null) group.Used = true;
            return group;
        }

        /// <summary>Grupos que ningún low-stock reclamó.</summary>
        public IEnumerable<ProductGroup> Unused() => all.Where(g => !g.Used);

        private static string Identity(string? code, string? article, string? brand, string? a1, string? a2)
            => string.Join("\u001F",
                new[] { code, article, brand, a1, a2 }.Select(ProductoIdentidad.Normalizar));
    }
}
