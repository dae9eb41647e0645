/*
 * Declares the private row, accumulator and context types nested in DatabaseHelper, most of them
 * plain property bags whose properties mirror query columns. Only a few carry logic. FilaMontos
 * reads a column dictionary and turns missing values into null or zero. NotaGanancia works out a
 * note's sign, money amount and cost ratio, then adds the note into a GananciaAcum either whole or
 * item by item. GananciaAcum turns its running sums into rounded report amounts.
 * HistorialReadContext owns a history read's connection and transaction, and PointCheckoutDbRecord
 * maps raw stored values into a PointCheckoutDbRow with defaults.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        private sealed partial class VentaStockOperationRow
        {
            /// <summary>
            /// The three strings start empty, so readers get non-null text for any property that is
            /// never assigned.
            /// </summary>
            public string OperationId { get; set; } = string.Empty;
            public string Estado { get; set; } = string.Empty;
            public string CambiosJson { get; set; } = string.Empty;
        }

        /// <summary>
        /// The Max limits and the Usage counts are nullable, while the actual product and image
        /// counts are plain integers and always hold a value.
        /// </summary>
        private sealed record PlanLimitSnapshot(
            int? MaxProducts,
            int? MaxImages,
            int? MaxConnections,
            int? MaxDbSizeMb,
            int ActualProducts,
            int ActualImages,
            int? UsageProducts,
            int? UsageImages,
            string DatabaseName);

        private sealed class VentaImporteRegistro
        {
            public long VentaId { get; set; }
            public decimal Importe { get; set; }
            public string? Articulo { get; set; }
        }

        /// <summary>
        /// Currency defaults to PES with a rate of 1, so a row whose currency fields are never set
        /// is treated as already quoted at 1.
        /// </summary>
        private class MetodoPagoRow
        {
            public string? MetodoPago { get; set; }
            public decimal TotalFinal { get; set; }
            public decimal SaldoFavor { get; set; }
            public string MonedaId { get; set; } = "PES";
            public decimal MonedaCotizacion { get; set; } = 1m;
        }

        /// <summary>
        /// Uses public fields rather than properties; Row may be null, and the stock value is kept
        /// as a double.
        /// </summary>
        private sealed class RotacionLote
        {
            public ProductoRotacionRow? Row;
            public double StockCrudo;
        }

        /// <summary>
        /// Stock is a non-nullable double while StockMinimo and the supplier fields are nullable;
        /// the registration date is kept as text, not parsed.
        /// </summary>
        private sealed class ProductoReposicionDatosDbRow
        {
            public int Id { get; set; }
            public int SucursalId { get; set; }
            public long? NumeroSucursal { get; set; }
            public double Stock { get; set; }
            public double? StockMinimo { get; set; }
            public int? ProveedorId { get; set; }
            public string? Proveedor { get; set; }
            public string? FechaRegistro { get; set; }
        }

        private sealed class NumeroInternoSucursalRow
        {
            public int SucursalId { get; set; }
            public string? NumeroInterno { get; set; }
        }

        private sealed class BranchSeedRow
        {
            public long Id { get; set; }
            public int SucursalId { get; set; }
            public long? NumeroSucursal { get; set; }
        }

        private sealed class ProductoLoteRow
        {
            public int Id { get; set; }
            public string? Articulo { get; set; }
            public decimal Cantidad { get; set; }
            public string? Fecha { get; set; }
        }

        private sealed class ProductoIdentidadDbRow
        {
            public int Id { get; set; }
            public string? CodigoBarra { get; set; }
            public string? Talle { get; set; }
            public string? Color { get; set; }
            /// <summary>
            /// The parent flag is an integer, not a bool, so callers compare it numerically.
            /// </summary>
            public int EsPadre { get; set; }
        }

        private sealed class GananciaContexto
        {
            /// <summary>
            /// These country and tax flags drive NotaGanancia: Aparte is only possible when EsUy
            /// and UySinIva are both true.
            /// </summary>
            public bool EsAr { get; set; }
            public bool EsUy { get; set; }
            public bool UySinIva { get; set; }
            public bool CostosIncluyenIva { get; set; }
            public string? EmisorUltima { get; set; }
            /// <summary>
            /// The branch id is init-only, while the user and branch name maps start empty and can
            /// be replaced.
            /// </summary>
            public int? SucursalId { get; init; }
            public Dictionary<int, string> Usuarios { get; set; } = new Dictionary<int, string>();
            public Dictionary<int, string> Sucursales { get; set; } = new Dictionary<int, string>();
        }

        private sealed class GananciaVentana
        {
            public DateTime Desde { get; init; }
            public DateTime Hasta { get; init; }
            /// <summary>
            /// The minute offset is the same value NotaGanancia adds to a UTC creation time to find
            /// the local day.
            /// </summary>
            public int OffsetMinutes { get; init; }
            public string DesdeUtc { get; init; } = string.Empty;
            public string HastaUtc { get; init; } = string.Empty;
        }

        private sealed class FilaMontos
        {
            public string Tipo { get; set; } = string.Empty;
            public int Ventana { get; set; }
            public string? Clave { get; set; }
            public string? Nombre { get; set; }
            public string? Marca { get; set; }
            public int? ProductoId { get; set; }
            public string? ArticuloKey { get; set; }
            public int? SucursalId { get; set; }
            public decimal Ventas { get; set; }
            public decimal VentasSinCosto { get; set; }
            public decimal VentasSinIva { get; set; }
            public decimal Costo { get; set; }
            public decimal Unidades { get; set; }
            public int CantidadVentas { get; set; }
            public int LineasNetas { get; set; }

            /// <summary>
            /// Missing, null or DBNull columns become null for text and integer ids and 0 for
            /// amounts, and Tipo falls back to an empty string. Ventana, CantidadVentas and
            /// LineasNetas are read as decimals and cast to int, which truncates toward zero (2.7
            /// becomes 2) and throws OverflowException outside the int range.
            /// </summary>
            public static FilaMontos Leer(IDictionary<string, object> fila)
            {
                return new FilaMontos
                {
                    Tipo = Texto(fila, "Tipo") ?? string.Empty,
                    Ventana = (int)Numero(fila, "Ventana"),
                    Clave = Texto(fila, "Clave"),
                    Nombre = Texto(fila, "Nombre"),
                    Marca = Texto(fila, "Marca"),
                    ProductoId = Entero(fila, "ProductoId"),
                    SucursalId = Entero(fila, "SucursalId"),
                    Ventas = Numero(fila, "Ventas"),
                    VentasSinCosto = Numero(fila, "VentasSinCosto"),
                    VentasSinIva = Numero(fila, "VentasSinIva"),
                    Costo = Numero(fila, "Costo"),
                    Unidades = Numero(fila, "Unidades"),
                    CantidadVentas = (int)Numero(fila, "CantidadVentas"),
                    LineasNetas = (int)Numero(fila, "LineasNetas")
                };
            }

            private static string? Texto(IDictionary<string, object> fila, string columna)
            {
                if (!fila.TryGetValue(columna, out var valor) || valor == null || valor is DBNull)
                    return null;
                // Invariant culture keeps numbers converted to text culture-neutral, for example
                // 12.5 becomes "12.5" whatever the machine culture.
                return Convert.ToString(valor, CultureInfo.InvariantCulture);
            }

            private static decimal Numero(IDictionary<string, object> fila, string columna)
            {
                if (!fila.TryGetValue(columna, out var valor) || valor == null || valor is DBNull)
                    return 0m;
                // A value that cannot be converted throws rather than becoming 0; only absent,
                // null and DBNull values give 0.
                return Convert.ToDecimal(valor, CultureInfo.InvariantCulture);
            }

            private static int? Entero(IDictionary<string, object> fila, string columna)
            {
                if (!fila.TryGetValue(columna, out var valor) || valor == null || valor is DBNull)
                    return null;
                // Unlike the truncating casts in Leer, Convert.ToInt32 rounds a fractional value
                // to the nearest integer with ties to even, so 2.5 becomes 2 and 3.5 becomes 4.
                return Convert.ToInt32(valor, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Total times Fm gives the note's money amount. TieneVenta counts as true only when it
        /// equals 1, and TipoNota marks a credit note when it is "credito" in any letter case.
        /// </summary>
        private sealed class FilaNota
        {
            public int NotaId { get; set; }
            public int? VentaId { get; set; }
            public decimal Total { get; set; }
            public decimal Fm { get; set; }
            public int TieneVenta { get; set; }
            public int SucursalId { get; set; }
            public int? VendedorId { get; set; }
            public decimal NetoMoney { get; set; }
            public decimal BrutoMoney { get; set; }
            public decimal CostoNetoSum { get; set; }
            public decimal CostoBrutoSum { get; set; }
            public int LineasSinIva { get; set; }
            public int LineasNetas { get; set; }
            public int Items { get; set; }
            public decimal Importe { get; set; }
            public decimal ImporteSinCosto { get; set; }
            public decimal Cantidad { get; set; }
            public decimal CostoReingreso { get; set; }
            public decimal CostoTodos { get; set; }
            public string TipoNota { get; set; } = string.Empty;
            public string CreatedUtc { get; set; } = string.Empty;
        }

        private sealed class FilaNotaItem
        {
            public int NotaId { get; set; }
            public int? ProductoId { get; set; }
            public decimal Cantidad { get; set; }
            public decimal Importe { get; set; }
            public decimal CostoUnitario { get; set; }
            /// <summary>
            /// Any nonzero Reingresar marks the item as re-entering stock, and a unit cost of zero
            /// or less marks it as having no cost.
            /// </summary>
            public int Reingresar { get; set; }
            public string? Categoria { get; set; }
            public string? ProductoArticulo { get; set; }
            public int? ProductoIdReal { get; set; }
            public string? Marca { get; set; }
            public string? ProductoClave { get; set; }
            public string Articulo { get; set; } = string.Empty;
        }

        /// <summary>
        /// Public fields are summed in place by AddFila, AplicarNota and AplicarItem; TomadaNeta is
        /// set by any source and never cleared.
        /// </summary>
        private sealed class GananciaAcum
        {
            public decimal Ventas;
            public decimal SinCosto;
            public decimal SinIva;
            public decimal Costo;
            public decimal Unidades;
            public int CantidadVentas;
            public bool TomadaNeta;

            public void AddFila(FilaMontos f)
            {
                Ventas += f.Ventas;
                SinCosto += f.VentasSinCosto;
                SinIva += f.VentasSinIva;
                Costo += f.Costo;
                Unidades += f.Unidades;
                CantidadVentas += f.CantidadVentas;
                // A single row with net lines is enough to mark the whole accumulation as net.
                if (f.LineasNetas > 0)
                    TomadaNeta = true;
            }

            /// <summary>
            /// Same value as the ganancia computed in Fill, but before rounding.
            /// </summary>
            public decimal GananciaSinRedondear => Ventas - SinCosto - SinIva - Costo;

            /// <summary>Los montos acumulados como un período del informe, con su rango y etiqueta.</summary>
            public GananciaPeriodo ToPeriodo(DateTime desde, DateTime hasta, string etiqueta) =>
                Fill(new GananciaPeriodo { Desde = desde, Hasta = hasta, Etiqueta = etiqueta });

            /// <summary>
            /// Example: Ventas 1000, SinCosto 100, SinIva 50 and Costo 600 give ventasConCosto 850,
            /// Ganancia 250 and Margen 250/850 = 0.2941. Ganancia is rounded from the unrounded
            /// difference, so it can differ by a cent from subtracting the rounded fields.
            /// </summary>
            public T Fill<T>(T montos) where T : GananciaMontos
            {
                decimal ventasConCosto = Ventas - SinCosto - SinIva;
                decimal ganancia = ventasConCosto - Costo;
                montos.Ventas = RoundMonto(Ventas);
                montos.VentasSinCosto = RoundMonto(SinCosto);
                montos.VentasSinIvaConfigurado = RoundMonto(SinIva);
                montos.VentasConCosto = RoundMonto(ventasConCosto);
                montos.Costo = RoundMonto(Costo);
                montos.Ganancia = RoundMonto(ganancia);
                // The margin is left null when ventasConCosto is within half a cent of zero, which
                // also keeps the division from running on zero.
                montos.Margen = Math.Abs(ventasConCosto) < 0.005m
                    ? null
                    : decimal.Round(ganancia / ventasConCosto, 4, MidpointRounding.AwayFromZero);
                // Units keep three decimals because quantities can be fractional, while money uses
                // two.
                montos.Unidades = decimal.Round(Unidades, 3, MidpointRounding.AwayFromZero);
                montos.CantidadVentas = CantidadVentas;
                return montos;
            }

            /// <summary>
            /// AwayFromZero rounds 2.345 to 2.35 and -2.345 to -2.35.
            /// </summary>
            private static decimal RoundMonto(decimal value) =>
                decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        private sealed class NotaGanancia
        {
            /// <summary>
            /// Only whole seconds are accepted, with a space or T separator and an optional literal
            /// Z. Any other shape makes ParseExact throw FormatException, and the quoted Z does not
            /// mark the value as UTC.
            /// </summary>
            private static readonly string[] FormatosFechaUtc =
            {
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd'T'HH:mm:ss",
                "yyyy-MM-dd HH:mm:ss'Z'",
                "yyyy-MM-dd'T'HH:mm:ss'Z'"
            };

            public FilaNota Fila { get; }
            public int Signo { get; }
            public bool EsCredito { get; }
            public bool Aparte { get; }
            public decimal DineroBruto { get; }
            public decimal MontoUsado { get; }
            public decimal CostRatio { get; }
            public bool TomadaNeta { get; }
            public DateTime Dia { get; }
            public List<FilaNotaItem> Items { get; } = new List<FilaNotaItem>();
            public List<int> Ventanas { get; } = new List<int>();

            /// <summary>
            /// Example: Total 100 and Fm 2 give DineroBruto 200; with NetoMoney 100 over BrutoMoney
            /// 121 the net ratio is about 0.8264, so MontoUsado is about 165.29. When Aparte is
            /// true both ratios stay 1 and the full gross amount is used.
            /// </summary>
            public NotaGanancia(FilaNota fila, GananciaContexto ctx, int offsetMinutes)
            {
                Fila = fila;
                EsCredito = string.Equals(fila.TipoNota, "credito", StringComparison.OrdinalIgnoreCase);
                Signo = EsCredito ? -1 : 1;
                DineroBruto = fila.Total * fila.Fm;
                bool tieneVenta = fila.TieneVenta == 1;
                // Aparte needs the Uruguay no-IVA setting plus either a note with no linked sale
                // or a sale with at least one line without IVA.
                Aparte = ctx.EsUy && ctx.UySinIva && (!tieneVenta || fila.LineasSinIva > 0);
                decimal ratioNeto = 1m;
                decimal ratioCosto = 1m;
                if (!Aparte && tieneVenta)
                {
                    // A zero or negative gross total leaves the ratio at 1 instead of dividing by
                    // it.
                    if (fila.BrutoMoney > 0m)
                        ratioNeto = fila.NetoMoney / fila.BrutoMoney;
                    if (fila.CostoBrutoSum > 0m)
                        ratioCosto = fila.CostoNetoSum / fila.CostoBrutoSum;
                }
                MontoUsado = Aparte ? DineroBruto : DineroBruto * ratioNeto;
                CostRatio = ratioCosto;
                TomadaNeta = !Aparte && tieneVenta && fila.LineasNetas > 0;
                DateTime creado = DateTime.ParseExact(fila.CreatedUtc, FormatosFechaUtc,
                    CultureInfo.InvariantCulture, DateTimeStyles.None);
                // The offset is applied before taking the date, so a 02:30 creation with an offset
                // of -180 minutes falls on the previous day.
                Dia = creado.AddMinutes(offsetMinutes).Date;
            }

            /// <summary>
            /// Applies the note as a whole, with Signo making credit notes subtract from sales and
            /// units. When Aparte is true, the gross amount is added both to Ventas and to SinIva,
            /// so the note adds nothing to the sales that carry cost.
            /// </summary>
            public void AplicarNota(GananciaAcum acum)
            {
                acum.Ventas += Signo * MontoUsado;
                if (Aparte)
                {
                    acum.SinIva += Signo * DineroBruto;
                }
                else
                {
                    // The share without cost follows the note's import split: MontoUsado 200 with
                    // ImporteSinCosto 50 of Importe 200 adds 50. It is skipped when the note has
                    // no items or no positive import.
                    if (Fila.Items > 0 && Fila.Importe > 0m)
                        acum.SinCosto += Signo * MontoUsado * (Fila.ImporteSinCosto / Fila.Importe);
                    // Cost is not multiplied by Signo: a credit note subtracts only the cost of
                    // goods re-entering stock, while any other note adds the cost of all its
                    // goods, both scaled by the cost ratio.
                    acum.Costo += EsCredito ? -Fila.CostoReingreso * CostRatio : Fila.CostoTodos * CostRatio;
                }
                acum.Unidades += Signo * Fila.Cantidad;
                if (TomadaNeta)
                    acum.TomadaNeta = true;
            }

            /// <summary>
            /// Spreads the note over one item by the item's share of the note's import: an item of
            /// 50 in a note of 200 takes 0.25 of the money. When the note's import is not positive
            /// the share is 0, so only cost and units are added.
            /// </summary>
            public void AplicarItem(GananciaAcum acum, FilaNotaItem item)
            {
                decimal proporcion = Fila.Importe > 0m ? item.Importe / Fila.Importe : 0m;
                acum.Ventas += Signo * MontoUsado * proporcion;
                if (Aparte)
                {
                    acum.SinIva += Signo * DineroBruto * proporcion;
                }
                else
                {
                    // An item with no positive unit cost counts its whole money share as sales
                    // without cost.
                    if (item.CostoUnitario <= 0m)
                        acum.SinCosto += Signo * MontoUsado * proporcion;
                    if (EsCredito)
                    {
                        // On a credit note, cost drops only for items that re-enter stock and have
                        // a positive unit cost.
                        if (item.Reingresar != 0 && item.CostoUnitario > 0m)
                            acum.Costo -= item.Cantidad * item.CostoUnitario * CostRatio;
                    }
                    else if (item.CostoUnitario > 0m)
                    {
                        acum.Costo += item.Cantidad * item.CostoUnitario * CostRatio;
                    }
                }
                acum.Unidades += Signo * item.Cantidad;
                if (TomadaNeta)
                    acum.TomadaNeta = true;
            }
        }

        private sealed class GrupoGananciaTemp
        {
            /// <summary>
            /// The grouping identity is init-only while the display name can still be set later;
            /// each group owns its own accumulator.
            /// </summary>
            public int? ProductoId { get; init; }
            public string? Articulo { get; init; }
            public string? Marca { get; init; }
            public string Clave { get; init; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            public GananciaAcum Acum { get; } = new GananciaAcum();
        }

        private sealed class GananciaPreparada
        {
            public DateTime Desde { get; init; }
            public DateTime Hasta { get; init; }
            public bool EsUy { get; init; }
            /// <summary>
            /// Pais defaults to AR, and the adjustments and context start as fresh empty objects
            /// rather than null.
            /// </summary>
            public GananciaAjustes Ajustes { get; init; } = new GananciaAjustes();
            public string Pais { get; init; } = "AR";
            public GananciaContexto Ctx { get; init; } = new GananciaContexto();
        }

        private sealed class FilaDescuentoVendedor
        {
            public int? VendedorId { get; set; }
            public decimal Descuentos { get; set; }
        }

        private sealed class FilaBajoCostoResumen
        {
            public decimal Cant { get; set; }
            public decimal Perdida { get; set; }
            public decimal CantDesc { get; set; }
            public decimal PerdDesc { get; set; }
        }

        private sealed class FilaBajoCostoPrincipal
        {
            public int VentaId { get; set; }
            public int? ProductoId { get; set; }
            public string? Articulo { get; set; }
            public decimal Perdida { get; set; }
            /// <summary>
            /// The loss cause defaults to "precio" when the property is never assigned.
            /// </summary>
            public string Causa { get; set; } = "precio";
        }

        private sealed class FilaProductoPrecio
        {
            public int Id { get; set; }
            public string? Articulo { get; set; }
            public string? Marca { get; set; }
            public string? Categoria { get; set; }
            public double? Cantidad { get; set; }
            public double? PrecioVenta { get; set; }
            public double? PrecioUnitario { get; set; }
            public double? AlicuotaIva { get; set; }
            public double? IvaGestionPorcentaje { get; set; }
        }

        private sealed class FilaStockCategoria
        {
            public string? Categoria { get; set; }
            public double? StockCosto { get; set; }
        }

        /// <summary>
        /// Carries the state of one history read: import totals per sale, the visitor that receives
        /// each row, and the connection and transaction, which are set after construction.
        /// </summary>
        private sealed class HistorialReadContext : IAsyncDisposable
        {
            public HistorialReadContext(
                Action<HistorialVentaDto, HistorialImportesResumen> visitor,
                HistorialSources sources,
                HistorialReadSnapshot snapshot)
            {
                Visitor = visitor;
                Sources = sources;
                Snapshot = snapshot;
            }

            public Dictionary<long, HistorialImportesResumen> Imports { get; } =
                new Dictionary<long, HistorialImportesResumen>();
            public Action<HistorialVentaDto, HistorialImportesResumen> Visitor { get; }
            public HistorialSources Sources { get; }
            public HistorialReadSnapshot Snapshot { get; set; }
            public DbConnection? Connection { get; set; }
            public DbTransaction? Transaction { get; set; }

            public void Publish(HistorialVentaDto row)
            {
                // Notes and remitos look up key 0 and other rows use their VentaId. When no entry
                // exists, importes is null and the visitor receives null.
                Imports.TryGetValue(row.EsNota || row.EsRemito ? 0L : row.VentaId, out var importes);
                Visitor(row, importes!);
            }

            /// <summary>
            /// Disposes the transaction before the connection; the finally block still disposes the
            /// connection if disposing the transaction throws.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                try
                {
                    if (Transaction != null)
                        await Transaction.DisposeAsync();
                }
                finally
                {
                    if (Connection != null)
                        await Connection.DisposeAsync();
                }
            }
        }

        private sealed class ClientePaginaRaw
        {
            public int Id { get; set; }
            public decimal Saldo { get; set; }
            public string? RazonSocial { get; set; }
            public string? NroDoc { get; set; }
            public string? Email { get; set; }
        }

        /// <summary>
        /// Holds checkout values as read, with the amount kept as text and the pending
        /// acknowledgement as an integer; ToRow converts them.
        /// </summary>
        private sealed class PointCheckoutDbRecord
        {
            public string OperationId { get; set; } = "";
            public string? OriginId { get; set; }
            public string? Estado { get; set; }
            public int AttemptSequence { get; set; }
            public string? Amount { get; set; }
            public string? Currency { get; set; }
            public string? TerminalId { get; set; }
            public string? DraftHash { get; set; }
            public string? DraftHashEconomico { get; set; }
            public string? OrderId { get; set; }
            public string? PaymentId { get; set; }
            public string? PaymentNumber { get; set; }
            public string? AuthorizationCode { get; set; }
            public string? StatusDetail { get; set; }
            public long? VentaId { get; set; }
            public string? SaleDraftJson { get; set; }
            public int AckPending { get; set; }
            public string? CreatedAtUtc { get; set; }
            public string? UpdatedAtUtc { get; set; }

            /// <summary>
            /// Fills defaults on the way out: a blank state becomes Prepared, a sequence of zero or
            /// less becomes 1, a blank currency becomes ARS, and any nonzero AckPending becomes
            /// true. OperationId falls back to an empty string if null was assigned over its
            /// default.
            /// </summary>
            public PointCheckoutDbRow ToRow()
            {
                return new PointCheckoutDbRow
                {
                    OperationId = OperationId ?? "",
                    OriginId = OriginId,
                    Estado = string.IsNullOrWhiteSpace(Estado) ? "Prepared" : Estado,
                    AttemptSequence = AttemptSequence > 0 ? AttemptSequence : 1,
                    Amount = ParsePointAmount(Amount),
                    Currency = string.IsNullOrWhiteSpace(Currency) ? "ARS" : Currency,
                    TerminalId = TerminalId,
                    DraftHash = DraftHash,
                    DraftHashEconomico = DraftHashEconomico,
                    OrderId = OrderId,
                    PaymentId = PaymentId,
                    PaymentNumber = PaymentNumber,
                    AuthorizationCode = AuthorizationCode,
                    StatusDetail = StatusDetail,
                    VentaId = VentaId,
                    SaleDraftJson = SaleDraftJson,
                    AckPending = AckPending != 0,
                    CreatedAtUtc = CreatedAtUtc,
                    UpdatedAtUtc = UpdatedAtUtc
                };
            }
        }

        private sealed class PointCobroVentaRef
        {
            public long? VentaId { get; set; }
            public string? Estado { get; set; }
            public string? DraftHashEconomico { get; set; }
        }

        private sealed partial class ProductWriteContext
        {
            /// <summary>
            /// Set once at creation through init-only properties, so the branch scope and database
            /// kind cannot change while a write is in progress.
            /// </summary>
            public int SucursalId { get; init; }
            public bool ScopeBySucursal { get; init; }
            public bool IsMySql { get; init; }
        }
    }
}
