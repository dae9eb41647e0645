/*
 * Turns invoice supplier names, barcodes and article lines into catalog matches. MatchAsync
 * streams products from the database into an InvoiceProductCatalogIndex, lets it choose an id and
 * match kind per query, swaps each id for the newest lot of the same product through
 * ChooseLotsAsync, and loads the full rows in batches of 500. MatchCatalog does the same over an
 * in-memory catalog, finding siblings through parent ids and ProductoIdentidad instead of database
 * calls. FindCodeAsync resolves a single barcode, and Classify turns the Tipo strings from the
 * index and FindFuzzy back into a match kind.
 */
using FuzzySharp;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Linq;
using System.Runtime.CompilerServices;

namespace sistemaStock.Services;

internal static class InvoiceProductMatcher
{
    internal static string? NormalizeCode(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : code.Trim();

    internal static InvoiceMatchInfo Classify(string tipo)
    {
        if (string.Equals(tipo, "EAN", StringComparison.Ordinal))
            return new InvoiceMatchInfo(InvoiceMatchKind.Ean, null);
        if (string.Equals(tipo, "exacto", StringComparison.Ordinal))
            return new InvoiceMatchInfo(InvoiceMatchKind.ExactName, null);
        // Parses the "fuzzy(N)" form written by FindFuzzy: for "fuzzy(87)" the span starts at
        // index 6 with length 9 - 7 = 2, giving 87; a null or unrecognized tipo yields None.
        if (tipo != null &&
            tipo.StartsWith("fuzzy(", StringComparison.Ordinal) &&
            tipo.EndsWith(")", StringComparison.Ordinal) &&
            int.TryParse(tipo.AsSpan(6, tipo.Length - 7), out int score))
            return new InvoiceMatchInfo(InvoiceMatchKind.Fuzzy, score);
        return new InvoiceMatchInfo(InvoiceMatchKind.None, null);
    }

    internal static InvoiceSupplierMatch FindSupplier(
        string name,
        IEnumerable<Proveedor> existing)
    {
        string key = InvoiceDuplicateRegistry.NormalizeSupplier(name);
        if (key.Length == 0)
            return new InvoiceSupplierMatch(null, null);

        IReadOnlyCollection<Proveedor> proveedores = existing as
            IReadOnlyCollection<Proveedor> ?? existing.ToArray();
        Proveedor? exact = proveedores.FirstOrDefault(p =>
            InvoiceDuplicateRegistry.NormalizeSupplier(p.Nombre) == key);
        if (exact != null)
            return new InvoiceSupplierMatch(exact, null);

        // Reached only when no name normalizes to the same key; Fuzz.Ratio must reach 80, and on
        // equal scores the stable sort keeps the supplier listed first. The result carries either
        // an exact or a fuzzy supplier, never both.
        Proveedor? fuzzy = proveedores
            .Select(p => new
            {
                Proveedor = p,
                Score = Fuzz.Ratio(key, InvoiceDuplicateRegistry.NormalizeSupplier(p.Nombre))
            })
            .Where(x => x.Score >= 80)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Proveedor)
            .FirstOrDefault();
        return new InvoiceSupplierMatch(null, fuzzy);
    }

    /// <summary>
    /// Resuelve el código de barras de una factura a un solo producto, sin score ni modal de candidatos.
    /// Si todos los lotes del producto comparten código de barras, usa el más reciente
    /// (PrecioLotes.FechaDeAlta; a igual fecha, el Id más alto).
    /// </summary>
    public static async Task<Producto?> FindCodeAsync(
        IDatabaseHelper db,
        string? code,
        CancellationToken token = default)
    {
        string? normalized = NormalizeCode(code);
        if (normalized == null)
            return null;

        int productoId = 0;
        // Only Id and CodigoBarra are streamed, and the loop stops at the first row whose trimmed
        // code equals the requested one, ignoring case.
        await foreach (Producto producto in db.StreamAllProductosAsync(
                           new[] { "p.Id", "p.CodigoBarra" },
                           cancellationToken: token))
        {
            token.ThrowIfCancellationRequested();
            if (!string.Equals(NormalizeCode(producto.CodigoBarra), normalized, StringComparison.OrdinalIgnoreCase))
                continue;
            productoId = producto.Id;
            break;
        }

        if (productoId == 0)
            return null;

        // The first matching row may be an older lot; ChooseLotsAsync can swap in the newest
        // sibling, and the id stays as is when it returns no choice.
        Dictionary<int, int> chosen = await ChooseLotsAsync(db, new[] { productoId }, token);
        productoId = chosen.GetValueOrDefault(productoId, productoId);
        Producto? selected = (await db.GetProductosPorIdsAsync(new[] { productoId }, token)).FirstOrDefault();
        if (selected == null)
            return null;
        // The full row is re-read and its code checked again, so if the chosen lot carries a
        // different barcode the result is null, not the row found first.
        return string.Equals(
                NormalizeCode(selected.CodigoBarra),
                normalized,
                StringComparison.OrdinalIgnoreCase)
            ? selected
            : null;
    }

