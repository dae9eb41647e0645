/*
 * Builds and runs the SQL behind the profit report and folds its rows into totals and rankings.
 * One UNION ALL query gives per-day sales for the current period, one total per comparison window,
 * optional group rankings, and optional extra figures. A second query loads the credit and debit
 * notes of all windows, and can add their items. Each note is tagged with the windows it falls in.
 * ArmarComparacion and BuildRanking then add the sales rows and the matching notes into
 * accumulators, so totals and rankings carry both. Window 0 is always the current period, and its
 * offset sets day boundaries and note dates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper
    {
        // Una sola consulta unificada para el período actual y todas las ventanas de la
        // comparación, con una rama del union por tipo:
        //   D/T — por día del período / total de cada ventana de la comparación.
        //   C/P/V/B — ranking de grupo del período: categoría / producto / vendedor /
        //       sucursal (según rankings).
        //   S/X — productos distintos sin costo y descuentos por ventana (según extras).
        // `ws[0]` es el período actual; el resto son los períodos a comparar.
        private string BuildVentasMontosSql(IReadOnlyList<GananciaVentana> ws, bool rankings, bool extras)
        {
            // Measure list for branches that carry only one figure. The given Ventas and
            // CantidadVentas expressions are kept and every other measure is a literal 0, so the
            // branch still matches the seven measure columns that the other union branches
            // produce.
            string Ceros(string ventas, string cantidadVentas) =>
                ventas + " AS Ventas, 0 AS VentasSinCosto, 0 AS VentasSinIva, 0 AS Costo, 0 AS Unidades, " +
                cantidadVentas + " AS CantidadVentas, 0 AS LineasNetas";

            // Las ramas sobre "Lineas l" llevan el hint NO_MERGE(l); las demás no.
            string Rama(string tipo, int ventana, string clave, string nombre, string? marca, string? productoId, string? sucursalId,
                string medidasSql, string from, string where, string groupBy) =>
                $"SELECT {(from.StartsWith("Lineas l", StringComparison.Ordinal) ? "/*+ NO_MERGE(l) */ " : string.Empty)}'{tipo}' AS Tipo, {ventana} AS Ventana, {clave} AS Clave, {nombre} AS Nombre, {marca} AS Marca,\r\n" +
                $"       {productoId} AS ProductoId, {sucursalId} AS SucursalId,\r\n" +
                $"       {medidasSql}\r\n" +
                $"FROM {from}\r\n{where}\r\n{groupBy}";
            // Every text column that reaches the union (day key, category, product key and name,
            // brand, seller) goes through this wrapper.
            string U(string expr) => GananciaTextoUnionSql(expr);

            // Filter for window 0, shared by the per-day branch, the four ranking branches and the
            // no-cost branch; comparison windows build their own filter by index.
            string donde = "WHERE " + GananciaEnVentanaSql("l.FechaHora", 0);
            // The day key uses the current window's offset, so days are cut at local midnight. It
            // is both the Clave and the GROUP BY, giving one D row per day with sales; days
            // without lines produce no row.
            string diaClave = U(GananciaDiaLocalSql("l.FechaHora", ws[0].OffsetMinutes));
            // Every branch fills the same seven leading columns (Tipo, Ventana, Clave, Nombre,
            // Marca, ProductoId, SucursalId) and the same seven measures in the same order,
            // because UNION ALL lines columns up by position.
            var qs = new List<string>
            {
                Rama("D", 0, diaClave, "NULL", "NULL", "NULL", "NULL",
                     "COALESCE(SUM(l.Neto), 0) AS Ventas,\r\n" +
                     "       COALESCE(SUM(CASE WHEN l.Clase = 2 THEN l.Neto ELSE 0 END), 0) AS VentasSinCosto,\r\n" +
                     "       COALESCE(SUM(CASE WHEN l.Clase = 1 THEN l.Neto ELSE 0 END), 0) AS VentasSinIva,\r\n" +
                     "       COALESCE(SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END), 0) AS Costo,\r\n" +
                     "       COALESCE(SUM(l.Unidades), 0) AS Unidades,\r\n" +
                     "       COUNT(DISTINCT l.VentaId) AS CantidadVentas,\r\n" +
                     "       COALESCE(SUM(l.TomadaNeta), 0) AS LineasNetas",
                     "Lineas l", donde, "GROUP BY " + diaClave),
            };
            // Comparison windows have no GROUP BY, so each yields exactly one T row even when it
            // has no lines: the sums fall back to 0 through COALESCE and the COUNT is 0.
            for (int i = 1; i < ws.Count; i++)
                qs.Add(Rama("T", i, "NULL", "NULL", "NULL", "NULL", "NULL",
                     "COALESCE(SUM(l.Neto), 0) AS Ventas,\r\n" +
                     "       COALESCE(SUM(CASE WHEN l.Clase = 2 THEN l.Neto ELSE 0 END), 0) AS VentasSinCosto,\r\n" +
                     "       COALESCE(SUM(CASE WHEN l.Clase = 1 THEN l.Neto ELSE 0 END), 0) AS VentasSinIva,\r\n" +
                     "       COALESCE(SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END), 0) AS Costo,\r\n" +
                     "       COALESCE(SUM(l.Unidades), 0) AS Unidades,\r\n" +
                     "       COUNT(DISTINCT l.VentaId) AS CantidadVentas,\r\n" +
                     "       COALESCE(SUM(l.TomadaNeta), 0) AS LineasNetas",
                     "Lineas l", "WHERE " + GananciaEnVentanaSql("l.FechaHora", i), string.Empty));

            // Ranking branches cover only window 0; the comparison windows never get per-group
            // rows.
            if (rankings)
            {
                // Blank or whitespace-only categories collapse into one 'Sin categoría' group.
                string catGrupExpr = U("COALESCE(NULLIF(TRIM(p.Categoria), ''), 'Sin categoría')");
                // On SQLite the groups are formed by the lowercased text, so the key has to be an
                // aggregate; MIN picks one spelling per group. On the other engine the group
                // expression is selected as is.
                string catClaveExpr = GananciaEsSqlite ? $"MIN({catGrupExpr})" : catGrupExpr;
                // Example on SQLite: 'Bebidas' and 'bebidas' both group under 'bebidas' and report
                // Clave 'Bebidas', the smaller of the two. BuildRanking lowercases the key again,
                // so both engines end in the same C# group.
                string catDiffExpr = GananciaEsSqlite ? $"LOWER({catGrupExpr})" : catGrupExpr;
                qs.Add(Rama("C", 0, catClaveExpr, "NULL", "NULL", "NULL", "NULL",
                    "COALESCE(SUM(l.Neto), 0) AS Ventas,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 2 THEN l.Neto ELSE 0 END), 0) AS VentasSinCosto,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 1 THEN l.Neto ELSE 0 END), 0) AS VentasSinIva,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END), 0) AS Costo,\r\n" +
                    "       COALESCE(SUM(l.Unidades), 0) AS Unidades,\r\n" +
                    "       COUNT(DISTINCT l.VentaId) AS CantidadVentas,\r\n" +
                    "       COALESCE(SUM(l.TomadaNeta), 0) AS LineasNetas",
                    "Lineas l LEFT JOIN Productos p ON p.Id = l.ProductoId", donde, "GROUP BY " + catDiffExpr));
                // The product key expression can be NULL; such groups report a NULL Clave and
                // BuildRanking rebuilds a key from ProductoId or the name.
                string productoClaveExpr = GananciaClaveProductoSql("p");
                // Lines with a key group by it. Lines with no matching product group by 'a:' plus
                // the trimmed, lowercased article text. Products without a key group by 'i:' plus
                // their Id, so two such products never merge.
                string agrupacionExpr = $"COALESCE({productoClaveExpr}, CASE WHEN p.Id IS NULL THEN {GananciaConcatSql("'a:'", "LOWER(TRIM(l.Articulo))")} ELSE {GananciaConcatSql("'i:'", GananciaTextoSql("p.Id"))} END)";
                // MAX only picks a value from each group for these columns; within a group they
                // are expected to agree.
                qs.Add(Rama("P", 0, U("MAX(" + productoClaveExpr + ")"), U("MAX(COALESCE(p.Articulo, l.Articulo))"), U("MAX(p.Marca)"), "MAX(p.Id)", "NULL",
                    "COALESCE(SUM(l.Neto), 0) AS Ventas,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 2 THEN l.Neto ELSE 0 END), 0) AS VentasSinCosto,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 1 THEN l.Neto ELSE 0 END), 0) AS VentasSinIva,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END), 0) AS Costo,\r\n" +
                    "       COALESCE(SUM(l.Unidades), 0) AS Unidades,\r\n" +
                    "       COUNT(DISTINCT l.VentaId) AS CantidadVentas,\r\n" +
                    "       COALESCE(SUM(l.TomadaNeta), 0) AS LineasNetas",
                    "Lineas l LEFT JOIN Productos p ON p.Id = l.ProductoId", donde, "GROUP BY " + agrupacionExpr));
                // LEFT JOIN keeps lines whose seller has no user row; they all fall into the u.Id
                // NULL group, whose NULL Clave and Nombre BuildRanking maps to the no-seller
                // group.
                qs.Add(Rama("V", 0, U(GananciaTextoSql("u.Id")), U("MAX(u.Username)"), "NULL", "NULL", "NULL",
                    "COALESCE(SUM(l.Neto), 0) AS Ventas,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 2 THEN l.Neto ELSE 0 END), 0) AS VentasSinCosto,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 1 THEN l.Neto ELSE 0 END), 0) AS VentasSinIva,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END), 0) AS Costo,\r\n" +
                    "       COALESCE(SUM(l.Unidades), 0) AS Unidades,\r\n" +
                    "       COUNT(DISTINCT l.VentaId) AS CantidadVentas,\r\n" +
                    "       COALESCE(SUM(l.TomadaNeta), 0) AS LineasNetas",
                    "Lineas l LEFT JOIN Usuarios u ON u.Id = l.VendedorId", donde, "GROUP BY u.Id"));
                // Branches come only through SucursalId; Clave stays NULL and BuildRanking turns a
                // NULL branch into 1.
                qs.Add(Rama("B", 0, "NULL", "NULL", "NULL", "NULL", "l.SucursalId",
                    "COALESCE(SUM(l.Neto), 0) AS Ventas,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 2 THEN l.Neto ELSE 0 END), 0) AS VentasSinCosto,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 1 THEN l.Neto ELSE 0 END), 0) AS VentasSinIva,\r\n" +
                    "       COALESCE(SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END), 0) AS Costo,\r\n" +
                    "       COALESCE(SUM(l.Unidades), 0) AS Unidades,\r\n" +
                    "       COUNT(DISTINCT l.VentaId) AS CantidadVentas,\r\n" +
                    "       COALESCE(SUM(l.TomadaNeta), 0) AS LineasNetas",
                    "Lineas l", donde, "GROUP BY l.SucursalId"));
            }

            if (extras)
            {
                // Unlike the product ranking, a line with a ProductoId counts by that Id as text
                // even when no product row matches; only lines with no ProductoId fall back to the
                // article text.
                string agrupLineasExpr = $"COALESCE({GananciaClaveProductoSql("p")}, CASE WHEN l.ProductoId IS NOT NULL THEN {GananciaTextoSql("l.ProductoId")} " +
                    $"ELSE {GananciaConcatSql("'a:'", "LOWER(TRIM(l.Articulo))")} END)";
                // Counts distinct products among class 2 lines of window 0 and carries that number
                // in the CantidadVentas column; Ventas is 0.
                qs.Add(Rama("S", 0, "NULL", "NULL", "NULL", "NULL", "NULL",
                    Ceros("0", "COUNT(DISTINCT " + agrupLineasExpr + ")"),
                    "Lineas l LEFT JOIN Productos p ON p.Id = l.ProductoId",
                    donde + " AND l.Clase = 2", string.Empty));
                // One X row per window, including window 0. The discount is prorated by the sale's
                // neto/bruto ratio. Example: Descuento -50, Fm 1, NetoMoney 800, BrutoMoney 1000
                // gives 50 × 1 × 0.8 = 40; with no bruto the ratio is 1.
                for (int i = 0; i < ws.Count; i++)
                    qs.Add(Rama("X", i, "NULL", "NULL", "NULL", "NULL", "NULL",
                        Ceros("COALESCE(SUM(ABS(s.Descuento) * s.Fm *\r\n           CASE WHEN COALESCE(r.BrutoMoney, 0) > 0 THEN r.NetoMoney / r.BrutoMoney ELSE 1 END), 0)", "0"),
                        "VentasSel s LEFT JOIN RatioVenta r ON r.VentaId = s.Id",
                        "WHERE s.Descuento <> 0 AND " + GananciaEnVentanaSql("s.FechaHora", i), string.Empty));
            }

            // The lineas CTE is filtered for all ws.Count windows. The RatioVenta CTE is added
            // only with extras, since only the X branches read it.
            return BuildGananciaLineasCte(string.Empty, GananciaVentasWhereDe(ws.Count),
                        extras ? GananciaRatioDescuentosCte : string.Empty) +
                   "\n" + string.Join("\nUNION ALL\n", qs) + ";";
        }

        /// <summary>
        /// Runs the unified query with parameters for every window; each dynamic row is read as a
        /// column dictionary and mapped to FilaMontos.
        /// </summary>
        private async Task<List<FilaMontos>> QueryVentasMontosAsync(
            GananciaContexto ctx, IReadOnlyList<GananciaVentana> ws, bool rankings, bool extras, CancellationToken cancellationToken)
        {
            var filas = await QueryReadAsync<dynamic>(BuildVentasMontosSql(ws, rankings, extras), BuildGananciaParameters(ctx, ws), cancellationToken);
            return filas.Select(f => FilaMontos.Leer((IDictionary<string, object?>)f)).ToList();
        }

        // Suma de los descuentos de la ventana: cada venta con descuento aporta el
        // valor absoluto de su Descuento, por su factor de moneda y por la proporción
        // neto/bruto de sus líneas de montos (clases 2 y 3).
        private async Task<decimal> QueryDescuentosSinRedondearAsync(
            GananciaContexto ctx, GananciaVentana w, CancellationToken cancellationToken)
        {
            // Same prorated discount formula as the X branch, but for a single window filtered by
            // GananciaVentasWhere; SUM inside COALESCE always returns one row.
            string sql = BuildGananciaLineasCte(string.Empty, this.GananciaVentasWhere, GananciaRatioDescuentosCte) + @"
SELECT COALESCE(SUM(ABS(s.Descuento) * s.Fm *
           CASE WHEN COALESCE(r.BrutoMoney, 0) > 0 THEN r.NetoMoney / r.BrutoMoney ELSE 1 END), 0)
FROM VentasSel s
LEFT JOIN RatioVenta r ON r.VentaId = s.Id
WHERE s.Descuento <> 0;";
            // FirstOrDefault gives 0 if the reader returns no row.
            return (await QueryReadAsync<decimal>(sql, BuildGananciaParameters(ctx, w), cancellationToken)).FirstOrDefault();
        }

        // Notas de crédito y débito no anuladas cuya fecha de creación cae en alguna
        // de las ventanas, filtradas por sucursal.
        private string BuildNotasSelCte(int ventanas) => @"NotasSel AS (
    SELECT n.Id AS Id, n.VentaId AS VentaId, LOWER(TRIM(n.TipoNota)) AS TipoNota, n.CreatedUtc AS CreatedUtc,
           n.Total AS Total, n.MonedaId AS MonedaId, n.MonedaCotizacion AS MonedaCotizacion
    FROM NotasAfip n
    LEFT JOIN Ventas nv ON nv.Id = n.VentaId
    WHERE n.CreatedUtc IS NOT NULL
      AND " + GananciaEnAlgunaVentanaSql("n.CreatedUtc", ventanas) + @"
      AND LOWER(TRIM(COALESCE(n.Estado, ''))) <> 'anulada'
      AND LOWER(TRIM(COALESCE(n.TipoNota, ''))) IN ('credito', 'debito')
      AND (@SucursalId IS NULL OR COALESCE(nv.SucursalId, 1) = @SucursalId)
)";

        /// <summary>
        /// Single-window form; wraps the window in an array so it becomes window 0.
        /// </summary>
        private Task<List<NotaGanancia>> CargarNotasGananciaAsync(
            GananciaContexto ctx, GananciaVentana w, bool conItems, CancellationToken cancellationToken)
            => CargarNotasGananciaAsync(ctx, new[] { w }, conItems, cancellationToken);

        private async Task<List<NotaGanancia>> CargarNotasGananciaAsync(
            GananciaContexto ctx, IReadOnlyList<GananciaVentana> ws, bool conItems, CancellationToken cancellationToken)
        {
            // The lineas CTE is limited to sales referenced by the selected notes. RatioVenta
            // gives each sale its money neto/bruto, costs, count of class 1 lines and taken lines.
            // ItemsAgg sums each note's items, and multiplying by 1.0 keeps the sums from being
            // done in integer arithmetic. Fm uses the exchange rate only for USD or DOL with a
            // positive rate; otherwise it is 1.
            string sql = BuildGananciaLineasCte(BuildNotasSelCte(ws.Count), "v.Id IN (SELECT VentaId FROM NotasSel WHERE VentaId IS NOT NULL)", @"RatioVenta AS (
    SELECT l.VentaId AS VentaId,
           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Neto ELSE 0 END) AS NetoMoney,
           SUM(CASE WHEN l.Clase IN (2, 3) THEN l.Bruto ELSE 0 END) AS BrutoMoney,
           SUM(CASE WHEN l.Clase = 3 THEN l.CostoNeto ELSE 0 END) AS CostoNetoSum,
           SUM(CASE WHEN l.Clase = 3 THEN l.CostoBruto ELSE 0 END) AS CostoBrutoSum,
           SUM(CASE WHEN l.Clase = 1 THEN 1 ELSE 0 END) AS LineasSinIva,
           SUM(l.TomadaNeta) AS LineasNetas
    FROM Lineas l
    GROUP BY l.VentaId
),
ItemsAgg AS (
    SELECT ni.NotaId AS NotaId,
           COUNT(*) AS Items,
           SUM(COALESCE(ni.Importe, 0) * 1.0) AS Importe,
           SUM(CASE WHEN COALESCE(ni.CostoUnitario, 0) <= 0 THEN COALESCE(ni.Importe, 0) * 1.0 ELSE 0 END) AS ImporteSinCosto,
           SUM(COALESCE(ni.Cantidad, 0) * 1.0) AS Cantidad,
           SUM(CASE WHEN COALESCE(ni.ReingresarAlStock, 0) <> 0 AND COALESCE(ni.CostoUnitario, 0) > 0
                    THEN ni.Cantidad * ni.CostoUnitario ELSE 0 END) AS CostoReingreso,
           SUM(CASE WHEN COALESCE(ni.CostoUnitario, 0) > 0 THEN ni.Cantidad * ni.CostoUnitario ELSE 0 END) AS CostoTodos
    FROM NotaItems ni
    WHERE ni.NotaId IN (SELECT Id FROM NotasSel)
    GROUP BY ni.NotaId
)") + @"
SELECT n.Id AS NotaId, n.VentaId AS VentaId, n.TipoNota AS TipoNota,
       " + GananciaFechaTextoSql("n.CreatedUtc") + @" AS CreatedUtc,
       (COALESCE(n.Total, 0) * 1.0) AS Total,
       CASE WHEN UPPER(COALESCE(n.MonedaId, '')) IN ('USD', 'DOL') AND COALESCE(n.MonedaCotizacion, 0) > 0
            THEN (n.MonedaCotizacion * 1.0) ELSE 1 END AS Fm,
       CASE WHEN v.Id IS NULL THEN 0 ELSE 1 END AS TieneVenta,
       COALESCE(v.SucursalId, 1) AS SucursalId,
       v.VendedorId AS VendedorId,
       COALESCE(r.NetoMoney, 0) AS NetoMoney, COALESCE(r.BrutoMoney, 0) AS BrutoMoney,
       COALESCE(r.CostoNetoSum, 0) AS CostoNetoSum, COALESCE(r.CostoBrutoSum, 0) AS CostoBrutoSum,
       COALESCE(r.LineasSinIva, 0) AS LineasSinIva, COALESCE(r.LineasNetas, 0) AS LineasNetas,
       COALESCE(ia.Items, 0) AS Items, COALESCE(ia.Importe, 0) AS Importe,
       COALESCE(ia.ImporteSinCosto, 0) AS ImporteSinCosto, COALESCE(ia.Cantidad, 0) AS Cantidad,
       COALESCE(ia.CostoReingreso, 0) AS CostoReingreso, COALESCE(ia.CostoTodos, 0) AS CostoTodos
