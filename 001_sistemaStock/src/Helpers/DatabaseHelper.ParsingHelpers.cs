/*
 * Static helpers for the stock database layer: classifying cash-note rows, turning stored
 * payment-method text into payment lines, adding signed amounts into per-method and per-currency
 * totals, building Dapper parameter sets for sale-item inserts, parsing stored date strings and
 * choosing a sale's display date, trace logging, and building the profit-summary SQL. No shared
 * fields are read except `_engine`. Callers pass in dictionaries or ref context values
 * (`ctx.dict`, `state.grupos`), and these are changed in place. ResolveVentaBaseDate combines the
 * date parsers, EsTicketEditado and CombineDateWithReferenceTime to produce one display date.
 */
using Dapper;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// A row is eligible only if it already qualifies as a fiscal invoice. It is then rejected
        /// if it is linked to a balance-in-favour sale, or if its credit modality is SaldoAFavor or
        /// CuentaCorriente in any letter case. A null modality passes, because string.Equals with
        /// null is false.
        /// </summary>
        private static bool PuedeConsultarComoNotaCredito(NotaCajaRaw fila)
        {
            if (!PuedeConsultarComoFacturaFiscal(fila)) return false;
            if (fila.SaldoAFavorEnVentaId.HasValue) return false;
            if (string.Equals(fila.ModalidadCredito, "SaldoAFavor", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(fila.ModalidadCredito, "CuentaCorriente", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// The structured parser is tried first. If it yields nothing and the text is blank, the
        /// result is empty. Text starting with [ or { is treated as failed structured data, so it
        /// is not used as a method name. Any other text becomes a single line carrying the whole
        /// total, e.g. "Efectivo" with Total 1500 gives one line, Efectivo 1500.
        /// </summary>
        private static IReadOnlyList<PagoDetalle> ParsePagosReporteRow(NotaCajaRaw fila)
        {
            var parsed = MetodoPagoParser.Parse(fila.MetodoPago);
            if (parsed.Count > 0) return parsed;
            if (string.IsNullOrWhiteSpace(fila.MetodoPago)) return Array.Empty<PagoDetalle>();

            var raw = fila.MetodoPago.Trim();
            if (raw.StartsWith("[", StringComparison.Ordinal) || raw.StartsWith("{", StringComparison.Ordinal))
                return Array.Empty<PagoDetalle>();

            return new[] { new PagoDetalle { Metodo = raw, Monto = fila.Total } };
        }

        internal static void AddMetodoDelta(Dictionary<string, MetodoPagoImpactoCaja> dict, string? metodo, decimal delta)
        {
            // Blank methods and zero deltas are ignored, so they never create an entry or bump the
            // count.
            if (string.IsNullOrWhiteSpace(metodo) || delta == 0m) return;
            // The key is trimmed, so " Tarjeta" and "Tarjeta" add into the same row.
            var key = metodo.Trim();
            if (!dict.TryGetValue(key, out var row))
            {
                dict[key] = new MetodoPagoImpactoCaja
                {
                    MetodoPago = key,
                    TotalDelta = RoundCaja(delta),
                    CantidadMovimientos = 1
                };
                return;
            }

            // Rounding runs after every addition, so the total is rounded step by step. For
            // example, deltas 100 then -30 leave TotalDelta 70 and CantidadMovimientos 2.
            row.TotalDelta = RoundCaja(row.TotalDelta + delta);
            row.CantidadMovimientos++;
        }

        /// <summary>
        /// Rows are keyed by display code, so different currency ids that share a display code add
        /// into one row. Unlike the per-method total, no movement count is kept.
        /// </summary>
        internal static void AddMonedaDelta(Dictionary<string, MonedaImpactoCaja> dict, string? monedaId, decimal delta)
        {
            if (string.IsNullOrWhiteSpace(monedaId) || delta == 0m) return;
            var key = CurrencyFormatter.GetDisplayCode(monedaId);
            if (!dict.TryGetValue(key, out var row))
            {
                dict[key] = new MonedaImpactoCaja { Moneda = key, TotalDelta = RoundCaja(delta) };
                return;
            }

            row.TotalDelta = RoundCaja(row.TotalDelta + delta);
        }

        /// <summary>
        /// A whitespace-only preferred value falls back; a non-blank preferred value is returned
        /// untrimmed.
        /// </summary>
        internal static string ResolvePreferredTextValue(string? preferredValue, string fallbackValue)
            => string.IsNullOrWhiteSpace(preferredValue) ? fallbackValue : preferredValue;

        /// <summary>
        /// Rooted paths are resolved by Producto. A relative name is looked up first under
        /// Producto.ImgDir, then under an Imagenes folder in the app base directory. If neither
        /// file exists, the ImgDir path is still returned, so the caller may receive a path that
        /// does not exist.
        /// </summary>
        internal static string? ResolveStoredImagePath(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            var normalized = value.Trim();
            if (Path.IsPathRooted(normalized))
                return Producto.ResolveStoredFullPath(normalized, Producto.ImgDir);

            var primaryPath = Path.Combine(Producto.ImgDir, normalized);
            if (File.Exists(primaryPath)) return primaryPath;

            var fallbackPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes", normalized);
            if (File.Exists(fallbackPath)) return fallbackPath;

            return primaryPath;
        }

        /// <summary>
        /// Fills the same item columns as BuildVentaItemInsertParams, but takes quantity and other
        /// fields from itemCtx, and importe and branch from montosCtx as given. Here the amount is
        /// not recomputed and IvaGestionPorcentaje is not added.
        /// </summary>
        private DynamicParameters BuildVentaItemInsertParamsFromContext(
            object productoIdParam,
            ref VentaItemInsertFieldsContext itemCtx,
            ref VentaItemInsertAmountsContext montosCtx)
        {
            var p = new DynamicParameters();
            p.Add("VentaId", itemCtx.ventaId, DbType.Int64);
            p.Add("ProductoId", productoIdParam, DbType.Int32);
            p.Add("SucursalId", montosCtx.ventaSucursalId, DbType.Int32);
            p.Add("Articulo", itemCtx.articulo, DbType.String);
            p.Add("CodigoBarra", itemCtx.codigoBarra, DbType.String);
            // Quantity uses scale 7 so weighed amounts keep their fractional precision.
            AddDecimalParameter(p, "Cantidad", itemCtx.cantidad, scale: 7);
            AddDecimalParameter(p, "Importe", montosCtx.importe);
            AddDecimalParameter(p, "CostoUnitarioAlVender", itemCtx.costoUnitarioAlVender);
            AddDecimalParameter(p, "AlicuotaIvaAplicada", itemCtx.alicuotaIvaAplicada);
            AddDecimalParameter(p, "MontoIvaItem", itemCtx.montoIvaItem);
            p.Add("VentaPorPeso", itemCtx.ventaPorPeso ? 1 : 0, DbType.Int32);
            p.Add("UnidadMedida", itemCtx.unidadMedida, DbType.String);
            p.Add("Talle", itemCtx.talle, DbType.String);
            p.Add("Color", itemCtx.color, DbType.String);
            p.Add("VarianteAtributo1Nombre", itemCtx.atributo1Nombre, DbType.String);
            p.Add("VarianteAtributo2Nombre", itemCtx.atributo2Nombre, DbType.String);
            // A non-positive price-list id is stored as list 1.
            p.Add("ListaPrecioId", itemCtx.listaPrecioId > 0 ? itemCtx.listaPrecioId : 1, DbType.Int32);
            // The explicit unit sale price wins; when it is null the unit sale price from the item
            // context is used, at scale 6.
            AddDecimalParameter(p, "PrecioUnitarioVenta", itemCtx.precioUnitarioVenta ?? itemCtx.precioVentaUnitario, scale: 6);
            return p;
        }

        private DynamicParameters? BuildVentaItemInsertParams(VentaItemInsertRequest item, object productoIdParam, ref VentaItemInsertBuildContext insertCtx)
        {
            // Quantity is adjusted for weight before the line amount is computed, so the stored
            // Importe matches the stored Cantidad.
            var normalizedQuantity = PesoHelper.AjustarAPeso(item.Cantidad);
            var normalizedAmount = IvaCalculationHelper.ImporteLinea(item.PrecioVentaUnitario, normalizedQuantity);
            // A missing or non-positive item branch falls back to the branch carried in the insert
            // context.
            var sucursalId = item.SucursalId.GetValueOrDefault() > 0
                ? item.SucursalId.GetValueOrDefault()
                : insertCtx.fallbackSucursalId;

            var p = new DynamicParameters();
            p.Add("VentaId", insertCtx.ventaId, DbType.Int64);
            p.Add("ProductoId", productoIdParam, DbType.Int32);
            p.Add("SucursalId", sucursalId, DbType.Int32);
            p.Add("Articulo", item.Articulo, DbType.String);
            p.Add("CodigoBarra", item.CodigoBarra, DbType.String);
            AddDecimalParameter(p, "Cantidad", normalizedQuantity, scale: 7);
            AddDecimalParameter(p, "Importe", normalizedAmount);
            AddDecimalParameter(p, "CostoUnitarioAlVender", item.CostoUnitarioAlVender);
            AddDecimalParameter(p, "AlicuotaIvaAplicada", item.AlicuotaIvaAplicada);
            AddDecimalParameter(p, "IvaGestionPorcentaje", item.IvaGestionPorcentaje);
            AddDecimalParameter(p, "MontoIvaItem", item.MontoIvaItem);
            p.Add("VentaPorPeso", item.VentaPorPeso ? 1 : 0, DbType.Int32);
            p.Add("UnidadMedida", item.UnidadMedida, DbType.String);
            p.Add("Talle", item.Talle, DbType.String);
            p.Add("Color", item.Color, DbType.String);
            p.Add("VarianteAtributo1Nombre", item.Atributo1Nombre, DbType.String);
            p.Add("VarianteAtributo2Nombre", item.Atributo2Nombre, DbType.String);
            p.Add("ListaPrecioId", item.ListaPrecioId > 0 ? item.ListaPrecioId : 1, DbType.Int32);
            AddDecimalParameter(p, "PrecioUnitarioVenta", item.PrecioUnitarioVenta ?? item.PrecioVentaUnitario, scale: 6);
            return p;
        }

        /// <summary>
        /// Always logs VentaId and Engine. Extra entries with the same key overwrite them. The
        /// duration is the context stopwatch's elapsed time so far, not the time of one step.
        /// </summary>
        private void TraceGetVentaCompleta(string description, IDictionary<string, string>? extra, ref VentaCompletaQueryContext q)
        {
            var data = new Dictionary<string, string>
            {
                ["VentaId"] = q.ventaId.ToString(),
                ["Engine"] = _engine
            };

            if (extra != null)
            {
                foreach (var kvp in extra)
                    data[kvp.Key] = kvp.Value;
            }

            AppLog.Info("DatabaseHelper", "GetVentaCompletaTrace", description, "TRACE", duracionMs: q.stopwatch.ElapsedMilliseconds, extra: data);
        }

        private static void ProcessMetodoPagoGroup(string metodo, decimal monto, ref MetodoPagoGroupContext ctx)
        {
            // Amounts within ±0.0005 are treated as zero and skipped, e.g. 0.0004 and -0.0005 both
            // add nothing.
            if (Math.Abs(monto) <= 0.0005m)
                return;

            // The method name is used as given, with no trimming or rounding, unlike
            // AddMetodoDelta. A new entry starts with Cantidad 1.
            if (!ctx.dict.TryGetValue(metodo, out var row))
            {
                ctx.dict[metodo] = new MetodoPagoTotal { MetodoPago = metodo, Cantidad = 1, Total = monto };
                return;
            }

            row.Cantidad++;
            row.Total += monto;
        }

        /// <summary>
        /// Marks every row in place. The list itself is neither filtered nor reordered.
        /// </summary>
        internal static void MergeProductoRotacionSinControl(List<ProductoRotacionRow> filas)
        {
            foreach (var fila in filas)
                MarcarStockSinControl(fila);
        }

        /// <summary>
        /// An exact midnight becomes the last tick of that same day (23:59:59.9999999), so a
        /// date-only value used as an upper bound covers the whole day. Any other time is returned
        /// unchanged.
        /// </summary>
        internal static DateTime NormalizeHistorialToMinute(DateTime value)
        {
            if (value.TimeOfDay == TimeSpan.Zero)
                return value.Date.AddDays(1).AddTicks(-1);

            return value;
        }

        internal static DateTime? TryParseAfipExactStoredDate(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;

            var texto = valor.Trim();
            // Accepts only exactly eight digits in year-month-day order. The result is marked
            // Unspecified, so NormalizarFechaDocumentacion later leaves it as is.
            if (texto.Length == 8
                && texto.All(char.IsDigit)
                && DateTime.TryParseExact(texto, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
            }

            return null;
        }

        internal static DateTime? TryParseAfipStoredDate(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;

            var texto = valor.Trim();
            // Strings without an offset are taken as UTC, and strings with one are converted to
            // UTC, so any success comes back with Kind Utc.
            const DateTimeStyles estilos = DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;

            // Invariant culture is tried before the current culture, and the three fixed formats
            // only after both culture parses fail.
            if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, estilos, out var parsed)
                || DateTime.TryParse(texto, CultureInfo.CurrentCulture, estilos, out parsed))
                return parsed;

            foreach (var formato in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyyMMddHHmmss" })
            {
                if (DateTime.TryParseExact(texto, formato, CultureInfo.InvariantCulture, estilos, out parsed))
                    return parsed;
            }

            return null;
        }

        internal static DateTime? TryParseAfipLocalStoredDate(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;

            var texto = valor.Trim();
            // Parsed as local wall-clock time, then the kind is cleared to Unspecified so later
            // normalization does not shift it again. Unlike the UTC variant, the fixed formats
            // also include a bare yyyyMMdd date.
            if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                return DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);

            foreach (var formato in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyyMMddHHmmss", "yyyyMMdd" })
            {
                if (DateTime.TryParseExact(texto, formato, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
                    return DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified);
            }

            return null;
        }

        private static string ResolveNumeroNotaHistorial(HistorialNotaRaw nota)
        {
            // A non-blank internal number is returned untrimmed.
            if (!string.IsNullOrWhiteSpace(nota.NumeroInterno))
                return nota.NumeroInterno;

            // Any type other than Credito, including null, is labelled ND. For example, type
            // "credito" with letter " b " gives "NC B s/n".
            var prefijo = string.Equals(nota.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase) ? "NC" : "ND";
            var letra = string.IsNullOrWhiteSpace(nota.Letra) ? string.Empty : " " + nota.Letra.Trim().ToUpperInvariant();
            return (prefijo + letra + " s/n").Trim();
        }

        private static decimal ResolveTotalNotaHistorial(HistorialNotaRaw nota)
        {
            // The stored sign is ignored: credit notes are always negative and all others
            // positive, e.g. 250 or -250 becomes -250 for a credit and 250 for a debit.
            var total = Math.Abs(nota.Total);
            return string.Equals(nota.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase) ? -total : total;
        }

        /// <summary>
        /// Devuelve la fecha en hora Argentina.
        /// Delega en <see cref="ArgentinaTimeHelper.ToArgentinaTime"/>.
        /// </summary>
        internal static DateTime ToArgentinaTime(DateTime value) =>
            ArgentinaTimeHelper.ToArgentinaTime(value);

        /// <summary>
        /// Convierte a hora Argentina las fechas con DateTimeKind definido;
        /// las de Kind=Unspecified se devuelven sin cambios.
        /// </summary>
        internal static DateTime NormalizarFechaDocumentacion(DateTime fecha)
        {
            return fecha.Kind != DateTimeKind.Unspecified ? ToArgentinaTime(fecha) : fecha;
        }

        internal static bool EsTicketEditado(DateTime fechaVentaLocal, DateTime updatedAtLocal)
        {
            // Duration makes the order of the two times irrelevant. The window is inclusive at
            // both ends: 5 hours apart gives false, 10 hours gives true, 49 hours gives false.
            var diferencia = (updatedAtLocal - fechaVentaLocal).Duration();
            return diferencia >= TimeSpan.FromHours(6) && diferencia <= TimeSpan.FromHours(48);
        }

        internal static DateTime CombineDateWithReferenceTime(DateTime fecha, DateTime horaReferencia)
        {
            // Both values are normalized first. The result takes the calendar day from fecha, the
            // time down to milliseconds from horaReferencia, and the Kind of the normalized date.
            var localDate = NormalizarFechaDocumentacion(fecha);
            var localTime = NormalizarFechaDocumentacion(horaReferencia);

            return new DateTime(
                localDate.Year,
                localDate.Month,
                localDate.Day,
                localTime.Hour,
                localTime.Minute,
                localTime.Second,
                localTime.Millisecond,
                localDate.Kind);
        }

        internal static AfipNotaTipo ParseAfipRequestTipoNota(string? requestJson)
        {
            // Blank input, malformed JSON, a JSON null, or any exception from deserialization all
            // yield Ninguna instead of an error.
            if (string.IsNullOrWhiteSpace(requestJson))
                return AfipNotaTipo.Ninguna;

            try
            {
                var request = JsonSerializer.Deserialize<AfipFacturaRequest>(requestJson);
                return request?.TipoNota ?? AfipNotaTipo.Ninguna;
            }
            catch
            {
                return AfipNotaTipo.Ninguna;
            }
        }

        internal static int? TryParseNullableInt32(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Accepts an optional sign and surrounding spaces trimmed here. Text that is
            // non-numeric or out of Int32 range yields null.
            return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }

        internal static long? TryExtractDocumentoReceptor(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Every non-digit is dropped before parsing, e.g. "12.345.678" becomes 12345678. No
            // digits, zero, or a digit run too long for a long yields null.
            var digitsOnly = new string(value.Where(char.IsDigit).ToArray());
            return long.TryParse(digitsOnly, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
                ? parsed
                : null;
        }

        /// <summary>
        /// Precedence: the AFIP emission date first, then the sale date, then FechaOrden converted
        /// to Argentina time, otherwise null.
        /// </summary>
        private static DateTime? ResolveVentaBaseDate(HistorialFechaRaw registro)
        {
            var fechaVenta = TryParseAfipStoredDate(registro.FechaHora);
            if (fechaVenta.HasValue)
                fechaVenta = ToArgentinaTime(fechaVenta.Value);

            // If the update time falls 6 to 48 hours from the sale time, the ticket is treated as
            // edited and its update time replaces the sale time.
            var ventaUpdatedAt = TryParseAfipStoredDate(registro.VentaUpdatedAtUtc);
            if (ventaUpdatedAt.HasValue)
            {
                var ventaActualizadaLocal = ToArgentinaTime(ventaUpdatedAt.Value);
                if (fechaVenta.HasValue && EsTicketEditado(fechaVenta.Value, ventaActualizadaLocal))
                    fechaVenta = ventaActualizadaLocal;
            }

            // The exact eight-digit form is tried first, giving an Unspecified date that
            // normalization keeps as is. The general parse gives a UTC value that normalization
            // converts to Argentina time.
            var fechaAfip = TryParseAfipExactStoredDate(registro.FechaEmisionAfip)
                ?? TryParseAfipStoredDate(registro.FechaEmisionAfip);
            if (fechaAfip.HasValue)
            {
                var fechaAfipNormalizada = NormalizarFechaDocumentacion(fechaAfip.Value);
                // An AFIP date with no time of day borrows the sale's time. For example, an AFIP
                // day at midnight and a sale at 14:35:10 give that AFIP day at 14:35:10.
                return fechaAfipNormalizada.TimeOfDay == TimeSpan.Zero && fechaVenta.HasValue
                    ? CombineDateWithReferenceTime(fechaAfipNormalizada, fechaVenta.Value)
                    : fechaAfipNormalizada;
            }

            if (fechaVenta.HasValue)
                return fechaVenta;

            return registro.FechaOrden.HasValue ? ToArgentinaTime(registro.FechaOrden.Value) : null;
        }

        private void TraceGetFacturaAfipByVentaId(
            string description,
            IDictionary<string, string>? extra,
            ref GetFacturaAfipTraceContext q)
        {
            // Same shape as TraceGetVentaCompleta but logged under its own event name, and extra
            // keys can again overwrite VentaId and Engine.
            var data = new Dictionary<string, string>
            {
                ["VentaId"] = q.ventaId.ToString(),
                ["Engine"] = _engine
            };

            if (extra != null)
            {
                foreach (var kvp in extra)
                    data[kvp.Key] = kvp.Value;
            }

            AppLog.Info("DatabaseHelper", "GetFacturaAfipByVentaIdTrace", description, "TRACE", duracionMs: q.stopwatch.ElapsedMilliseconds, extra: data);
        }

        /// <summary>
        /// Every result is UTC. Local values are converted, UTC values pass through, and
        /// Unspecified values are assumed to be local before conversion.
        /// </summary>
        internal static DateTime NormalizeForDateComparison(DateTime value) =>
            value.Kind switch
            {
                DateTimeKind.Local => value.ToUniversalTime(),
                DateTimeKind.Utc => value,
                _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()
            };

        private string BuildGananciaResumenEmpresaSql(bool conSucursales)
        {
            // The branch rows are appended only when requested. Each one is tagged S with id and
            // name.
            var sucursalesSql = conSucursales
                ? $@"
UNION ALL
SELECT 'S', {GananciaTextoUnionSql(GananciaTextoSql("Id"))}, {GananciaTextoUnionSql("Nombre")} FROM Sucursales"
                : string.Empty;

            // Returns one three-column result tagged by Tipo: P is the country code from profile
            // row 1, E is the latest non-blank issuer VAT condition by highest sale Id, and U is
            // one row per user. Column names come from the first SELECT only.
            return $@"
SELECT 'P' AS Tipo, {GananciaTextoUnionSql("CountryCode")} AS Clave, NULL AS Valor FROM BusinessRegionalProfile WHERE Id = 1
UNION ALL
SELECT 'E', {GananciaTextoUnionSql(@"(SELECT EmisorCondicionIva FROM Ventas
                      WHERE NULLIF(TRIM(EmisorCondicionIva), '') IS NOT NULL
                      ORDER BY Id DESC LIMIT 1)")}, NULL
UNION ALL
SELECT 'U', {GananciaTextoUnionSql(GananciaTextoSql("Id"))}, {GananciaTextoUnionSql("Username")} FROM Usuarios{sucursalesSql};";
        }
        private static GrupoGananciaTemp GetOrCreateGrupoGanancia(
            string clave,
            string nombre,
            int? productoId,
            string? articulo,
            string? marca,
            ref DiaCierreState state)
        {
            // The first call for a key sets the group's name, product, article and brand. Later
            // calls with the same key return that group and ignore their own values.
            if (!state.grupos.TryGetValue(clave, out var grupo))
            {
                grupo = new GrupoGananciaTemp
                {
                    Clave = clave,
                    Nombre = nombre,
                    ProductoId = productoId,
                    Articulo = articulo,
                    Marca = string.IsNullOrWhiteSpace(marca) ? null : marca.Trim()
                };
                state.grupos[clave] = grupo;
            }

            return grupo;
        }
        /// <summary>
        /// A missing column and a column holding null both come back as null, so callers cannot
        /// tell them apart.
        /// </summary>
        private static object? GetRow(string name, ref VentaCompletaRawRow ctx) =>
            ctx.row.TryGetValue(name, out var value) ? value : null;
    }
}