    public static async Task<IReadOnlyList<InvoiceProductMatch>> MatchAsync(
        IDatabaseHelper db,
        IReadOnlyList<InvoiceProductQuery> queries,
        int threshold,
        CancellationToken token = default)
    {
        if (queries.Count == 0)
            return Array.Empty<InvoiceProductMatch>();

        var index = new InvoiceProductCatalogIndex(queries);
        await foreach (Producto producto in db.StreamAllProductosAsync(
                           new[] { "p.Id", "p.CodigoBarra", "p.Articulo" },
                           cancellationToken: token))
        {
            token.ThrowIfCancellationRequested();
            index.Add(producto.Id, producto.CodigoBarra, producto.Articulo);
        }

        var selected = index.Select(threshold, token);
        // Ids of 0 (no match) are skipped by ChooseLotsAsync, so they have no entry in lots and
        // the lookup below falls back to id 0, which never appears in products.
        Dictionary<int, int> lots = await ChooseLotsAsync(
            db,
            selected.Select(s => s.Id),
            token);
        var products = new Dictionary<int, Producto>();
        foreach (int[] batch in lots.Values.Where(id => id > 0).Distinct().Chunk(500))
        {
            token.ThrowIfCancellationRequested();
            foreach (Producto producto in await db.GetProductosPorIdsAsync(batch, token))
                products[producto.Id] = producto;
        }
        token.ThrowIfCancellationRequested();

        // Output keeps query order; a selected id whose row could not be loaded becomes (null,
        // "ninguno") even if the index matched it by code or name.
        return selected
            .Select(s => products.TryGetValue(lots.GetValueOrDefault(s.Id, s.Id), out Producto? prod)
                ? new InvoiceProductMatch(prod, s.Tipo)
                : new InvoiceProductMatch(null, "ninguno"))
            .ToArray();
    }

    /// <summary>
    /// Picks the lot with the most recent alta date (PrecioLotes.FechaDeAlta over FechaRegistro),
    /// using the highest Id to break ties.
    /// </summary>
    internal static Producto? PickLot(IEnumerable<Producto> lots) =>
        lots.OrderByDescending(p => PrecioLotes.FechaDeAlta(p.FechaRegistro))
            .ThenByDescending(p => p.Id)
            .FirstOrDefault();

    /// <summary>
    /// When more than one producto row belongs to the same product, the code alone does not say
    /// which one the factura means. The siblings of each id are looked up and the newest lot is chosen.
    /// </summary>
    private static async Task<Dictionary<int, int>> ChooseLotsAsync(
        IDatabaseHelper db,
        IEnumerable<int> ids,
        CancellationToken token)
    {
        var chosen = new Dictionary<int, int>();
        var groups = new Dictionary<int, List<int>>();
        foreach (int id in ids.Where(i => i > 0).Distinct())
        {
            token.ThrowIfCancellationRequested();
            chosen[id] = id;
            // One sibling lookup per distinct id; an id with a single row keeps chosen[id] = id
            // and needs no further loading.
            List<int> siblings = await db.GetProductoIdsMismoProductoAsync(id, token);
            if (siblings.Count > 1)
                groups[id] = siblings;
        }

        if (groups.Count == 0)
            return chosen;

        var lots = new Dictionary<int, Producto>();
        foreach (int[] batch in groups.Values.SelectMany(g => g).Distinct().Chunk(500))
        {
            token.ThrowIfCancellationRequested();
            foreach (Producto producto in await db.GetProductosPorIdsAsync(batch, token))
                lots[producto.Id] = producto;
        }

        foreach ((int productoId, List<int> siblings) in groups)
        {
            // Example: id 12 with siblings 12, 30 and 41 maps to whichever loaded row PickLot
            // ranks newest, say 41; siblings missing from the batch load are ignored, and if none
            // loaded, 12 stays.
            Producto? picked = PickLot(siblings.Where(lots.ContainsKey).Select(id => lots[id]));
            if (picked != null)
                chosen[productoId] = picked.Id;
        }
        return chosen;
    }