FROM NotasSel n
LEFT JOIN Ventas v ON v.Id = n.VentaId
LEFT JOIN RatioVenta r ON r.VentaId = n.VentaId
LEFT JOIN ItemsAgg ia ON ia.NotaId = n.Id;";
            // Parameters are built for all windows, matching the window filters inside NotasSel.
            var filas = await QueryReadAsync<FilaNota>(sql, BuildGananciaParameters(ctx, ws), cancellationToken);
            // Every note is built with the current window's offset, whichever windows it falls in.
            var notas = filas.Select(f => new NotaGanancia(f, ctx, ws[0].OffsetMinutes)).ToList();
            // A note joins each window whose range holds its CreatedUtc, both ends inclusive, so
            // overlapping windows can share one note. The ordinal text comparison follows time
            // order only when both sides use the same fixed-width date text.
            foreach (var n in notas)
                for (int i = 0; i < ws.Count; i++)
                    if (string.CompareOrdinal(n.Fila.CreatedUtc, ws[i].DesdeUtc) >= 0 &&
                        string.CompareOrdinal(n.Fila.CreatedUtc, ws[i].HastaUtc) <= 0)
                        n.Ventanas.Add(i);
            // Items cost a second query, so it is skipped when they are not asked for or no note
            // matched.
            if (!conItems || notas.Count == 0)
                return notas;
            // Rebuilds NotasSel with the same window count and parameters, so the items belong to
            // the same note set as the first query.
            string sqlItems = "WITH " + BuildNotasSelCte(ws.Count) + @"
