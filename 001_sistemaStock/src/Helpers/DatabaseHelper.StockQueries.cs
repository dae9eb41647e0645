/*
 * Builds the SQL text and Dapper parameters for the stock screens: product column lists, filters,
 * sort keys, paging, and the out-of-stock and low-stock queries. The branch context decides how
 * the queries are scoped. In cloud mode with a "separate" catalogue, products are filtered by
 * their own SucursalId. In cloud mode with a "shared" catalogue, quantities come from
 * StockPorSucursal instead. Builders write into a caller-owned DynamicParameters and return SQL
 * fragments, so every fragment must run with the parameter set that built it. Parameter names stay
 * fixed so that repeated helpers reuse one value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public partial class DatabaseHelper : IDatabaseHelper
{
    /// <summary>
    /// True only in cloud mode when the catalogue mode is "separate", compared case-insensitively.
    /// Local mode never filters products by branch.
    /// </summary>
    private static bool ShouldScopeProductosBySucursal()
    {
        if (SucursalContextHelper.IsCloudMode)
        {
            return string.Equals(SucursalContextHelper.GetCurrentCatalogMode(), "separate", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Any non-positive current branch id falls back to 1. For example, 0 or -1 both scope to
    /// branch 1.
    /// </summary>
    private static int GetScopedProductoSucursalId()
    {
        int currentSucursalId = SucursalContextHelper.GetCurrentSucursalId();
        return (currentSucursalId > 0) ? currentSucursalId : 1;
    }

    /// <summary>
    /// True only in cloud mode with a "shared" catalogue. Because it tests a different mode string
    /// than ShouldScopeProductosBySucursal, at most one of the two is true for a given mode.
    /// </summary>
    private static bool ShouldUseStockPorSucursalForLowStock()
    {
        if (SucursalContextHelper.IsCloudMode)
        {
            return string.Equals(SucursalContextHelper.GetCurrentCatalogMode(), "shared", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Returns an empty string when scoping is off, and callers test for that before adding the
    /// parameter. A product row with a NULL SucursalId is treated as belonging to
    /// DefaultSucursalId.
    /// </summary>
    private static string BuildSucursalScopeClause(string alias, string parameterName = "SucursalId")
    {
        if (!ShouldScopeProductosBySucursal())
        {
            return string.Empty;
        }
        return $"COALESCE({alias}.SucursalId, {SucursalContextHelper.DefaultSucursalId}) = @{parameterName}";
    }

    private static void AddSucursalScopeParameter(DynamicParameters parameters, string parameterName = "SucursalId")
    {
        if (ShouldScopeProductosBySucursal() && !parameters.ParameterNames.Contains(parameterName, StringComparer.OrdinalIgnoreCase))
        {
            parameters.Add(parameterName, GetScopedProductoSucursalId(), DbType.Int32);
        }
    }

    /// <summary>
    /// Blank or null entries are dropped, so ("", "a = 1", null) gives " WHERE a = 1", and
    /// all-blank input gives an empty string. The leading space lets the result be appended
    /// directly after a FROM or JOIN.
    /// </summary>
    private static string CombineClauses(params string[] clauses)
    {
        List<string> list = clauses.Where((string c) => !string.IsNullOrWhiteSpace(c)).ToList();
        if (list.Count == 0)
        {
            return string.Empty;
        }
        return " WHERE " + string.Join(" AND ", list);
    }

    /// <summary>
    /// Returns the comma-separated SELECT list for one product row, joined with a provider alias
    /// that must supply Nombre.
    /// </summary>
    private string BuildProductoProjectionSql(string productAlias, string providerAlias, bool includeHasChildren)
    {
        // On SQLite, the three quantity-like columns are cast to REAL so they are read as floating
        // values whatever storage class the row holds.
        string cantidadColumn = (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? ("CAST(" + productAlias + ".Cantidad AS REAL) AS Cantidad") : (productAlias + ".Cantidad AS Cantidad"));
        string toleranciaPesoColumn = (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? ("CAST(" + productAlias + ".ToleranciaPeso AS REAL) AS ToleranciaPeso") : (productAlias + ".ToleranciaPeso AS ToleranciaPeso"));
        string stockMinimoColumn = (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? ("CAST(" + productAlias + ".StockMinimo AS REAL) AS StockMinimo") : (productAlias + ".StockMinimo AS StockMinimo"));
        // Marks a row as a visual parent when it has no PadreID (NULL or 0), blank Talle and
        // Color, and at least one product pointing to it. Without includeHasChildren, a constant 0
        // is used and the correlated subquery is skipped.
        string esProductoPadreVisualColumn = (includeHasChildren ? $"CASE WHEN COALESCE({productAlias}.PadreID, 0) = 0 AND TRIM(COALESCE({productAlias}.Talle, '')) = '' AND TRIM(COALESCE({productAlias}.Color, '')) = '' AND EXISTS(SELECT 1 FROM Productos child WHERE child.PadreID = {productAlias}.Id) THEN 1 ELSE 0 END AS EsProductoPadreVisual" : "0 AS EsProductoPadreVisual");
        return string.Join(",", new string[34]
        {
            productAlias + ".Id",
            productAlias + ".SucursalId",
            productAlias + ".NumeroSucursal",
            productAlias + ".Articulo",
            productAlias + ".Marca",
            productAlias + ".CodigoBarra",
            productAlias + ".Categoria",
            productAlias + ".Dato",
            productAlias + ".UnidadMedida",
            productAlias + ".Talle",
            productAlias + ".Color",
            productAlias + ".VarianteAtributo1Nombre",
            productAlias + ".VarianteAtributo2Nombre",
            productAlias + ".ImagenPath",
            productAlias + ".ImagenUrl",
            productAlias + ".ImagenKey",
            cantidadColumn,
            stockMinimoColumn,
            productAlias + ".Precio",
            productAlias + ".PrecioUnitario",
            productAlias + ".PrecioVenta",
            productAlias + ".PrecioVenta2",
            productAlias + ".PrecioVenta3",
            productAlias + ".PrecioVenta4",
            productAlias + ".PrecioVenta5",
            productAlias + ".AlicuotaIva",
            productAlias + ".IvaGestionPorcentaje",
            productAlias + ".VentaPorPeso",
            toleranciaPesoColumn,
            productAlias + ".FechaRegistro",
            productAlias + ".ProveedorPredeterminadoID",
            productAlias + ".PadreID",
            providerAlias + ".Nombre AS NombreProveedor",
            esProductoPadreVisualColumn
        });
    }

    /// <summary>
    /// Builds the WHERE clause for the flat, one-row-per-product listing and adds each needed value
    /// to parameters. All conditions are ANDed together.
    /// </summary>
    private string BuildDetailedStockWhereClause(StockPageQuery query, string productAlias, string providerAlias, DynamicParameters parameters)
    {
        List<string> clauses = new List<string>();
        // The scope parameter is added only when a scope clause exists, so non-scoped queries
        // carry no unused @SucursalId.
        string scopeClause = BuildSucursalScopeClause(productAlias);
        if (!string.IsNullOrWhiteSpace(scopeClause))
        {
            AddSucursalScopeParameter(parameters);
            clauses.Add(scopeClause);
        }
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            // The search term is split into tokens and matched against six text columns under the
            // "SearchTermToken" parameter prefix. The clause is kept only if the helper returns
            // something.
            IReadOnlyList<string> keywordTokens = ProductKeywordSearchHelper.Tokenize(query.SearchTerm);
            string searchClause = BuildProductKeywordSearchClause(parameters, "SearchTermToken", keywordTokens, new string[6]
            {
                productAlias + ".Articulo",
                productAlias + ".Marca",
                productAlias + ".CodigoBarra",
                productAlias + ".Categoria",
                productAlias + ".Talle",
                productAlias + ".Color"
            });
            if (!string.IsNullOrWhiteSpace(searchClause))
            {
                clauses.Add(searchClause);
            }
        }
        // Exact filters compare trimmed values with NULL read as empty, and blank filter values
        // are ignored. Variante1 and Variante2 map to the Talle and Color columns.
        AppendExactFilter(clauses, parameters, productAlias + ".Categoria", "CategoriaExact", query.Categoria);
        AppendExactFilter(clauses, parameters, productAlias + ".Marca", "MarcaExact", query.Marca);
        AppendExactFilter(clauses, parameters, providerAlias + ".Nombre", "ProveedorExact", query.Proveedor);
        AppendExactFilter(clauses, parameters, productAlias + ".Talle", "Variante1Exact", query.Variante1);
        AppendExactFilter(clauses, parameters, productAlias + ".Color", "Variante2Exact", query.Variante2);
        if (query.OcultarSinStock)
        {
            clauses.Add("COALESCE(" + productAlias + ".Cantidad, 0) > 0");
        }
        if (query.SoloVentaPorPeso)
        {
            clauses.Add("COALESCE(" + productAlias + ".VentaPorPeso, 0) = 1");
        }
        // The price-list id picks which price column must be positive. The column name comes from
        // PrecioListaHelper, not from a parameter.
        if (query.ListaPrecioFiltroId.HasValue)
        {
            clauses.Add($"COALESCE({productAlias}.{PrecioListaHelper.GetColumnName(query.ListaPrecioFiltroId.Value)}, 0) > 0");
        }
        // A null list means no id filter. An empty list yields "1 = 0", so nothing matches instead
        // of everything.
        if (query.ProductoIds != null)
        {
            if (query.ProductoIds.Count == 0)
            {
                clauses.Add("1 = 0");
            }
            else
            {
                // Dapper expands the array into an IN list. Matching on PadreID as well brings in
                // every variant whose parent id is listed.
                parameters.Add("ProductoIdsFilter", query.ProductoIds.ToArray());
                clauses.Add($"({productAlias}.Id IN @ProductoIdsFilter OR {productAlias}.PadreID IN @ProductoIdsFilter)");
            }
        }
        if (query.ExcluirPadresConVariantes)
        {
            // This is the negation of the EsProductoPadreVisual test, so parents that only group
            // variants are hidden and their variants stay listed.
            clauses.Add($"NOT (COALESCE({productAlias}.PadreID, 0) = 0 AND TRIM(COALESCE({productAlias}.Talle, '')) = '' AND TRIM(COALESCE({productAlias}.Color, '')) = '' AND EXISTS(SELECT 1 FROM Productos variantChild WHERE variantChild.PadreID = {productAlias}.Id))");
        }
        if (clauses.Count == 0)
        {
            return string.Empty;
        }
        return " WHERE " + string.Join(" AND ", clauses);
    }

    /// <summary>
    /// Builds a query returning one row per product group. A group is a parent plus its variants,
    /// keyed by COALESCE(PadreID, Id). Each group exposes the row to show (the parent if present,
    /// otherwise the lowest member Id) and optionally a SortKey. No ORDER BY or paging is added
    /// here.
    /// </summary>
    private string BuildGroupedVisibleRowsSql(StockPageQuery query, DynamicParameters parameters)
    {
        List<string> clauses = new List<string>();
        // Four aliases are scoped separately. "p" is used inside the grouping subquery, "v" is the
        // visible row, and "vs" and "vx" are used in the search and variant subqueries.
        string visibleScopeClause = BuildSucursalScopeClause("v");
        string searchScopeClause = BuildSucursalScopeClause("vs");
        string variantScopeClause = BuildSucursalScopeClause("vx");
        string groupScopeClause = BuildSucursalScopeClause("p");
        // The group scope clause decides whether scoping applies at all, and the visible-row
        // clause is added only in that case.
        if (!string.IsNullOrWhiteSpace(groupScopeClause))
        {
            AddSucursalScopeParameter(parameters);
            if (!string.IsNullOrWhiteSpace(visibleScopeClause))
            {
                clauses.Add(visibleScopeClause);
            }
        }
        if (!string.IsNullOrWhiteSpace(query.SearchTerm))
        {
            IReadOnlyList<string> keywordTokens = ProductKeywordSearchHelper.Tokenize(query.SearchTerm);
            // Search uses a different token prefix than the flat listing. A group qualifies when
            // any member matches, so searching for a variant's colour still shows its parent row.
            string searchClause = BuildProductKeywordSearchClause(parameters, "GroupedSearchTermToken", keywordTokens, new string[6] { "vs.Articulo", "vs.Marca", "vs.CodigoBarra", "vs.Categoria", "vs.Talle", "vs.Color" });
            if (!string.IsNullOrWhiteSpace(searchClause))
            {
                List<string> searchConditions = new List<string>();
                if (!string.IsNullOrWhiteSpace(searchScopeClause))
                {
                    searchConditions.Add(searchScopeClause);
                }
                searchConditions.Add(searchClause);
                clauses.Add("g.GroupId IN (\r\n                    SELECT COALESCE(vs.PadreID, vs.Id)\r\n                    FROM Productos vs\r\n                    WHERE " + string.Join(" AND ", searchConditions) + "\r\n                )");
            }
        }
        // Category, brand and provider are tested on the visible row only, so for a grouped
        // product the parent's values decide.
        AppendExactFilter(clauses, parameters, "v.Categoria", "CategoriaExact", query.Categoria);
        AppendExactFilter(clauses, parameters, "v.Marca", "MarcaExact", query.Marca);
        AppendExactFilter(clauses, parameters, "pr.Nombre", "ProveedorExact", query.Proveedor);
        if (query.OcultarSinStock)
        {
            clauses.Add("COALESCE(v.Cantidad, 0) > 0");
        }
        if (query.SoloVentaPorPeso)
        {
            clauses.Add("COALESCE(v.VentaPorPeso, 0) = 1");
        }
        if (query.ListaPrecioFiltroId.HasValue)
        {
            clauses.Add("COALESCE(v." + PrecioListaHelper.GetColumnName(query.ListaPrecioFiltroId.Value) + ", 0) > 0");
        }
        // A group passes when at least one member matches every requested variant value. Talle and
        // Color must match on the same member, not on different ones. The outer test guarantees
        // that variantConditions is never empty.
        if (!string.IsNullOrWhiteSpace(query.Variante1) || !string.IsNullOrWhiteSpace(query.Variante2))
        {
            List<string> variantConditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(query.Variante1))
            {
                parameters.Add("Variante1GroupExact", query.Variante1.Trim(), DbType.String);
                variantConditions.Add("TRIM(COALESCE(vx.Talle, '')) = @Variante1GroupExact");
            }
            if (!string.IsNullOrWhiteSpace(query.Variante2))
            {
                parameters.Add("Variante2GroupExact", query.Variante2.Trim(), DbType.String);
                variantConditions.Add("TRIM(COALESCE(vx.Color, '')) = @Variante2GroupExact");
            }
            if (!string.IsNullOrWhiteSpace(variantScopeClause))
            {
                variantConditions.Add(variantScopeClause);
            }
            clauses.Add("g.GroupId IN (\r\n                    SELECT COALESCE(vx.PadreID, vx.Id)\r\n                    FROM Productos vx\r\n                    WHERE " + string.Join(" AND ", variantConditions) + "\r\n                )");
        }
        string wherePart = ((clauses.Count == 0) ? string.Empty : (" WHERE " + string.Join(" AND ", clauses)));
        string sortKeyColumn = string.Empty;
        string childSortColumns = string.Empty;
        // When sorting by quantity, a parent with children sorts by the sum of its children's
        // stock. With OcultarSinStock, only children with positive stock are counted. Example:
        // children with 3 and 5 give SortKey 8. Children with 0 and 5 under OcultarSinStock give
        // 5. If no child qualifies, ChildCount is 0 and the visible row's own quantity is used.
        if (query.SortField == StockSortField.Cantidad)
        {
            string childCondition = ((!query.OcultarSinStock) ? "p.PadreID IS NOT NULL" : "p.PadreID IS NOT NULL AND COALESCE(p.Cantidad, 0) > 0");
            childSortColumns = $",\r\n        SUM(CASE WHEN {childCondition} THEN {StockSortNumberSql("p.Cantidad")} ELSE 0 END) AS ChildCantidad,\r\n        SUM(CASE WHEN {childCondition} THEN 1 ELSE 0 END) AS ChildCount";
            sortKeyColumn = ",\r\n    CASE WHEN g.ParentId IS NOT NULL AND g.ChildCount > 0 THEN g.ChildCantidad ELSE " + StockSortNumberSql("v.Cantidad") + " END AS SortKey";
        }
        else
        {
            // For other fields the sort key is taken from the visible row and its provider. A
            // field with no mapping produces no SortKey column.
            StockSortSql? sort = ResolveStockSort(query.SortField, "v", "pr");
            if (sort.HasValue)
            {
                StockSortSql stockSortSql = sort.Value;
                sortKeyColumn = ",\r\n    " + stockSortSql.Key + " AS SortKey";
            }
        }
        // ParentId is the largest member Id whose PadreID is NULL. A group made only of variants
        // therefore shows its lowest Id.
        return $"\r\nSELECT\r\n    g.GroupId,\r\n    COALESCE(g.ParentId, g.MinItemId) AS VisibleRowId{sortKeyColumn}\r\nFROM\r\n(\r\n    SELECT\r\n        COALESCE(p.PadreID, p.Id) AS GroupId,\r\n        MIN(p.Id) AS MinItemId,\r\n        MAX(CASE WHEN p.PadreID IS NULL THEN p.Id END) AS ParentId{childSortColumns}\r\n    FROM Productos p\r\n    {(string.IsNullOrWhiteSpace(groupScopeClause) ? string.Empty : "WHERE " + groupScopeClause)}\r\n    GROUP BY COALESCE(p.PadreID, p.Id)\r\n) g\r\nLEFT JOIN Productos v ON v.Id = COALESCE(g.ParentId, g.MinItemId)\r\nLEFT JOIN Proveedores pr ON v.ProveedorPredeterminadoID = pr.Id{wherePart}";
    }

    private bool IsSqliteEngine => _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// NULL becomes 0 so empty quantities and prices sort as zero. SQLite additionally casts the
    /// value to REAL so it compares numerically.
    /// </summary>
    private string StockSortNumberSql(string column)
    {
        if (!IsSqliteEngine)
        {
            return "COALESCE(" + column + ", 0)";
        }
        return "CAST(COALESCE(" + column + ", 0) AS REAL)";
    }

    /// <summary>
    /// Maps a sort field to an SQL key expression plus flags for text comparison and the engine,
    /// which StockSortSql uses to collate. Any field not listed returns null, and callers treat
    /// null as no explicit sort.
    /// </summary>
    private StockSortSql? ResolveStockSort(StockSortField field, string productAlias, string providerAlias)
    {
        bool isSqlite = IsSqliteEngine;
        static StockSortSql textSort(string column, bool sqlite)
        {
            return new StockSortSql("COALESCE(" + column + ", '')", IsText: true, sqlite);
        }
        switch (field)
        {
            case StockSortField.Numero:
                // Sorts by the branch number when it is positive, otherwise by Id. A row with
                // NumeroSucursal 0 and Id 12 sorts as 12.
                return new StockSortSql($"CASE WHEN COALESCE({productAlias}.NumeroSucursal, 0) > 0 THEN {productAlias}.NumeroSucursal ELSE {productAlias}.Id END", IsText: false, isSqlite);
            case StockSortField.Articulo:
                return textSort(productAlias + ".Articulo", isSqlite);
            case StockSortField.Marca:
                return textSort(productAlias + ".Marca", isSqlite);
            case StockSortField.CodigoBarra:
                return textSort(productAlias + ".CodigoBarra", isSqlite);
            case StockSortField.Categoria:
                return textSort(productAlias + ".Categoria", isSqlite);
            case StockSortField.Talle:
                return textSort(productAlias + ".Talle", isSqlite);
            case StockSortField.Color:
                return textSort(productAlias + ".Color", isSqlite);
            case StockSortField.Dato:
                return textSort(productAlias + ".Dato", isSqlite);
            case StockSortField.UnidadMedida:
                return textSort(productAlias + ".UnidadMedida", isSqlite);
            case StockSortField.Proveedor:
                return textSort(providerAlias + ".Nombre", isSqlite);
            case StockSortField.Cantidad:
                return new StockSortSql(StockSortNumberSql(productAlias + ".Cantidad"), IsText: false, isSqlite);
            case StockSortField.StockMinimo:
                return new StockSortSql(StockSortNumberSql(productAlias + ".StockMinimo"), IsText: false, isSqlite);
            case StockSortField.Precio:
                return new StockSortSql(StockSortNumberSql(productAlias + ".Precio"), IsText: false, isSqlite);
            case StockSortField.PrecioUnitario:
                return new StockSortSql(StockSortNumberSql(productAlias + ".PrecioUnitario"), IsText: false, isSqlite);
            case StockSortField.PrecioVenta:
                return new StockSortSql(StockSortNumberSql(productAlias + ".PrecioVenta"), IsText: false, isSqlite);
            case StockSortField.PrecioVenta2:
                return new StockSortSql(StockSortNumberSql(productAlias + ".PrecioVenta2"), IsText: false, isSqlite);
            case StockSortField.PrecioVenta3:
                return new StockSortSql(StockSortNumberSql(productAlias + ".PrecioVenta3"), IsText: false, isSqlite);
            case StockSortField.PrecioVenta4:
                return new StockSortSql(StockSortNumberSql(productAlias + ".PrecioVenta4"), IsText: false, isSqlite);
            case StockSortField.PrecioVenta5:
                return new StockSortSql(StockSortNumberSql(productAlias + ".PrecioVenta5"), IsText: false, isSqlite);
            case StockSortField.FechaRegistro:
                // The date is coalesced to an empty string but flagged as non-text, so it is
                // compared as stored without text collation.
                return new StockSortSql("COALESCE(" + productAlias + ".FechaRegistro, '')", IsText: false, isSqlite);
            default:
                return null;
        }
    }

    private static string SortDirectionSql(StockPageQuery query) => query.SortDescending ? "DESC" : "ASC";

    /// <summary>
    /// Without a sort mapping the listing is newest-first by Id. Otherwise p.Id DESC breaks ties,
    /// so rows with equal keys keep a fixed order across pages.
    /// </summary>
    private string BuildDetailedStockOrderSql(StockPageQuery query)
    {
        StockSortSql? sort = ResolveStockSort(query.SortField, "p", "pr");
        if (!sort.HasValue)
        {
            return " ORDER BY p.Id DESC";
        }
        StockSortSql stockSortSql = sort.Value;
        return $" ORDER BY {stockSortSql.Collated(stockSortSql.Key)} {SortDirectionSql(query)}, p.Id DESC";
    }

    private static string BuildSortedBeforeCondition(StockSortSql sort, string keySql, string idSql, string idParameter, bool descending)
    {
        string collatedKey = sort.Collated(keySql);
        string comparison = (descending ? ">" : "<");
        return $"({collatedKey} {comparison} @SortKeyValue OR ({collatedKey} = @SortKeyValue AND {idSql} > {idParameter}))";
    }

    /// <summary>
    /// The value is trimmed before binding and the column is trimmed with NULL read as empty, so "
    /// ABC " matches a stored "ABC ".
    /// </summary>
    private static void AppendExactFilter(List<string> clauses, DynamicParameters parameters, string sqlField, string parameterName, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parameters.Add(parameterName, value.Trim(), DbType.String);
            clauses.Add("TRIM(COALESCE(" + sqlField + ", '')) = @" + parameterName);
        }
    }

    /// <summary>
    /// Starts a WHERE clause when the existing one is blank and otherwise extends it with AND.
    /// </summary>
    private static string AppendConditionToWhere(string whereSql, string condition)
    {
        if (!string.IsNullOrWhiteSpace(whereSql))
        {
            return whereSql + " AND " + condition;
        }
        return " WHERE " + condition;
    }

    /// <summary>
    /// Paging is added only for a positive page size when not all rows are requested. Otherwise the
    /// query returns everything, and no paging parameters are added.
    /// </summary>
    private static void AppendLimitOffset(StringBuilder sql, DynamicParameters parameters, int pageSize, int offset, bool includeAllRows)
    {
        if (!includeAllRows && pageSize > 0)
        {
            parameters.Add("PageLimit", pageSize, DbType.Int32);
            parameters.Add("PageOffset", offset, DbType.Int32);
            sql.Append(" LIMIT @PageLimit OFFSET @PageOffset");
        }
    }

    /// <summary>
    /// The requested page is clamped into range. Example: 45 items with page size 20 give 3 pages,
    /// so page 7 becomes page 3 with offset 40. Zero items count as one page with offset 0. When
    /// all rows are requested or the size is not positive, the page is 1, the offset is 0 and the
    /// size passes through unchanged.
    /// </summary>
    private static (int PageNumber, int PageSize, int Offset) CalculatePageState(StockPageQuery query, int totalItems)
    {
        if (query.IncludeAllRows || query.PageSize <= 0)
        {
            return (PageNumber: 1, PageSize: query.PageSize, Offset: 0);
        }
        int totalPages = (totalItems == 0) ? 1 : Math.Max(1, (int)Math.Ceiling((double)totalItems / (double)query.PageSize));
        int pageNumber = Math.Clamp(query.PageNumber, 1, totalPages);
        int offset = (pageNumber - 1) * query.PageSize;
        return (PageNumber: pageNumber, PageSize: query.PageSize, Offset: offset);
    }

    public async Task<List<Producto>> GetProductosSinStockAsync(CancellationToken cancellationToken = default(CancellationToken))
    {
        DynamicParameters parameters = new DynamicParameters();
        // In shared-catalogue mode the branch quantity comes from StockPorSucursal. Since separate
        // mode is then off, the SucursalId scope parameter is never also added.
        bool useStockPorSucursal = ShouldUseStockPorSucursalForLowStock();
        if (useStockPorSucursal)
        {
            parameters.Add("StockSucursalId", GetScopedProductoSucursalId(), DbType.Int32);
        }
        // With a shared catalogue, a product with no StockPorSucursal row for this branch counts as quantity 0.
        string qty = (useStockPorSucursal ? "COALESCE((SELECT stockSucursal.Cantidad FROM StockPorSucursal stockSucursal WHERE stockSucursal.ProductoId = Productos.Id AND stockSucursal.SucursalId = @StockSucursalId), 0)" : "Cantidad");
        // The same quantity expression is used in the SELECT list and in the WHERE clause, so the
        // returned Cantidad is the value that was tested.
        string cantidadColumn = (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? ("CAST(" + qty + " AS REAL) AS Cantidad") : (qty + " AS Cantidad"));
        string toleranciaPesoColumn = (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(ToleranciaPeso AS REAL) AS ToleranciaPeso" : "ToleranciaPeso");
        string stockMinimoColumn = (_engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase) ? "CAST(StockMinimo AS REAL) AS StockMinimo" : "StockMinimo");
        string scopeClause = BuildSucursalScopeClause("Productos");
        if (!string.IsNullOrWhiteSpace(scopeClause))
        {
            AddSucursalScopeParameter(parameters);
        }
        // The test is "<= 0", so negative stock also counts as out of stock. In non-shared mode a
        // NULL Cantidad fails the comparison, so that row is not returned.
        string sql = $"SELECT Id, SucursalId, NumeroSucursal, Articulo, Marca, CodigoBarra, Categoria, Dato, UnidadMedida,\r\n                                    Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre, ImagenPath, ImagenUrl, {cantidadColumn}, {stockMinimoColumn}, Precio, PrecioUnitario,\r\n                                    PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,\r\n                                    VentaPorPeso, {toleranciaPesoColumn}, FechaRegistro,\r\n                                    ProveedorPredeterminadoID, PadreID\r\n                             FROM Productos WHERE {qty} <= 0{((!string.IsNullOrWhiteSpace(scopeClause)) ? (" AND " + scopeClause) : string.Empty)}";
        return await QueryReadAsync<Producto>(sql, parameters, cancellationToken, "GetProductosSinStockAsync");
    }

    /// <summary>
    /// Runs the query from BuildLowStockQuery. Threshold is the minimum used for products that have
    /// no StockMinimo of their own.
    /// </summary>
    public async Task<List<Producto>> GetProductosBajoStockAsync(int threshold, bool includeCodigoGroupMembers = false, CancellationToken cancellationToken = default(CancellationToken), bool onlyAlertFields = false)
    {
        var (sql, parameters) = BuildLowStockQuery(threshold, includeCodigoGroupMembers, onlyAlertFields);
        return await QueryReadAsync<Producto>(sql, parameters, cancellationToken, "GetProductosBajoStockAsync");
    }

    /// <summary>
    /// Builds the low-stock SQL and its parameters. Leaf products are compared to their own
    /// StockMinimo or else to the threshold. Optionally, the result is widened with products that
    /// share an identity with a low-stock product.
    /// </summary>
    private (string sql, DynamicParameters parameters) BuildLowStockQuery(int threshold, bool includeCodigoGroupMembers, bool onlyAlertFields)
    {
        DynamicParameters dynamicParameters = new DynamicParameters();
        dynamicParameters.Add("Threshold", threshold, DbType.Int32);
        bool useStockPorSucursal = ShouldUseStockPorSucursalForLowStock();
        if (useStockPorSucursal)
        {
            dynamicParameters.Add("StockSucursalId", GetScopedProductoSucursalId(), DbType.Int32);
        }
        bool isSqlite = _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);
        string scopeClause = BuildSucursalScopeClause("p");
        if (!string.IsNullOrWhiteSpace(scopeClause))
        {
            AddSucursalScopeParameter(dynamicParameters);
        }
        // Shared mode reads quantity through a LEFT JOIN, so a product with no row for this branch
        // counts as 0.
        string qty = (useStockPorSucursal ? "COALESCE(stockSucursal.Cantidad, 0)" : "p.Cantidad");
        string cantidadColumn = (isSqlite ? ("CAST(" + qty + " AS REAL) AS Cantidad") : (qty + " AS Cantidad"));
        string toleranciaPesoColumn = (isSqlite ? "CAST(p.ToleranciaPeso AS REAL) AS ToleranciaPeso" : "p.ToleranciaPeso AS ToleranciaPeso");
        string stockMinimoColumn = (isSqlite ? "CAST(p.StockMinimo AS REAL) AS StockMinimo" : "p.StockMinimo AS StockMinimo");
        string stockJoin = (useStockPorSucursal ? "LEFT JOIN StockPorSucursal stockSucursal ON stockSucursal.ProductoId = p.Id AND stockSucursal.SucursalId = @StockSucursalId" : string.Empty);
        // Example: with threshold 5, a product with no StockMinimo and quantity 3 is included,
        // while one with StockMinimo 2 and quantity 3 is not.
        string whereSql = qty + " <= COALESCE(p.StockMinimo, @Threshold)";
        // Products that have children are excluded, so alerts name the variants rather than the
        // parent that groups them.
        whereSql += " AND NOT EXISTS (SELECT 1 FROM Productos child WHERE child.PadreID = p.Id)";
        if (!string.IsNullOrWhiteSpace(scopeClause))
        {
            whereSql = whereSql + " AND " + scopeClause;
        }
        // onlyAlertFields selects a shorter column list with identity, variant, quantity and
        // minimum fields only. Prices, images and provider are left out.
        string columns = (onlyAlertFields ? $"p.Id, p.SucursalId, p.NumeroSucursal, p.Articulo, p.Marca, p.CodigoBarra, p.Categoria,\r\n                     p.Talle, p.Color, p.VarianteAtributo1Nombre, p.VarianteAtributo2Nombre,\r\n                     {cantidadColumn}, {stockMinimoColumn}, p.VentaPorPeso, p.FechaRegistro, p.PadreID" : $"p.Id, p.SucursalId, p.NumeroSucursal, p.Articulo, p.Marca, p.CodigoBarra, p.Categoria, p.Dato, p.UnidadMedida,\r\n                                    p.Talle, p.Color, p.VarianteAtributo1Nombre, p.VarianteAtributo2Nombre, p.ImagenPath, p.ImagenUrl, {cantidadColumn}, {stockMinimoColumn}, p.Precio, p.PrecioUnitario,\r\n                                    p.PrecioVenta, p.PrecioVenta2, p.PrecioVenta3, p.PrecioVenta4, p.PrecioVenta5,\r\n                                    p.VentaPorPeso, {toleranciaPesoColumn}, p.FechaRegistro,\r\n                                    p.ProveedorPredeterminadoID, p.PadreID");
        string sql = $"SELECT {columns}\r\n                             FROM Productos p\r\n                             {stockJoin}\r\n                             WHERE {whereSql}";
        // The group branch is ORed onto the whole WHERE. Because AND binds tighter than OR, it
        // repeats the leaf test and the scope clause itself. A product matched there need not be
        // low on stock itself.
        if (includeCodigoGroupMembers)
        {
            string groupQty = (useStockPorSucursal ? "COALESCE(groupStockSucursal.Cantidad, 0)" : "groupProduct.Cantidad");
            string groupStockJoin = (useStockPorSucursal ? "LEFT JOIN StockPorSucursal groupStockSucursal ON groupStockSucursal.ProductoId = groupProduct.Id AND groupStockSucursal.SucursalId = @StockSucursalId" : string.Empty);
            string groupScopeClause = BuildSucursalScopeClause("groupProduct");
            string groupLowStockCondition = groupQty + " <= COALESCE(groupProduct.StockMinimo, @Threshold)\r\n                    AND NOT EXISTS (SELECT 1 FROM Productos childGroup WHERE childGroup.PadreID = groupProduct.Id)\r\n                    " + (string.IsNullOrWhiteSpace(groupScopeClause) ? string.Empty : (" AND " + groupScopeClause));
            // With variants enabled, a leaf product is added when another leaf with the same code,
            // talle and colour (as built by ProductoIdentidad) is low on stock, and products
            // without a code are skipped. Without variants, the match is on a non-empty barcode
            // compared in upper case.
            string groupMemberCondition = (VariantModeHelper.AreVariantsEnabled() ? $"NOT EXISTS (SELECT 1 FROM Productos child WHERE child.PadreID = p.Id)\r\n                    AND NOT ({ProductoIdentidad.SqlSinCodigo("p")})\r\n                    AND EXISTS (\r\n                        SELECT 1\r\n                        FROM Productos groupProduct\r\n                        {groupStockJoin}\r\n                        WHERE {groupLowStockCondition}\r\n                          AND {ProductoIdentidad.SqlCodigo("groupProduct")} = {ProductoIdentidad.SqlCodigo("p")}\r\n                          AND {ProductoIdentidad.SqlTalle("groupProduct", variantes: true)} = {ProductoIdentidad.SqlTalle("p", variantes: true)}\r\n                          AND {ProductoIdentidad.SqlColor("groupProduct", variantes: true)} = {ProductoIdentidad.SqlColor("p", variantes: true)}\r\n                    )" : $"NOT EXISTS (SELECT 1 FROM Productos child WHERE child.PadreID = p.Id)\r\n                    AND UPPER(COALESCE(p.CodigoBarra, '')) <> ''\r\n                    AND UPPER(COALESCE(p.CodigoBarra, '')) IN (\r\n                        SELECT UPPER(COALESCE(groupProduct.CodigoBarra, ''))\r\n                        FROM Productos groupProduct\r\n                        {groupStockJoin}\r\n                        WHERE {groupLowStockCondition}\r\n                          AND UPPER(COALESCE(groupProduct.CodigoBarra, '')) <> ''\r\n                    )");
            if (!string.IsNullOrWhiteSpace(scopeClause))
            {
                groupMemberCondition = groupMemberCondition + " AND " + scopeClause;
            }
            // The OR clause is appended to the finished SQL, so anything later added to this query
            // must account for that top-level OR.
            sql = sql + " OR (" + groupMemberCondition + ")";
        }
        return (sql: sql, parameters: dynamicParameters);
    }
}
