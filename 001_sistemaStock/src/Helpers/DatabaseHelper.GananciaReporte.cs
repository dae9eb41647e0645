/*
 * Builds the profit report for a date range, and optionally for the previous period and for the
 * same period a year earlier. GetGananciaReporteAsync prepares a context, creates one UTC window
 * per period, and loads notes and typed amount rows for all windows at once. It then folds the
 * window-0 daily rows and notes into per-bucket and total accumulators. The private helpers emit
 * SQL that differs between SQLite and MySQL, the shared sales-lines CTE, and Dapper parameters.
 * Window i gets a named pair of UTC bounds, so the parameters and the WHERE fragments must be
 * built from the same window count.
 */
using Dapper;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static sistemaStock.Helpers.DatabaseHelper;
using Microsoft.Data.Sqlite;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        public async Task<GananciaReporte> GetGananciaReporteAsync(GananciaConsulta consulta, CancellationToken cancellationToken = default)
        {
            var prep = await PrepararGananciaAsync(consulta, cancellationToken);
            var desde = prep.Desde;
            var hasta = prep.Hasta;
            var ajustes = prep.Ajustes;
            string? pais = prep.Pais;
            bool esUy = prep.EsUy;
            var ctx = prep.Ctx;
            // Window order is relied on later: index 0 is the requested range, 1 the previous
            // period and 2 the same period a year earlier. Amount rows are filtered by Ventana ==
            // 0, and ventanas[1] and ventanas[2] are read for comparisons.
            var ventanas = new List<GananciaVentana> { CrearVentanaGanancia(desde, hasta) };
            if (consulta.IncluirComparaciones)
            {
                var anterior = GananciaCalendario.PeriodoAnterior(desde, hasta);
                var anio = GananciaCalendario.MismoPeriodoAnioAnterior(desde, hasta);
                ventanas.Add(CrearVentanaGanancia(anterior.Desde, anterior.Hasta));
                ventanas.Add(CrearVentanaGanancia(anio.Desde, anio.Hasta));
            }

            var todasLasNotas = await CargarNotasGananciaAsync(
                ctx,
                ventanas,
                consulta.IncluirRankings,
                cancellationToken);

            // A note can belong to several windows, so only notes tagged with window 0 feed the
            // main totals and rankings. The full list is kept for the comparison windows.
            var notas = todasLasNotas.Where(n => n.Ventanas.Contains(0)).ToList();

            // Each amount row carries a Tipo that the code below splits on: "D" rows are per-day
            // with the date in Clave, "X" rows are discounts, "S" rows count products without
            // cost, and "C", "P", "V" and "B" rows feed the four rankings.
            var montos = await QueryVentasMontosAsync(
                ctx,
                ventanas,
                consulta.IncluirRankings,
                extras: true,
                cancellationToken: cancellationToken);

            // Buckets are keyed by their start date. BucketDe takes the last range starting on or
            // before the day, so with starts on days 1, 8 and 15, day 10 lands in the bucket for
            // day 8. A day earlier than every start makes Last throw.
            var rangos = GananciaCalendario.BuildBuckets(desde, hasta, consulta.Agrupacion);
            var porBucket = rangos.ToDictionary(r => r.Desde, _ => new GananciaAcum());

            GananciaAcum BucketDe(DateTime dia) => porBucket[rangos.Last(r => r.Desde <= dia).Desde];

            var totalAcum = new GananciaAcum();
            foreach (var f in montos.Where(f => f.Tipo == "D" && f.Ventana == 0))
            {
                // Rows without a date key are skipped. Any other key must be exactly yyyy-MM-dd,
                // or ParseExact throws FormatException.
                if (string.IsNullOrEmpty(f.Clave)) continue;
                var dia = DateTime.ParseExact(f.Clave, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                BucketDe(dia).AddFila(f);
                totalAcum.AddFila(f);
            }

            // Each note is applied twice, to its day's bucket and to the total. Credit notes also
            // add their used amount to the credit total. When a credit note is not marked Aparte,
            // its reentry cost is scaled by CostRatio and added to returned cost: a reentry cost
            // of 200 with a ratio of 0.5 adds 100.
            decimal creditoTotal = 0m, debitoTotal = 0m, devueltoTotal = 0m;
            foreach (var nota in notas)
            {
                nota.AplicarNota(BucketDe(nota.Dia));
                nota.AplicarNota(totalAcum);
                if (nota.EsCredito)
                {
                    creditoTotal += nota.MontoUsado;
                    if (!nota.Aparte)
                        devueltoTotal += nota.Fila.CostoReingreso * nota.CostRatio;
                }
                else debitoTotal += nota.MontoUsado;
            }

            // Note totals, returned cost and discounts are rounded to two decimals away from zero,
            // so 10.125 becomes 10.13. Discounts use only window-0 "X" rows. ProductosSinCosto
            // sums "S" rows without a window filter.
            var reporte = new GananciaReporte
            {
                Desde = desde,
                Hasta = hasta,
                Agrupacion = consulta.Agrupacion,
                Pais = pais,
                Ajustes = ajustes,
                EsResponsableInscripto = !esUy
                    && EsCondicionResponsableInscripto(IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor)),
                CalculoSinIva = totalAcum.TomadaNeta,
                Totales = totalAcum.Fill(new GananciaMontos()),
                NotasCredito = decimal.Round(creditoTotal, 2, MidpointRounding.AwayFromZero),
                NotasDebito = decimal.Round(debitoTotal, 2, MidpointRounding.AwayFromZero),
                CostoDevuelto = decimal.Round(devueltoTotal, 2, MidpointRounding.AwayFromZero),
                Periodos = rangos.Select(r => porBucket[r.Desde].ToPeriodo(
                    r.Desde, r.Hasta, GananciaCalendario.Etiqueta(r.Desde, r.Hasta, consulta.Agrupacion))).ToList(),
                Descuentos = decimal.Round(montos
                    .Where(f => f.Tipo == "X" && f.Ventana == 0).Sum(f => f.Ventas), 2, MidpointRounding.AwayFromZero),
                ProductosSinCosto = montos
                    .Where(f => f.Tipo == "S").Sum(f => f.CantidadVentas)
            };
            // Outside Uruguay, the VAT question is needed only for a Responsable Inscripto emitter
            // whose CostosIncluyenIva setting is still unset. In Uruguay, it is needed while
            // UySinIvaGestion is unanswered, or when that is true and CostosIncluyenIva is unset.
            reporte.RequierePreguntaIva = !esUy
                ? (reporte.EsResponsableInscripto && ajustes.CostosIncluyenIva is null)
                : (ajustes.UySinIvaGestion is null
                    || (ajustes.UySinIvaGestion == true && ajustes.CostosIncluyenIva is null));

            // Rankings receive the window-0 notes so that returns and debits adjust each category,
            // product, seller and branch.
            if (consulta.IncluirRankings)
            {
                reporte.PorCategoria = BuildRanking(ctx, montos.Where(f => f.Tipo == "C"), notas, GananciaGrupoKind.Categoria);
                reporte.PorProducto = BuildRanking(ctx, montos.Where(f => f.Tipo == "P"), notas, GananciaGrupoKind.Producto);
                reporte.PorVendedor = BuildRanking(ctx, montos.Where(f => f.Tipo == "V"), notas, GananciaGrupoKind.Vendedor);
                reporte.PorSucursal = BuildRanking(ctx, montos.Where(f => f.Tipo == "B"), notas, GananciaGrupoKind.Sucursal);
            }

            if (consulta.IncluirComparaciones)
            {
                // Comparisons get the whole note list plus the window index, so each one selects
                // its own notes and rows.
                reporte.Anterior = ArmarComparacion(ventanas[1], 1, montos, todasLasNotas);
                reporte.AnioAnterior = ArmarComparacion(ventanas[2], 2, montos, todasLasNotas);
            }

            // A Hoy value in the query overrides the current Argentina time, and only its date
            // part is used. The projection starts from the unrounded profit so that rounding does
            // not compound.
            var hoy = (consulta.Hoy ?? ArgentinaTimeHelper.Now).Date;
            reporte.Proyeccion = GananciaCalendario.Proyectar(
                desde, hasta, hoy, totalAcum.GananciaSinRedondear, ajustes.MetaMensual);
            return reporte;
        }


        #region Helpers módulo Ganancias

        /// <summary>
        /// El preset "Responsable Inscripto" del emisor es lo que habilita discriminar IVA en el
        /// reporte. El cálculo se ancla a la condición vigente en el momento del reporte.
        /// </summary>
        private static bool EsCondicionResponsableInscripto(string condicion)
        {
            // Null or blank conditions are false. The match is case-insensitive and needs both
            // substrings, so "iva responsable inscripto" is true and "Monotributo" is false.
            if (string.IsNullOrWhiteSpace(condicion)) return false;
            var c = condicion.Trim().ToUpperInvariant();
            return c.Contains("RESPONSABLE", StringComparison.Ordinal)
                && c.Contains("INSCRIP", StringComparison.Ordinal);
        }

        /// <summary>Rango en UTC para una ventana [desde, hasta] en fecha local de Argentina,
        /// cerrado al final del último día.</summary>
        private static GananciaVentana CrearVentanaGanancia(DateTime desde, DateTime hasta)
        {
            // The upper bound is pushed to 23:59:59 of the last day, so the whole final day falls
            // inside the inclusive range.
            var desdeDate = desde.Date;
            var (ventasDesde, ventasHasta) = NormalizeFechaHoraRangeUtc(desdeDate, hasta.Date.AddDays(1).AddSeconds(-1));
            var desdeService = ArgentinaTimeHelper.FromArgentinaLocalToUtc(desde.Date);
            // The offset is local midnight minus its UTC equivalent, in minutes. If the conversion
            // returns a time three hours later, the offset is -180. SQL adds it back to stored
            // timestamps to recover the local day.
            var offset = (int)Math.Round((desde.Date - desdeService).TotalMinutes);
            return new GananciaVentana
            {
                Desde = desde.Date,
                Hasta = hasta.Date,
                DesdeUtc = ventasDesde,
                HastaUtc = ventasHasta,
                OffsetMinutes = offset,
            };
        }

        /// <summary>
        /// This overload wraps a single window, so it produces only DesdeUtc and HastaUtc.
        /// </summary>
        private static DynamicParameters BuildGananciaParameters(GananciaContexto ctx, GananciaVentana w)
            => BuildGananciaParameters(ctx, new[] { w });

        /// <summary>Parámetros compartidos del cálculo; se agrega un par DesdeUtc/HastaUtc por
        /// ventana (DesdeUtc, Desde1Utc, Desde2Utc...) — la ventana 0 usa los nombres originales.</summary>
        private static DynamicParameters BuildGananciaParameters(GananciaContexto ctx, IReadOnlyList<GananciaVentana> ws)
        {
            var p = new DynamicParameters();
            for (var i = 0; i < ws.Count; i++)
            {
                // Bounds are sent as strings. On SQLite they are compared as text against the
                // normalized "yyyy-MM-dd HH:mm:ss" column.
                p.Add(NombreDesdeUtc(i), ws[i].DesdeUtc, DbType.String);
                p.Add(NombreHastaUtc(i), ws[i].HastaUtc, DbType.String);
            }
            // Flags are sent as 0 or 1 integers, so the SQL tests such as "@EsAr = 1" behave the
            // same on both engines.
            p.Add("EsAr", ctx.EsAr ? 1 : 0, DbType.Int32);
            p.Add("EsUy", ctx.EsUy ? 1 : 0, DbType.Int32);
            p.Add("UySinIva", ctx.UySinIva ? 1 : 0, DbType.Int32);
            p.Add("CostosIva", ctx.CostosIncluyenIva ? 1 : 0, DbType.Int32);
            p.Add("EmisorUltima", ctx.EmisorUltima, DbType.String);
            // Only window 0's offset is sent, so every window is shifted to local days with the
            // same offset.
            p.Add("OffsetMinutes", ws[0].OffsetMinutes, DbType.Int32);
            p.Add("SucursalId", ctx.SucursalId, DbType.Int32);
            return p;
        }

        /// <summary>
        /// Window 0 keeps the plain names and the others embed their index: 0 gives "DesdeUtc" and
        /// 2 gives "Desde2Utc".
        /// </summary>
        private static string NombreDesdeUtc(int ventana) => ventana == 0 ? "DesdeUtc" : "Desde" + ventana.ToString(CultureInfo.InvariantCulture) + "Utc";
        private static string NombreHastaUtc(int ventana) => ventana == 0 ? "HastaUtc" : "Hasta" + ventana.ToString(CultureInfo.InvariantCulture) + "Utc";

        /// <summary>
        /// Carga el emisor por omisión, la condición del último emisor y los nombres de usuarios
        /// y sucursales en el contexto. Devuelve el emisor por omisión.
        /// </summary>
        private async Task<string?> CargarEntornoGananciaAsync(GananciaContexto ctx, CancellationToken cancellationToken)
        {
            List<dynamic> filas;
            // The query built with true is tried first. Any failure other than cancellation
            // retries with the false variant, while cancellation still propagates.
            try { filas = await QueryReadAsync<dynamic>(BuildGananciaResumenEmpresaSql(true), null, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                filas = await QueryReadAsync<dynamic>(BuildGananciaResumenEmpresaSql(false), null, cancellationToken);
            }

            string? emisor = null;
            ctx.Usuarios = new Dictionary<int, string>();
            ctx.Sucursales = new Dictionary<int, string>();
            // Each row has Tipo, Clave and Valor. "P" gives the default emitter that is returned,
            // and "E" gives the last emitter condition. "U" and "S" map numeric ids to names:
            // non-numeric ids are skipped, repeated ids keep the last name, a null name becomes
            // empty, and unknown types are ignored.
            foreach (var fila in filas.Select(f => (IDictionary<string, object>)f))
            {
                var tipo = Convert.ToString(fila["Tipo"], CultureInfo.InvariantCulture) ?? string.Empty;
                var clave = fila["Clave"] == null || fila["Clave"] is DBNull
                    ? null : Convert.ToString(fila["Clave"], CultureInfo.InvariantCulture);
                var valor = fila["Valor"] == null || fila["Valor"] is DBNull
                    ? null : Convert.ToString(fila["Valor"], CultureInfo.InvariantCulture);
                switch (tipo)
                {
                    case "P":
                        emisor = clave;
                        break;
                    case "E":
                        ctx.EmisorUltima = clave;
                        break;
                    case "U":
                        if (int.TryParse(clave, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid))
                            ctx.Usuarios[uid] = valor ?? string.Empty;
                        break;
                    case "S":
                        if (int.TryParse(clave, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sid))
                            ctx.Sucursales[sid] = valor ?? string.Empty;
                        break;
                }
            }
            return emisor;
        }

        /// <summary>
        /// En MySQL convierte una expresión de texto a utf8mb4_unicode_ci para poder combinarla
        /// con otras de distinto collation; en SQLite queda tal cual.
        /// </summary>
        private string GananciaTextoUnionSql(string expr) =>
            GananciaEsSqlite
                ? expr
                : "CONVERT((" + expr + ") USING utf8mb4) COLLATE utf8mb4_unicode_ci";

        /// <summary>
        /// A missing or blank name falls back to a generated label, so id 3 gives "Sucursal 3".
        /// </summary>
        private static string NombreSucursalGanancia(GananciaContexto ctx, int id)
        {
            return ctx.Sucursales.TryGetValue(id, out var nombre) && !string.IsNullOrWhiteSpace(nombre)
                ? nombre
                : "Sucursal " + id.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The brand is trimmed and appended after a space, so "Remera" with " Azul " gives "Remera
        /// Azul". A blank brand leaves the article alone.
        /// </summary>
        private static string NombreProductoGanancia(string articulo, string marca)
            => string.IsNullOrWhiteSpace(marca) ? articulo : articulo + " " + marca.Trim();

        /// <summary>true si el motor activo es SQLite.</summary>
        private bool GananciaEsSqlite => _engine.Equals("SQLite", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// En SQLite normaliza la fecha a texto "yyyy-MM-dd HH:mm:ss"; en MySQL la columna
        /// se usa tal cual.
        /// </summary>
        private string GananciaFechaNormSql(string column)
        {
            // SQLite may store ISO text with a "T" separator and fractional seconds. Cutting to 19
            // characters and replacing "T" with a space makes plain text comparison against the
            // bounds line up.
            return GananciaEsSqlite
                ? $"REPLACE(SUBSTR(CAST({column} AS TEXT), 1, 19), 'T', ' ')"
                : column;
        }

        private string GananciaDiaLocalSql(string column, int offsetMinutes)
        {
            if (!GananciaEsSqlite)
                return $"DATE_FORMAT(TIMESTAMPADD(MINUTE, @OffsetMinutes, {column}), '%Y-%m-%d')";

            // SQLite modifiers need an explicit sign for non-negative values: 0 gives "+0 minutes"
            // and -180 gives "-180 minutes".
            var signo = offsetMinutes >= 0 ? "+" : "";
            return $"DATE({GananciaFechaNormSql(column)}, '{signo}{offsetMinutes.ToString(CultureInfo.InvariantCulture)} minutes')";
        }

        /// <summary>
        /// SQLite casts to TEXT and MySQL to CHAR, so ids can be concatenated and collated as text.
        /// </summary>
        private string GananciaTextoSql(string column) =>
            GananciaEsSqlite ? $"CAST({column} AS TEXT)" : $"CAST({column} AS CHAR)";

        /// <summary>
        /// MySQL formats the date to the same 19-character layout that SQLite gets from
        /// normalization.
        /// </summary>
        private string GananciaFechaTextoSql(string column) =>
            GananciaEsSqlite ? GananciaFechaNormSql(column) : $"DATE_FORMAT({column}, '%Y-%m-%d %H:%i:%s')";

        /// <summary>
        /// SQLite uses the || operator and MySQL uses CONCAT.
        /// </summary>
        private string GananciaConcatSql(string left, string right) =>
            GananciaEsSqlite ? $"({left} || {right})" : $"CONCAT({left}, {right})";

        /// <summary>
        /// Identifies a product by code, size, color and branch, with a null branch treated as 1.
        /// The U+001F separator keeps adjacent fields from merging, so "A"+"BC" and "AB"+"C" stay
        /// distinct.
        /// </summary>
        private string GananciaClaveProductoSql(string alias)
        {
            var variantes = VariantModeHelper.AreVariantsEnabled();
            var separador = "'\u001F'";
            var sucursalExpr = GananciaTextoUnionSql(GananciaTextoSql($"COALESCE({alias}.SucursalId, 1)"));
            var partes = new[]
            {
                "'codigo:'",
                ProductoIdentidad.SqlCodigo(alias),
                separador,
                ProductoIdentidad.SqlTalle(alias, variantes),
                separador,
                ProductoIdentidad.SqlColor(alias, variantes),
                separador,
                sucursalExpr
            };
            // El agrupador colapsa código+talle+color+sucursal; con variantes se excluyen además
            // los productos que son padres de variantes.
            var condiciones = variantes
                ? " AND " + GananciaSinPadresDeVariantesSql.Replace("p.Id", alias + ".Id")
                : string.Empty;
            // Aggregate folds the parts left to right into nested concatenations. The key is NULL
            // when there is no product row or the product has no code. With variants enabled, it
            // is also NULL for variant parents, which requires the filter fragment to use the
            // alias "p".
            return $"CASE WHEN {alias}.Id IS NOT NULL AND NOT ({ProductoIdentidad.SqlSinCodigo(alias)}){condiciones} THEN {partes.Aggregate((acumulado, parte) => GananciaConcatSql(acumulado, parte))} ELSE NULL END";
        }

        /// <summary>
        /// CTE compartido del detalle de ventas (sin punto y coma final: los bloques se
        /// concatenan entre sí). Normaliza por VENTA las reglas de gestión: Neta = emisor
        /// Responsable Inscripto en Argentina con comprobante distinto de 11/12/13; D = (1 + alícuota)
        /// cuando la venta es neta o (1 + iva gestión) en Uruguay sin IVA gestionado;
        /// Fa = prorrateo del total final de la venta sobre sus líneas; Fm = moneda a pesos
        /// (1 si es en pesos); el recargo se excluye cuando hay otras líneas con importe.
        /// </summary>
        private static string BuildGananciaLineasCte(string pre, string ventasWhere, string post)
        {
            // Sales with no branch count as branch 1, the same default that the product key and
            // the WHERE filter use.
            const int sucursalDefault = 1;
            // Optional extra CTEs are joined with commas before VentasSel (pre) and after Lineas
            // (post). Blank blocks add nothing, so the WITH clause stays valid.
            var preComun = string.IsNullOrWhiteSpace(pre) ? string.Empty : pre + ",\n";
            var postComun = string.IsNullOrWhiteSpace(post) ? string.Empty : ",\n" + post;
            // Fa spreads the final total over lines: items of 1000 with a final total of 900 give
            // 0.9, so a 500 line becomes 450. A recargo is dropped when other items exist, and its
            // value reaches them through Fa. D of 1.21 for a 21% rate turns a gross of 121 into a
            // net of 100. Clase 1 is Uruguay VAT-free without a rate, 2 is zero cost, and 3 is the
            // rest. Cost is divided by D only when costs include VAT.
            return $@"WITH {preComun}VentasSel AS (
    SELECT v.Id AS Id,
           COALESCE(v.SucursalId, {sucursalDefault}) AS SucursalId,
           v.FechaHora AS FechaHora,
           v.VendedorId AS VendedorId,
           (COALESCE(v.TotalFinal, 0) * 1.0) AS TotalFinal,
           (COALESCE(v.Descuento, 0) * 1.0) AS Descuento,
           CASE WHEN UPPER(COALESCE(v.MonedaId, '')) IN ('USD', 'DOL') AND COALESCE(v.MonedaCotizacion, 0) > 0
                THEN (v.MonedaCotizacion * 1.0) ELSE 1 END AS Fm,
           CASE WHEN @EsAr = 1 AND COALESCE(v.TipoComprobanteAfip, 0) NOT IN (11, 12, 13)
                 AND UPPER(COALESCE(NULLIF(TRIM(v.EmisorCondicionIva), ''), @EmisorUltima, '')) LIKE '%RESPONSABLE%'
                 AND UPPER(COALESCE(NULLIF(TRIM(v.EmisorCondicionIva), ''), @EmisorUltima, '')) LIKE '%INSCRIP%'
                THEN 1 ELSE 0 END AS Neta
    FROM Ventas v
    WHERE {ventasWhere}
),
TotVenta AS (
    SELECT vi.VentaId AS VentaId,
           SUM(vi.Importe * 1.0) AS Items,
           SUM(CASE WHEN LOWER(TRIM(vi.Articulo)) = 'recargo' THEN vi.Importe * 1.0 ELSE 0 END) AS Recargos
    FROM VentaItems vi
    JOIN VentasSel s ON s.Id = vi.VentaId
    GROUP BY vi.VentaId
),
LineasRaw AS (
    SELECT vi.Id AS ItemId, s.Id AS VentaId, s.SucursalId AS SucursalId, s.VendedorId AS VendedorId, s.FechaHora AS FechaHora,
           s.Fm AS Fm, s.Neta AS Neta, vi.ProductoId AS ProductoId, vi.Articulo AS Articulo, vi.Cantidad AS Cantidad,
           CASE WHEN LOWER(TRIM(vi.Articulo)) = 'recargo' THEN 1 ELSE 0 END AS EsRecargo,
           CASE WHEN LOWER(TRIM(vi.Articulo)) = 'recargo' AND (t.Items - t.Recargos) > 0 THEN 1 ELSE 0 END AS Anulada,
           CASE WHEN (t.Items - t.Recargos) > 0 THEN
                    (CASE WHEN LOWER(TRIM(vi.Articulo)) = 'recargo' THEN 0 ELSE s.TotalFinal / (t.Items - t.Recargos) END)
                ELSE (CASE WHEN t.Items <= 0 THEN 1 ELSE s.TotalFinal / t.Items END) END AS Fa,
           (vi.Importe * 1.0) AS Importe,
           (COALESCE(vi.CostoUnitarioAlVender, 0) * 1.0) AS CostoUnit,
           vi.AlicuotaIvaAplicada AS Alicuota,
           vi.IvaGestionPorcentaje AS IvaGestion
    FROM VentaItems vi
    JOIN VentasSel s ON s.Id = vi.VentaId
    JOIN TotVenta t ON t.VentaId = vi.VentaId
),
Lineas AS (
    SELECT x.ItemId AS ItemId, x.VentaId AS VentaId, x.SucursalId AS SucursalId, x.VendedorId AS VendedorId, x.FechaHora AS FechaHora,
           x.ProductoId AS ProductoId, x.Articulo AS Articulo, x.EsRecargo AS EsRecargo, x.Unidades AS Unidades,
           x.Bruto AS Bruto, x.CostoBruto AS CostoBruto, x.Clase AS Clase, x.TomadaNeta AS TomadaNeta,
           x.ImporteLinea AS ImporteLinea, x.FmLinea AS FmLinea, x.D AS Divisor,
           (x.Bruto / x.D) AS Neto,
           (CASE WHEN @CostosIva = 1 THEN x.CostoBruto / x.D ELSE x.CostoBruto END) AS CostoNeto
    FROM (
        SELECT r.ItemId AS ItemId, r.VentaId AS VentaId, r.SucursalId AS SucursalId, r.VendedorId AS VendedorId, r.FechaHora AS FechaHora,
               r.ProductoId AS ProductoId, r.Articulo AS Articulo, r.EsRecargo AS EsRecargo, r.Cantidad AS Unidades,
               (r.Importe * r.Fa * r.Fm) AS Bruto,
               r.Importe AS ImporteLinea, r.Fm AS FmLinea,
               (r.Cantidad * r.CostoUnit) AS CostoBruto,
               CASE WHEN r.Neta = 1 THEN (1 + COALESCE(r.Alicuota, 0) / 100.0)
                    WHEN @EsUy = 1 AND @UySinIva = 1 AND r.IvaGestion IS NOT NULL THEN (1 + r.IvaGestion / 100.0)
                    ELSE 1 END AS D,
               CASE WHEN @EsUy = 1 AND @UySinIva = 1 AND r.IvaGestion IS NULL THEN 1
                    WHEN r.CostoUnit <= 0 THEN 2
                    ELSE 3 END AS Clase,
               CASE WHEN r.Neta = 1 OR (@EsUy = 1 AND @UySinIva = 1 AND r.IvaGestion IS NOT NULL) THEN 1 ELSE 0 END AS TomadaNeta
        FROM LineasRaw r
        WHERE r.Anulada = 0
    ) x
){postComun}
";
        }

        /// <summary>Condición de rango inclusiva de una columna de fecha sobre una ventana. Cada
        /// ventana (actual, anterior, mismo período del año pasado) tiene su propio par de parámetros.</summary>
        private string GananciaEnVentanaSql(string column, int ventana)
        {
            // Both ends are inclusive, matching the 23:59:59 upper bound set when the window is
            // created.
            var columna = GananciaFechaNormSql(column);
            return $"({columna} >= @{NombreDesdeUtc(ventana)} AND {columna} <= @{NombreHastaUtc(ventana)})";
        }

        /// <summary>Disjunción (OR) de las ventanas para el WHERE de Ventas.</summary>
        private string GananciaEnAlgunaVentanaSql(string column, int cantidad)
            => "(" + string.Join(" OR ", Enumerable.Range(0, cantidad).Select(i => GananciaEnVentanaSql(column, i))) + ")";

        /// <summary>Filtro de Ventas para varias ventanas: excluye presupuestos y filtra por sucursal.</summary>
        private string GananciaVentasWhereDe(int ventanas) =>
            GananciaEnAlgunaVentanaSql("v.FechaHora", ventanas)
            + " AND COALESCE(v.EsPresupuesto, 0) = 0 AND (@SucursalId IS NULL OR COALESCE(v.SucursalId, 1) = @SucursalId)";

        /// <summary>
        /// Single-window filter. It uses the window-0 parameter names, which also exist in
        /// multi-window parameter sets.
        /// </summary>
        private string GananciaVentasWhere => GananciaVentasWhereDe(1);

        #endregion

    }
}
