/*
 * Indexes catalog rows against a fixed set of invoice queries, then picks one candidate per query.
 * The constructor notes which codes are requested and whether any names are needed, Add takes each
 * catalog row once, and Select runs after all rows are added, returning an array aligned with the
 * queries by position.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

internal sealed class InvoiceProductCatalogIndex
{
    private readonly IReadOnlyList<InvoiceProductQuery> _queries;
    private readonly HashSet<string> _requestedCodes;
    private readonly bool _needsNames;
    private readonly Dictionary<string, int> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _names = new(StringComparer.OrdinalIgnoreCase);

    internal InvoiceProductCatalogIndex(IReadOnlyList<InvoiceProductQuery> queries)
    {
        _queries = queries;
        _requestedCodes = queries
            .Select(q => InvoiceProductMatcher.NormalizeCode(q.Codigo))
            .Where(c => c != null)
            .Select(c => c!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _needsNames = queries.Any(q => !string.IsNullOrWhiteSpace(q.Articulo));
    }

    internal void Add(int id, string? codigoBarra, string? articulo)
    {
        string? normalizedCode = InvoiceProductMatcher.NormalizeCode(codigoBarra);
        // Only codes some query asked for are stored, and TryAdd keeps the first row seen for a
        // code or name, ignoring later duplicates.
        if (normalizedCode is not null && _requestedCodes.Contains(normalizedCode))
            _codes.TryAdd(normalizedCode, id);

        if (_needsNames && !string.IsNullOrWhiteSpace(articulo))
            _names.TryAdd(articulo, id);
    }

    internal (int Id, string Tipo)[] Select(int threshold, CancellationToken token)
    {
        var selected = new (int Id, string Tipo)[_queries.Count];
        for (int i = 0; i < _queries.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            InvoiceProductQuery query = _queries[i];
            string? normalizedCode = InvoiceProductMatcher.NormalizeCode(query.Codigo);
            // Preference order is barcode ("EAN"), case-insensitive exact name ("exacto"), fuzzy
            // name, else (0, "ninguno"); a query whose code finds nothing still falls through to
            // its name.
            if (normalizedCode is not null && _codes.TryGetValue(normalizedCode, out int codeId))
                selected[i] = (codeId, "EAN");
            else if (!string.IsNullOrWhiteSpace(query.Articulo) && _names.TryGetValue(query.Articulo, out int nameId))
                selected[i] = (nameId, "exacto");
            else if (!string.IsNullOrWhiteSpace(query.Articulo))
                selected[i] = InvoiceProductMatcher.FindFuzzy(query.Articulo, _names, threshold, token);
            else
                selected[i] = (0, "ninguno");
        }
        return selected;
    }
}