SELECT ni.NotaId AS NotaId, ni.ProductoId AS ProductoId, ni.Articulo AS Articulo,
       (COALESCE(ni.Cantidad, 0) * 1.0) AS Cantidad, (COALESCE(ni.Importe, 0) * 1.0) AS Importe,
       (COALESCE(ni.CostoUnitario, 0) * 1.0) AS CostoUnitario, COALESCE(ni.ReingresarAlStock, 0) AS Reingresar,
       p.Id AS ProductoIdReal, p.Categoria AS Categoria, p.Articulo AS ProductoArticulo, p.Marca AS Marca,
       " + GananciaClaveProductoSql("p") + @" AS ProductoClave
FROM NotaItems ni
JOIN NotasSel n ON n.Id = ni.NotaId
LEFT JOIN Productos p ON p.Id = ni.ProductoId;";
            // The product columns come from a LEFT JOIN, so they are null for items whose product
            // no longer exists; ProductoIdReal tells the two cases apart.
            var items = await QueryReadAsync<FilaNotaItem>(sqlItems, BuildGananciaParameters(ctx, ws), cancellationToken);
            // NotaId is the dictionary key; each item is added to its own note, and items whose
            // note is not in the list are skipped.
            var porNota = notas.ToDictionary(n => n.Fila.NotaId);
            foreach (var it in items)
                if (porNota.TryGetValue(it.NotaId, out var dueña))
                    dueña.Items.Add(it);
            return notas;
        }

        /// <summary>
        /// Every row in filas is added to a group of the given kind, so the caller has to pass only
        /// the rows of the matching ranking branch. Notes are then added on top: by note for seller
        /// and branch, and by item for category and product.
        /// </summary>
        private static List<GananciaGrupo> BuildRanking(GananciaContexto ctx, IEnumerable<FilaMontos> filas, List<NotaGanancia> notas, GananciaGrupoKind kind)
        {
            var grupos = new Dictionary<string, GrupoGananciaTemp>(StringComparer.Ordinal);

            // Get or create. The first caller for a key sets the name, product id, article and
            // brand; later calls with the same key leave them unchanged.
            GrupoGananciaTemp Grupo(string clave, string nombre, int? productoId, string? articulo, string? marca)
            {
                if (!grupos.TryGetValue(clave, out var grupo))
                {
                    grupo = new GrupoGananciaTemp { Clave = clave, Nombre = nombre, ProductoId = productoId, Articulo = articulo, Marca = marca };
                    grupos[clave] = grupo;
                }
                return grupo;
            }

            foreach (var f in filas)
            {
                // Keys here must match the ones the note section builds below, or sales and notes
                // of the same group end up apart.
                GrupoGananciaTemp dst = kind switch
                {
                    GananciaGrupoKind.Producto => Grupo(
                        !string.IsNullOrEmpty(f.Clave) ? f.Clave : ClaveProductoGanancia(f.ProductoId, (f.Nombre ?? string.Empty).Trim().ToLowerInvariant()),
                        NombreProductoGanancia((f.Nombre ?? string.Empty).Trim(), f.Marca), f.ProductoId, (f.Nombre ?? string.Empty).Trim(), f.Marca),
                    GananciaGrupoKind.Categoria => Grupo((f.Clave ?? string.Empty).ToLowerInvariant(), f.Clave ?? string.Empty, null, null, null),
                    GananciaGrupoKind.Vendedor => Grupo(f.Clave ?? ClaveSinVendedorGanancia, f.Nombre ?? GananciaSinVendedor, null, null, null),
                    GananciaGrupoKind.Sucursal => Grupo(f.SucursalId.GetValueOrDefault(1).ToString(CultureInfo.InvariantCulture), NombreSucursalGanancia(ctx, f.SucursalId.GetValueOrDefault(1)), null, null, null),
                    _ => Grupo(f.Clave ?? string.Empty, f.Clave ?? string.Empty, null, null, null),
                };
                // Adds the row's measures to the group accumulator.
                dst.Acum.AddFila(f);
            }

            // Notes need the same kind-specific key rules. Notes loaded without items add nothing
            // to the category and product rankings.
            foreach (var nota in notas)
            {
                switch (kind)
                {
                    case GananciaGrupoKind.Vendedor:
                        // A seller counts only if the id is in ctx.Usuarios; notes with an unknown
                        // or missing seller go to the no-seller group, the same as unmatched sales
                        // rows.
                        bool tieneVendedor = nota.Fila.VendedorId.HasValue && ctx.Usuarios.TryGetValue(nota.Fila.VendedorId.Value, out _);
                        string clave = !tieneVendedor ? ClaveSinVendedorGanancia : nota.Fila.VendedorId!.Value.ToString(CultureInfo.InvariantCulture);
                        nota.AplicarNota(Grupo(clave, !tieneVendedor ? GananciaSinVendedor : ctx.Usuarios[nota.Fila.VendedorId!.Value], null, null, null).Acum);
                        break;
                    case GananciaGrupoKind.Sucursal:
                        // The note's SucursalId already falls back to 1 in SQL, the same default
                        // the sales rows get above.
                        nota.AplicarNota(Grupo(nota.Fila.SucursalId.ToString(CultureInfo.InvariantCulture), NombreSucursalGanancia(ctx, nota.Fila.SucursalId), null, null, null).Acum);
                        break;
                    case GananciaGrupoKind.Categoria:
                        foreach (var it in nota.Items)
                        {
                            // Category keys are lowercased, so an item in 'Bebidas' lands in the
                            // same group as sales grouped under 'bebidas'.
                            string catNombre = string.IsNullOrWhiteSpace(it.Categoria) ? GananciaSinCategoria : it.Categoria.Trim();
                            nota.AplicarItem(Grupo(catNombre.ToLowerInvariant(), catNombre, null, null, null).Acum, it);
                        }
                        break;
                    case GananciaGrupoKind.Producto:
                        foreach (var it in nota.Items)
                        {
                            // An item counts as an existing product only when the product row was
                            // found and has a non-blank article; otherwise its own article text is
                            // the name.
                            bool productoExiste = it.ProductoIdReal.HasValue && !string.IsNullOrWhiteSpace(it.ProductoArticulo);
                            string nombreGrupo = productoExiste ? it.ProductoArticulo!.Trim() : it.Articulo.Trim();
                            string nombreMostrar = productoExiste ? NombreProductoGanancia(nombreGrupo, it.Marca) : nombreGrupo;
                            // Example: product 42 with no key gives key "42", the same as a sales
                            // row with ProductoId 42. An item with no product and article "
                            // Tornillo " gives "a:tornillo", matching the SQL 'a:' key.
                            nota.AplicarItem(Grupo(!string.IsNullOrEmpty(it.ProductoClave) ? it.ProductoClave : ClaveProductoGanancia(it.ProductoIdReal, it.ProductoIdReal.HasValue ? string.Empty : it.Articulo.Trim().ToLowerInvariant()), nombreMostrar,
                                it.ProductoIdReal, nombreGrupo, productoExiste ? it.Marca : null).Acum, it);
                        }
                        break;
                }
            }
            // Each group's accumulator fills its result. The order is highest Ganancia first, and
            // ties are broken by name in the current culture, ignoring case.
            return grupos.Values
                .Select(g => g.Acum.Fill(new GananciaGrupo { Clave = g.Clave, Nombre = g.Nombre, ProductoId = g.ProductoId, Articulo = g.Articulo, Marca = g.Marca }))
                .OrderByDescending(g => g.Ganancia)
                .ThenBy(g => g.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Example: id 42 gives "42"; no id with key "tornillo" gives "a:tornillo"; a null key
        /// gives "a:".
        /// </summary>
        private static string ClaveProductoGanancia(int? productoId, string articuloKey) =>
            productoId.HasValue ? productoId.Value.ToString(CultureInfo.InvariantCulture) : "a:" + (articuloKey ?? string.Empty);

        // Totales de ganancia de un período: ventas por líneas más las notas de
        // crédito y débito que caen en él, en una sola ventana.
        private async Task<GananciaComparacion> ComparacionAsync(GananciaContexto ctx, DateTime desde, DateTime hasta, CancellationToken cancellationToken)
        {
            // Uses a single window, so the query makes one D row per day and no T rows, rankings
            // or extras.
            var ventanas = new List<GananciaVentana> { CrearVentanaGanancia(desde, hasta) };
            List<FilaMontos> filas = await QueryVentasMontosAsync(ctx, ventanas, rankings: false, extras: false, cancellationToken);
            // Items are not needed for totals; AplicarNota works at the note level.
            List<NotaGanancia> notas = await CargarNotasGananciaAsync(ctx, ventanas, conItems: false, cancellationToken);
            // Window 0 takes the D rows, so the daily rows are summed into the period total.
            return ArmarComparacion(ventanas[0], 0, filas, notas);
        }

        // Arma los totales de una ventana a partir de las filas y notas de todas las
        // ventanas: la ventana 0 toma las filas de tipo "D" y las demás las de tipo
        // "T"; luego aplica las notas que caen en ella.
        private static GananciaComparacion ArmarComparacion(
            GananciaVentana w, int ventana, List<FilaMontos> filas, List<NotaGanancia> notas)
        {
            // Fresh accumulator per call, so building several windows from the same rows never
            // mixes them.
            var acum = new GananciaAcum();
            string tipo = ventana == 0 ? "D" : "T";
            // Window 0 adds up its daily D rows; any other window has exactly one T row.
            foreach (var f in filas.Where(f => f.Tipo == tipo && f.Ventana == ventana))
                acum.AddFila(f);
            // A note in several overlapping windows is added to each of them.
            foreach (var n in notas.Where(nota => nota.Ventanas.Contains(ventana)))
                n.AplicarNota(acum);
            return new GananciaComparacion { Desde = w.Desde, Hasta = w.Hasta, Totales = acum.Fill(new GananciaMontos()) };
        }
    }
}
