/*
 * Holds the private row shapes that DatabaseHelper queries map results into, covering cash
 * sessions and movements, products and variant families, suppliers, invoices, credit and debit
 * notes, sales history, stock reports and customer portfolios, plus a few helpers. Most classes
 * are plain property bags whose defaults decide what a property holds when the mapper leaves it
 * unset. NormalizedBarcodeSql and StockSortSql build SQL fragments that differ between SQLite and
 * the other database. RepeatableWriteScope lowers the shared RepeatableWriteDepth counter once
 * when disposed. StockReportAccumulator sums report totals and records which of them overflowed
 * instead of throwing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using sistemaStock.Models;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Newtonsoft.Json.Linq;
using sistemaStock.Services;
using LiteTx = System.Data.SQLite.SQLiteTransaction;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        /// <summary>
        /// Builds a SQL expression that compares barcodes while ignoring surrounding spaces,
        /// leading zeros and letter case. On SQLite, LTRIM with a second argument strips leading
        /// '0' characters. The other branch uses the standard TRIM(LEADING '0' FROM ...) form. For
        /// alias "p" and a stored value " 00123abc ", both forms yield "123ABC". A code made only
        /// of zeros ends up as an empty string. The context is passed by ref, but only its isSqlite
        /// flag is read here. The alias is pasted into the SQL text as given.
        /// </summary>
        private static string NormalizedBarcodeSql(string alias, ref BarcodeSqlContext context) => (context.isSqlite ? ("UPPER(LTRIM(TRIM(" + alias + ".CodigoBarra), '0'))") : ("UPPER(TRIM(LEADING '0' FROM TRIM(" + alias + ".CodigoBarra)))"));
        /// <summary>
        /// Key/value row. Valor is nullable, so a stored null stays distinct from an empty string.
        /// </summary>
        private sealed class AjusteNegocioRow
        {
            public string Clave { get; set; } = string.Empty;

            public string? Valor { get; set; }
        }

        /// <summary>
        /// Row shape for cash sessions read while still open. It carries the terminal name so each
        /// session can be identified per branch and terminal.
        /// </summary>
        private sealed class CajaSesionOpenRepairRow
        {
            public long Id { get; set; }

            public int SucursalId { get; set; }

            public string TerminalId { get; set; } = string.Empty;

            public string TerminalNombre { get; set; } = string.Empty;

            public DateTime FechaApertura { get; set; }
        }

        /// <summary>
        /// Row shape for closed cash sessions. FechaCierre is nullable, so a row whose close time
        /// is missing still maps.
        /// </summary>
        private sealed class CajaSesionCerradaRepairRow
        {
            public long Id { get; set; }

            public int SucursalId { get; set; }

            public string TerminalId { get; set; } = string.Empty;

            public DateTime FechaApertura { get; set; }

            public DateTime? FechaCierre { get; set; }
        }

        /// <summary>
        /// Per-group sold quantity and cost for a cash summary. Marca, Talle and Color have no
        /// initializer and stay null when the column is null, while Articulo defaults to an empty
        /// string.
        /// </summary>
        private sealed class CajaVendidoConCostoRaw
        {
            public string Marca { get; set; }

            public string Talle { get; set; }

            public string Color { get; set; }

            public string Articulo { get; set; } = string.Empty;

            public decimal CantidadVendida { get; set; }

            public bool VentaPorPeso { get; set; }

            public decimal CostoGrupo { get; set; }
        }

        /// <summary>
        /// Flat row for a cash movement joined with its session, cashier, branch, terminal and
        /// creator names. MonedaId has no default, so a null currency column leaves it null.
        /// CantidadItems carries a per-movement item count.
        /// </summary>
        private sealed class CajaMovimientoResumenRaw
        {
            public long Id { get; set; }

            public long CajaSesionId { get; set; }

            public int UsuarioCajaId { get; set; }

            public string UsuarioCajaNombre { get; set; } = string.Empty;

            public int SucursalId { get; set; }

            public string SucursalNombre { get; set; } = string.Empty;

            public string TerminalId { get; set; } = string.Empty;

            public string TerminalNombre { get; set; } = string.Empty;

            public string Tipo { get; set; } = string.Empty;

            public string CategoriaNombre { get; set; } = string.Empty;

            public DateTime Fecha { get; set; }

            public string? Metodo { get; set; }

            public string MonedaId { get; set; }

            public decimal MonedaCotizacion { get; set; }

            public decimal Monto { get; set; }

            public string? Observacion { get; set; }

            public string? EntidadNombre { get; set; }

            public string? ReferenciaExterna { get; set; }

            public int? CreadoPorUsuarioId { get; set; }

            public string? CreadoPorUsuarioNombre { get; set; }

            public int CantidadItems { get; set; }
        }

        /// <summary>
        /// Raw aggregate over legacy cash sales. Besides the count, total and date range, it
        /// carries FilasInvalidas, MonedaInvalida and CotizacionInvalida so the reader can tell
        /// whether any rows had an unusable currency or exchange rate.
        /// </summary>
        private sealed class LegacyCajaVentasSummaryRaw
        {
            public int CantidadVentas { get; set; }

            public int FilasInvalidas { get; set; }

            public string MonedaInvalida { get; set; }

            public decimal? CotizacionInvalida { get; set; }

            public decimal TotalVentasArs { get; set; }

            public DateTime? PrimeraFecha { get; set; }

            public DateTime? UltimaFecha { get; set; }
        }
        /// <summary>
        /// Reduced result handed out of the class. It keeps only the count, the total and the
        /// nullable first and last dates, which stay null when there were no sales. The invalid-row
        /// fields of the raw shape are not part of it.
        /// </summary>
        internal sealed class LegacyCajaVentasSummary
        {
            public int CantidadVentas { get; set; }
            public decimal TotalVentasArs { get; set; }
            public DateTime? PrimeraFecha { get; set; }
            public DateTime? UltimaFecha { get; set; }
        }

        /// <summary>
        /// Row holding a stored minimum required version, with the device that set it and an
        /// optional update time.
        /// </summary>
        private sealed class DatabaseVersionFloorRow
        {
            public int Id { get; set; }
            public string RequiredVersion { get; set; }
            public string DeviceName { get; set; }
            public DateTime? UpdatedAt { get; set; }
        }

        /// <summary>
        /// Product row read for variant-family normalization. PadreID, SucursalId and
        /// NumeroSucursal are nullable, so products without a parent or branch scope still map.
        /// </summary>
        private sealed class ProductoVariantNormalizationRow
        {
            public int Id { get; set; }

            public int? SucursalId { get; set; }

            public long? NumeroSucursal { get; set; }

            public int? PadreID { get; set; }

            public string Articulo { get; set; }

            public string Marca { get; set; }

            public string CodigoBarra { get; set; }

            public string Categoria { get; set; }

            public string Talle { get; set; }

            public string Color { get; set; }

            public decimal Cantidad { get; set; }

        }

        /// <summary>
        /// Minimal projection of a product id and its barcode.
        /// </summary>
        private sealed class ProductoBarcodeShortRow
        {
            public int Id { get; set; }

            public string CodigoBarra { get; set; }
        }

        /// <summary>
        /// Rotation report row. Its numeric fields are double rather than decimal, so any decimal
        /// source values are converted when mapped.
        /// </summary>
        private sealed class ProductoRotacionDbRow
        {
            public int Id { get; set; }
            public string CodigoBarra { get; set; }
            public string Articulo { get; set; }
            public string Marca { get; set; }
            public string Atributo1Valor { get; set; }
            public string Atributo2Valor { get; set; }
            public string Categoria { get; set; }
            public double Stock { get; set; }
            public double UnidadesVendidas { get; set; }
            public DateTime? UltimaVenta { get; set; }
            public double PrecioUnitario { get; set; }
            public double PrecioVenta { get; set; }
            public double ValorInmovilizadoCosto { get; set; }
            public double ValorInmovilizadoVenta { get; set; }
            public bool VentaPorPeso { get; set; }
            public string UnidadMedida { get; set; }
            public string ImagenUrl { get; set; }
            public string ImagenPath { get; set; }
        }

        /// <summary>
        /// Set of products that share one variant key of branch, parent, article, brand, barcode,
        /// category, size and color. The key fields are init-only and cannot change after creation.
        /// ProductoIds has only a getter, so the list itself is fixed, but ids are appended to it
        /// as colliding products are found.
        /// </summary>
        private sealed class ProductoVariantCollisionGroup
        {
            public int? SucursalId { get; init; }

            public long? NumeroSucursal { get; init; }

            public int? PadreId { get; init; }

            public string Articulo { get; init; } = string.Empty;

            public string Marca { get; init; } = string.Empty;

            public string CodigoBarra { get; init; } = string.Empty;

            public string Categoria { get; init; } = string.Empty;

            public string Talle { get; init; } = string.Empty;

            public string Color { get; init; } = string.Empty;

            public List<int> ProductoIds { get; } = new();
        }

        /// <summary>
        /// Variant family that normalization left unresolved. Reason holds the explanation text and
        /// ProductoIds lists the products involved.
        /// </summary>
        private sealed class ProductoVariantFamilyPendingIssue
        {
            public int? SucursalId { get; init; }

            public long? NumeroSucursal { get; init; }

            public string Articulo { get; init; } = string.Empty;

            public string Marca { get; init; } = string.Empty;

            public string CodigoBarra { get; init; } = string.Empty;

            public string Categoria { get; init; } = string.Empty;

            public string Reason { get; init; } = string.Empty;

            public List<int> ProductoIds { get; } = new();
        }

        /// <summary>
        /// Counters and leftovers from one variant-family normalization pass.
        /// </summary>
        private sealed class ProductoVariantFamilyNormalizationSummary
        {
            public int FamiliesScanned { get; set; }

            public int FamiliesUpdated { get; set; }

            public int ParentAssignments { get; set; }

            public int ChildReassignments { get; set; }

            public int ParentQuantityUpdates { get; set; }

            public List<ProductoVariantFamilyPendingIssue> PendingIssues { get; } = new();

            /// <summary>
            /// Only the three write counters count as changes. A pass that scanned families and
            /// recorded pending issues, but assigned nothing, reports false. ParentAssignments = 0,
            /// ChildReassignments = 0 and ParentQuantityUpdates = 1 gives true.
            /// </summary>
            public bool HasChanges =>
                ParentAssignments > 0 ||
                ChildReassignments > 0 ||
                ParentQuantityUpdates > 0;
        }

        /// <summary>
        /// Supplier row including its branch scope, used for lookups.
        /// </summary>
        private sealed class ProveedorLookupRow
        {
            public int Id { get; set; }
            public int SucursalId { get; set; }
            public long? NumeroSucursal { get; set; }
            public string Nombre { get; set; }
            public string Direccion { get; set; }
            public string Contacto { get; set; }
            public string Observaciones { get; set; }
        }

        /// <summary>
        /// Groups the column-name sets of four tables: cliente, venta item, producto and venta.
        /// </summary>
        private sealed class CoreCompatibilityColumnSnapshot
        {
            /// <summary>
            /// The sets are stored as the same references passed in and are not copied. Their
            /// comparer is whatever the caller built them with, so name lookups match case only as
            /// that comparer allows.
            /// </summary>
            public CoreCompatibilityColumnSnapshot(
                HashSet<string> clienteColumns,
                HashSet<string> ventaItemColumns,
                HashSet<string> productoColumns,
                HashSet<string> ventaColumns)
            {
                ClienteColumns = clienteColumns;
                VentaItemColumns = ventaItemColumns;
                ProductoColumns = productoColumns;
                VentaColumns = ventaColumns;
            }

            public HashSet<string> ClienteColumns { get; }

            public HashSet<string> VentaItemColumns { get; }

            public HashSet<string> ProductoColumns { get; }

            public HashSet<string> VentaColumns { get; }
        }

        /// <summary>
        /// Branch scope pair of an entity. NumeroSucursal is nullable, while SucursalId is not.
        /// </summary>
        private sealed class ScopedEntityRow
        {
            public int SucursalId { get; set; }

            public long? NumeroSucursal { get; set; }
        }

        /// <summary>
        /// Cloud branch with its active and main-branch flags.
        /// </summary>
        private sealed class CloudBranchContextRow
        {
            public int Id { get; set; }

            public string Nombre { get; set; } = string.Empty;

            public bool Activa { get; set; }

            public bool EsPrincipal { get; set; }
        }

        /// <summary>
        /// Fiscal voucher amount keyed by voucher type, point of sale and number. The total and the
        /// exchange rate are nullable, so a voucher stored without them still maps.
        /// </summary>
        private sealed class FacturaImporteRow
        {
            public int TipoCbte { get; init; }

            public int PtoVta { get; init; }

            public long NroCbte { get; init; }

            public decimal? TotalCbte { get; init; }

            public string MonedaId { get; init; }

            public decimal? MonedaCotizacion { get; init; }
        }

        /// <summary>
        /// Payment method and amount pair. Metodo defaults to an empty string, not null. The class
        /// is not sealed.
        /// </summary>
        private class MetodoPagoItem
        {
            public string Metodo { get; set; } = "";

            public decimal Monto { get; set; }
        }

        /// <summary>
        /// Per-article credit-note adjustment. It holds the returned quantity, its amount and the
        /// cost put back into stock, in ARS as the names state.
        /// </summary>
        private sealed class NotaCreditoItemAjuste
        {
            public string Articulo { get; set; }
            public string Marca { get; set; }
            public string Talle { get; set; }
            public string Color { get; set; }
            public decimal Cantidad { get; set; }
            public decimal ImporteArs { get; set; }
            public decimal CostoReingresadoArs { get; set; }
        }

        /// <summary>
        /// Note summary row. SucursalId 1, MonedaId "PES" and MonedaCotizacion 1 are the values
        /// that remain when the mapper leaves those properties unset. EsFiscal is read as an int
        /// here.
        /// </summary>
        private sealed class NotaResumenRaw
        {
            public long Id { get; set; }

            public int SucursalId { get; set; } = 1;

            public long? NumeroSucursal { get; set; }

            public string SucursalCodigo { get; set; }

            public string Letra { get; set; }

            public string TipoNota { get; set; } = string.Empty;

            public int TipoCbte { get; set; }

            public int PuntoVenta { get; set; }

            public long? NumeroComprobante { get; set; }

            public string NumeroInterno { get; set; }

            public string FechaEmision { get; set; }

            public decimal Total { get; set; }

            public string MonedaId { get; set; } = "PES";

            public decimal MonedaCotizacion { get; set; } = 1m;

            public string NombreReceptor { get; set; }

            public int? DocTipoReceptor { get; set; }

            public long? DocNroReceptor { get; set; }

            public int EsFiscal { get; set; }

            public string Motivo { get; set; }

            public string Estado { get; set; } = string.Empty;

            public string PdfPath { get; set; }
        }

        /// <summary>
        /// Date fields shared by sales history rows. It is not sealed because HistorialVentaRaw
        /// extends it. FechaHora, VentaUpdatedAtUtc and FechaEmisionAfip are kept as strings, and
        /// only FechaOrden is a DateTime.
        /// </summary>
        private class HistorialFechaRaw
        {
            public long VentaId { get; set; }

            public string FechaHora { get; set; } = string.Empty;

            public DateTime? FechaOrden { get; set; }

            public string VentaUpdatedAtUtc { get; set; }

            public string FechaEmisionAfip { get; set; }
        }

        /// <summary>
        /// Sales history row, which inherits the date fields. Its MonedaId default is "ARS", unlike
        /// the "PES" default on the note rows, so code that compares currencies across both shapes
        /// sees different strings when nothing was mapped.
        /// </summary>
        private sealed class HistorialVentaRaw : HistorialFechaRaw
        {
            public int SucursalId { get; set; } = 1;

            public string OfflineSyncId { get; set; }

            public long? NumeroSucursal { get; set; }

            public string SucursalCodigo { get; set; }

            public long? TipoCbte { get; set; }

            public string NumeroFiscal { get; set; }

            public string PuntoVentaAfip { get; set; }

            public string NumeroInterno { get; set; } = string.Empty;

            public decimal TotalFinal { get; set; }

            public decimal SaldoFavor { get; set; }

            public decimal Descuento { get; set; }

            public string MonedaId { get; set; } = "ARS";

            public decimal MonedaCotizacion { get; set; } = 1m;

            /// <summary>
            /// Cae is a nullable number, so sales without a fiscal authorization keep it null. The
            /// AfipPendiente fields describe the pending fiscal request linked to the sale, if one
            /// exists.
            /// </summary>
            public long? Cae { get; set; }

            public string MetodoPago { get; set; }

            public string RazonSocialReceptor { get; set; }

            public long? NroDocReceptor { get; set; }

            public string FormatoTicket { get; set; }

            public long? AfipPendienteId { get; set; }

            public AfipPendienteEstado? EstadoAfip { get; set; }

            public DateTime? FechaCreacionPendiente { get; set; }

            public DateTime? UltimoIntentoPendiente { get; set; }

            public string UltimoErrorPendiente { get; set; }

            public string AfipPendienteRequestJson { get; set; }

            public string Vendedor { get; set; }

            public string VendedorRol { get; set; }

            /// <summary>
            /// Budget flag kept as an int, not a bool.
            /// </summary>
            public int EsPresupuesto { get; set; }

            public string Observaciones { get; set; }
        }

        /// <summary>
        /// Note history row. Unlike NotaResumenRaw, EsFiscal is a bool here. VentaId is nullable
        /// for notes that have no linked sale.
        /// </summary>
        private sealed class HistorialNotaRaw
        {
            public long Id { get; set; }

            public int SucursalId { get; set; } = 1;

            public long? NumeroSucursal { get; set; }

            public string SucursalCodigo { get; set; }

            public long? VentaId { get; set; }

            public string TipoNota { get; set; } = string.Empty;

            public string Letra { get; set; }

            public int TipoCbte { get; set; }

            public int PuntoVenta { get; set; }

            public long? NumeroComprobante { get; set; }

            public string NumeroInterno { get; set; }

            public string MonedaId { get; set; } = "PES";

            public decimal MonedaCotizacion { get; set; } = 1m;

            public decimal Total { get; set; }

            public string Estado { get; set; } = string.Empty;

            public string FechaEmision { get; set; }

            public bool EsFiscal { get; set; }

            public string PdfPath { get; set; }

            public int? DocTipoReceptor { get; set; }

            public long? DocNroReceptor { get; set; }

            public string NombreReceptor { get; set; }

            public string CreadaPorUsuario { get; set; }

            public string FacturaOrigenNumero { get; set; }

            public long? AfipPendienteId { get; set; }

            public AfipPendienteEstado? EstadoAfip { get; set; }

            public DateTime? FechaCreacionPendiente { get; set; }

            public DateTime? UltimoIntentoPendiente { get; set; }

            public string UltimoErrorPendiente { get; set; }

            public string AfipPendienteRequestJson { get; set; }
        }

        /// <summary>
        /// Note row for cash calculations. EsFiscalFlag is an int. SaldoAFavorEnVentaId is nullable
        /// and is set only when the credit was applied to a sale.
        /// </summary>
        private sealed class NotaCajaRaw
        {
            public long Id { get; set; }

            public DateTime CreatedUtc { get; set; }

            public int EsFiscalFlag { get; set; }

            public string Letra { get; set; }

            public int TipoCbte { get; set; }

            public string TipoNota { get; set; } = string.Empty;

            public decimal Total { get; set; }

            public string MonedaId { get; set; }

            public decimal MonedaCotizacion { get; set; }

            public string MetodoPago { get; set; }

            public string ModalidadCredito { get; set; }

            public long? SaldoAFavorEnVentaId { get; set; }

            public string Estado { get; set; }

            public string EmisorCondicionIva { get; set; }
        }

        /// <summary>
        /// Note item detail row. ReingresarAlStock and VentaPorPeso are int flags, and
        /// CostoUnitario is nullable when no cost was stored.
        /// </summary>
        private sealed class NotaItemDetalleRaw
        {
            public long NotaId { get; set; }

            public int? ProductoId { get; set; }

            public string Articulo { get; set; } = string.Empty;

            public decimal Cantidad { get; set; }

            public decimal PrecioUnitario { get; set; }

            public decimal Importe { get; set; }

            public decimal AlicuotaIva { get; set; }

            public decimal? CostoUnitario { get; set; }

            public int ReingresarAlStock { get; set; }

            public int VentaPorPeso { get; set; }

            public string UnidadMedida { get; set; }
        }

        /// <summary>
        /// A note id paired with its serialized snapshot text. The text defaults to an empty
        /// string.
        /// </summary>
        private sealed class NotaSnapshotRaw
        {
            public long NotaId { get; set; }

            public string SnapshotJson { get; set; } = string.Empty;
        }

        /// <summary>
        /// Disposable that undoes one level of RepeatableWriteDepth. Disposing it once lowers the
        /// shared counter by exactly one.
        /// </summary>
        private sealed class RepeatableWriteScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                // Guard so that a second Dispose, for example an explicit call inside a using
                // block, does not lower the counter a second time and leave it off by one.
                if (_disposed)
                    return;

                _disposed = true;
                RepeatableWriteDepth.Value--;
            }
        }

        /// <summary>
        /// Sort key for stock queries, recording whether the column is text and whether the target
        /// is SQLite.
        /// </summary>
        private readonly record struct StockSortSql(string Key, bool IsText, bool IsSqlite)
        {
            public string Collated(string expression)
            {
                // Appends COLLATE NOCASE only for text columns on SQLite. "p.Articulo" becomes
                // "p.Articulo COLLATE NOCASE" there, while numeric keys and the other database get
                // the expression unchanged.
                return IsText && IsSqlite ? $"{expression} COLLATE NOCASE" : expression;
            }
        }

        /// <summary>
        /// Pairs a stock group id with the row id shown for that group on a page.
        /// </summary>
        private sealed class StockGroupPageRow
        {
            public int GroupId { get; set; }

            public int VisibleRowId { get; set; }
        }

        /// <summary>
        /// Running stock report totals. Overflow is turned into sticky partial flags, and no method
        /// here clears them.
        /// </summary>
        private sealed class StockReportAccumulator
        {
            /// <summary>
            /// Unlike the other totals, Productos has a public setter and no overflow handling.
            /// </summary>
            public int Productos { get; set; }

            public decimal Unidades { get; private set; }

            public decimal ValorCosto { get; private set; }

            public decimal ValorVenta { get; private set; }

            public bool UnidadesParcial { get; private set; }

            public bool ValorCostoParcial { get; private set; }

            public bool ValorVentaParcial { get; private set; }

            /// <summary>
            /// These Marcar methods let a caller flag a metric as partial even when no overflow
            /// happened.
            /// </summary>
            public void MarcarUnidadesParcial()
            {
                UnidadesParcial = true;
            }

            public void MarcarValorCostoParcial()
            {
                ValorCostoParcial = true;
            }

            public void MarcarValorVentaParcial()
            {
                ValorVentaParcial = true;
            }

            /// <summary>
            /// Decimal addition throws OverflowException beyond roughly ±7.9e28. The total then
            /// keeps its previous value, the metric is flagged partial and false is returned. A
            /// normal add returns true. The next two methods follow the same pattern for cost and
            /// sale value.
            /// </summary>
            public bool TryAddUnidades(decimal value)
            {
                try
                {
                    Unidades += value;
                    return true;
                }
                catch (OverflowException)
                {
                    UnidadesParcial = true;
                    return false;
                }
            }

            public bool TryAddValorCosto(decimal value)
            {
                try
                {
                    ValorCosto += value;
                    return true;
                }
                catch (OverflowException)
                {
                    ValorCostoParcial = true;
                    return false;
                }
            }

            public bool TryAddValorVenta(decimal value)
            {
                try
                {
                    ValorVenta += value;
                    return true;
                }
                catch (OverflowException)
                {
                    ValorVentaParcial = true;
                    return false;
                }
            }

            /// <summary>
            /// Names the partial metrics using the summary labels, in the order units, cost, sale.
            /// It returns an empty list when nothing is flagged.
            /// </summary>
            public List<string> ObtenerMetricasParcialesResumen()
            {
                var metricas = new List<string>();
                if (UnidadesParcial)
                    metricas.Add("UnidadesTotales");
                if (ValorCostoParcial)
                    metricas.Add("ValorizacionCosto");
                if (ValorVentaParcial)
                    metricas.Add("ValorizacionVenta");

                return metricas;
            }

            /// <summary>
            /// Same flags and order as the summary method, but with the shorter labels used for
            /// each group.
            /// </summary>
            public List<string> ObtenerMetricasParcialesGrupo()
            {
                var metricas = new List<string>();
                if (UnidadesParcial)
                    metricas.Add("Unidades");
                if (ValorCostoParcial)
                    metricas.Add("ValorCosto");
                if (ValorVentaParcial)
                    metricas.Add("ValorVenta");

                return metricas;
            }
        }

        /// <summary>
        /// Stock report row whose quantity and prices are typed as object. Whatever value type the
        /// provider returns can be held, and converting it to a number is left to the code that
        /// reads the row.
        /// </summary>
        private sealed class StockReportRawRow
        {
            public int Id { get; set; }

            public string Articulo { get; set; }

            public string Marca { get; set; }

            public string Categoria { get; set; }

            public object Cantidad { get; set; }

            public object PrecioUnitario { get; set; }

            public object PrecioVenta { get; set; }
        }

        /// <summary>
        /// One stock change applied by a sale operation: the product and the quantity delta.
        /// </summary>
        private sealed class VentaStockOperationChange
        {
            public int ProductoId { get; set; }

            public decimal Delta { get; set; }

        }
        private sealed partial class VentaStockOperationRow
        {
            /// <summary>
            /// Nullable sale id, for operation rows not tied to a sale.
            /// </summary>
            public long? VentaId { get; set; }
        }

        /// <summary>
        /// Customer name with the balance.
        /// </summary>
        private sealed class ClienteSaldoRow
        {
            public string RazonSocial { get; set; }

            public decimal Saldo { get; set; }
        }

        /// <summary>
        /// Header data for a customer account report, combining identity, contact, credit limit and
        /// current balance.
        /// </summary>
        private sealed class ClienteCarteraCabecera
        {
            public int ClienteId { get; set; }

            public string RazonSocial { get; set; } = string.Empty;

            public string? TipoDoc { get; set; }

            public string? NroDoc { get; set; }

            public string? Email { get; set; }

            public decimal? LimiteCredito { get; set; }

            public decimal Saldo { get; set; }

            /// <summary>
            /// Builds the display document. TipoDoc "DNI" with NroDoc "123" gives "DNI 123". A
            /// blank TipoDoc gives just "123". A blank NroDoc gives null whatever the type is.
            /// </summary>
            public string? DocumentoDisplay =>
                string.IsNullOrWhiteSpace(NroDoc)
                    ? null
                    : string.IsNullOrWhiteSpace(TipoDoc)
                        ? NroDoc
                        : $"{TipoDoc} {NroDoc}";
        }

        /// <summary>
        /// One account movement for a customer, with its date, numeric movement-type code and
        /// amount.
        /// </summary>
        private sealed class MovimientoCartera
        {
            public int ClienteId { get; set; }

            public DateTime Fecha { get; set; }

            public int TipoMovimiento { get; set; }

            public decimal Importe { get; set; }
        }
    }
}