    internal static IReadOnlyList<InvoiceProductMatch> MatchCatalog(
        IReadOnlyList<Producto> catalog,
        IReadOnlyList<InvoiceProductQuery> queries,
        int threshold,
        CancellationToken token = default)
    {
        var index = new InvoiceProductCatalogIndex(queries);
        foreach (Producto producto in catalog)
            index.Add(producto.Id, producto.CodigoBarra, producto.Articulo);

        // Ids that some row names as its PadreID; such rows are returned as matched and are never
        // sibling candidates.
        HashSet<int> parents = catalog
            .Where(p => p.PadreID.HasValue && p.PadreID.Value > 0)
            .Select(p => p.PadreID!.Value)
            .ToHashSet();

        // A match that is not a parent resolves to the newest lot among the non-parent rows
        // of the same product; a parent, or a row with no siblings, stays as matched.
        bool variants = VariantModeHelper.AreVariantsEnabled();
        // One pass instead of a linear scan of the whole catalog per match.
        Dictionary<int, Producto> byId = catalog
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First());
        Producto? LanzarToParent(Producto matched)
        {
            if (parents.Contains(matched.Id))
                return matched;

            List<Producto> siblings = catalog
                .Where(p => !parents.Contains(p.Id)
                    && ProductoIdentidad.MismoProducto(
                        p.CodigoBarra, p.Talle, p.Color,
                        matched.CodigoBarra, matched.Talle, matched.Color, variants))
                .ToList();
            return siblings.Count > 1 ? PickLot(siblings) ?? matched : matched;
        }

        // A selected id of 0, or one absent from the catalog, gives (null, "ninguno"); otherwise
        // the index's Tipo is kept while the product may be swapped for a newer lot.
        return index.Select(threshold, token)
            .Select(s => byId.TryGetValue(s.Id, out Producto? prod) && s.Id > 0
                ? new InvoiceProductMatch(LanzarToParent(prod), s.Tipo)
                : new InvoiceProductMatch(null, "ninguno"))
            .ToArray();
    }

    /// <summary>
    /// Requires a clear lead: if two names score nearly the same, don't guess.
    /// </summary>
    internal static (int Id, string Tipo) FindFuzzy(
        string article,
        IReadOnlyDictionary<string, int> names,
        int threshold,
        CancellationToken token)
    {
        // Starting below any real score makes the first candidate the best; an empty dictionary
        // leaves best at -1, which is rejected below.
        int best = -1;
        int second = -1;
        int bestId = 0;
        foreach (KeyValuePair<string, int> candidate in names)
        {
            token.ThrowIfCancellationRequested();
            int score = Fuzz.TokenSetRatio(article, candidate.Key);
            // A score equal to best does not replace it but becomes second, so a tie leaves a gap
            // of 0 and is rejected.
            if (score > best)
            {
                second = best;
                best = score;
                bestId = candidate.Value;
            }
            else if (score > second)
            {
                second = score;
            }
        }

        // The bar is at least 80 even when threshold is lower, and the winner must lead the
        // runner-up by 8: best 91 with second 85 gives (0, "ninguno"), while best 91 with second
        // 80 gives (bestId, "fuzzy(91)").
        if (best < Math.Max(80, threshold) || (second >= 0 && best - second < 8))
            return (0, "ninguno");

        return (bestId, $"fuzzy({best})");
    }
}
