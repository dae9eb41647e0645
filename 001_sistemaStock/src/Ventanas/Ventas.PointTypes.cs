/*
 * Supports the Point card-terminal path of the sales screen with notices, amount conversion, cart
 * rollback and reset, and exception classification. It also declares the data types the Point flow
 * carries: a full sale draft with IVA lines, charge request and result objects, cached Point
 * status flags, and a queue of unpaid Point sales waiting to be resumed. Most helpers read or
 * write the control's shared state (`_carrito`, discount, credit note, column options) and then
 * raise property-change notifications so bindings refresh. The resume queue receives all screen
 * interaction through delegates, so it only decides order and when to offer a sale.
 */
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Only queues a snackbar through EnqueueSnackbar; no sale or invoice state is changed
        /// here.
        /// </summary>
        private void EnqueueAvisoFacturaPointPendiente()
        {
            EnqueueSnackbar("La venta Point quedó registrada. La factura sigue pendiente de revisión; la impresión fiscal debe completarse desde Historial.");
        }

        private void EnqueueAvisoComprobantePointNoPreparado()
        {
            EnqueueSnackbar("La venta Point quedó registrada, pero no se pudo preparar el comprobante. Regeneralo desde Historial.");
        }

        /// <summary>
        /// Rounds to 2 decimals away from zero in both branches, so 2.345 pesos gives 2.35 rather
        /// than banker's 2.34, and 12.345 dollars at a rate of 2.5 gives 30.8625, stored as 30.86.
        /// </summary>
        private static decimal ConvertirImporteAPesos(decimal importe, bool esDolar, decimal cotizacion)
        {
            if (!esDolar)
            {
                return Math.Round(importe, 2, MidpointRounding.AwayFromZero);
            }

            return Math.Round(importe * cotizacion, 2, MidpointRounding.AwayFromZero);
        }

        private void RegistrarColumnaCarrito(
            DataGridColumn column,
            string id,
            string displayName,
            bool defaultVisible = true,
            bool requiresVariants = false,
            bool requiresMultiplePriceLists = false)
        {
            // A null column is skipped silently, so `_carritoColumnOptions` only holds real grid
            // columns; the variant and price-list flags are kept on the option for later
            // filtering.
            if (column is null)
            {
                return;
            }

            _carritoColumnOptions.Add(new CarritoColumnVisibilityOption(id, displayName, column, defaultVisible, requiresVariants, requiresMultiplePriceLists));
        }

        /// <summary>
        /// Undoes quantities just added to the cart. Each line loses the added amount and that
        /// amount goes back to its ProductoOriginal.Cantidad. For example, a line at 3 with 2 added
        /// drops to 1 while the original goes from 5 to 7. Any line that reaches zero or below is
        /// removed from the cart.
        /// </summary>
        private void RevertirItemsAgregados(
            IEnumerable<(VentaItemViewModel Item, decimal Cantidad)> itemsAgregados,
            (VentaItemViewModel Item, decimal Cantidad)? itemTolerancia)
        {
            foreach (var (item, cantidad) in itemsAgregados)
            {
                item.Cantidad = PesoHelper.AjustarAPeso(item.Cantidad - cantidad);
                item.ProductoOriginal.Cantidad = PesoHelper.AjustarAPeso(item.ProductoOriginal.Cantidad + cantidad);
                if (item.Cantidad <= 0m)
                {
                    _carrito.Remove(item);
                }
            }

            if (itemTolerancia.HasValue)
            {
                var tolerancia = itemTolerancia.Value;
                // The tolerance entry only lowers the cart line; unlike the loop above,
                // ProductoOriginal.Cantidad is not restored for it.
                tolerancia.Item.Cantidad = PesoHelper.AjustarAPeso(tolerancia.Item.Cantidad - tolerancia.Cantidad);
                if (tolerancia.Item.Cantidad <= 0m)
                {
                    _carrito.Remove(tolerancia.Item);
                }
            }

            // Totals are notified once, after all quantities and removals are applied.
            NotifyTotalChanged();
        }

        /// <summary>
        /// Resets the cart, shared client, discount and applied credit note. `_descuento` is
        /// written directly, so the Descuento and DescuentoText notifications must be raised by
        /// hand for bindings to see the change.
        /// </summary>
        private void LimpiarVentaActual()
        {
            _carrito.Clear();
            _sharedClientePresupuesto = null;
            _descuento = 0m;
            _notaCreditoAplicada = null;
            OnPropertyChanged(nameof(Descuento));
            OnPropertyChanged(nameof(DescuentoText));
            NotifyTotalChanged();
            OnPropertyChanged(nameof(HayProductosEnCarrito));
            RefreshVentasGrid();
        }

        internal static bool EsVentaNumeroInternoDuplicado(Exception ex)
            => DatabaseHelper.IsVentaNumeroInternoDuplicateException(ex);

        /// <summary>
        /// Walks the whole InnerException chain, so a duplicate wrapped by other exceptions is
        /// still detected. MySQL error 1062 is a duplicate-key error, and the message must also
        /// name the unique index on the AFIP number.
        /// </summary>
        internal static bool EsAfipNumeroDuplicado(Exception ex)
        {
            for (var actual = ex; actual != null; actual = actual.InnerException)
            {
                if (actual is MySqlException mysqlEx
                    && mysqlEx.Number == 1062
                    && mysqlEx.Message.Contains("uq_Ventas_AfipNumero", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // SQLite exceptions are matched by type name, which needs no reference to a SQLite
                // library. Any such exception whose message mentions TipoComprobanteAfip counts as
                // a duplicate, whatever its error code.
                if (actual.GetType().Name == "SQLiteException" || actual.GetType().FullName == "Microsoft.Data.Sqlite.SqliteException")
                {
                    if (actual.Message.Contains("TipoComprobanteAfip", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Quantity, cost and IVA rate are copied unchanged from the view model; only the net
        /// subtotal and IVA amount pass through Conv before being stored as the adjusted values.
        /// </summary>
        private ItemAjustadoParaAfip CrearItemAjustadoParaAfip(VentaItemViewModel vm)
        {
            return new ItemAjustadoParaAfip
            {
                ProductoId = vm.VentaItemProductoId,
                Articulo = vm.Articulo,
                Cantidad = vm.Cantidad,
                CostoUnitarioAlVender = vm.CostoUnitarioAlVender,
                AlicuotaIvaPct = vm.AlicuotaIvaPct,
                BaseImponibleAjustada = Conv(vm.SubtotalNeto),
                MontoIvaAjustado = Conv(vm.MontoIva)
            };
        }

        private void EnfocarVista()
        {
            // Focus() sets WPF logical focus and Keyboard.Focus sets keyboard focus; both are set
            // so key input reaches this control.
            Focus();
            Keyboard.Focus(this);
        }

        /// <summary>
        /// Returns true as soon as any exception in the chain is a DbException, IOException or
        /// SocketException. A null exception, or a chain with none of these, returns false.
        /// </summary>
        internal static bool EsErrorDeConexion(Exception? e)
        {
            for (; e != null; e = e.InnerException)
            {
                if (e is DbException || e is IOException || e is SocketException)
                {
                    return true;
                }
            }

            return false;
        }

        internal static string ObtenerCodigoMonedaVisible(string moneda)
            => CurrencyFormatter.GetDisplayCode(moneda);

        /// <summary>
        /// Releases one hold on the static `_openProductSelectors` counter. Interlocked.Exchange
        /// lets only the first Dispose decrement it, so disposing twice cannot push the count below
        /// what was taken.
        /// </summary>
        private sealed class SelectorCartSessionHold : IDisposable
        {
            /// <summary>
            /// 0 until the first Dispose, then 1.
            /// </summary>
            private int released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref released, 1) == 0)
                {
                    Interlocked.Decrement(ref _openProductSelectors);
                }
            }
        }

        private class ItemAjustadoParaAfip
        {
            public int ProductoId { get; set; }
            public decimal Cantidad { get; set; }
            public decimal CostoUnitarioAlVender { get; set; }
            public decimal AlicuotaIvaPct { get; set; }
            public decimal BaseImponibleAjustada { get; set; }
            public decimal MontoIvaAjustado { get; set; }
            /// <summary>
            /// Computed on every read from AlicuotaIvaPct, so changing the rate changes the AFIP
            /// code with it.
            /// </summary>
            public int IdAlicuotaAfip => MapearAlicuotaPorcentajeACodigoAfip(AlicuotaIvaPct);
            public string Articulo { get; set; } = string.Empty;
        }

        /// <summary>
        /// Immutable snapshot of the Point integration flags and account currency, replaced as a
        /// whole rather than edited field by field.
        /// </summary>
        private sealed record PointEstadoCache(
            bool Enabled,
            bool Linked,
            bool CanCharge,
            bool TieneTerminal,
            bool QrEnabled,
            string AccountCurrency);

        /// <summary>
        /// Mutable carrier for everything a Point sale needs: totals, payment, client and AFIP
        /// receptor data, issuer data, line items and receipt snapshot. Properties left unset keep
        /// the defaults below.
        /// </summary>
        internal sealed class PointSaleDraft
        {
            public bool EsConversionRemito { get; set; }
            public long? RemitoId { get; set; }
            public decimal Descuento { get; set; }
            public decimal TotalFinal { get; set; }
            public decimal MontoPagado { get; set; }
            public decimal Vuelto { get; set; }
            public decimal SaldoFavor { get; set; }
            public int? ClienteId { get; set; }
            public long? CajaSesionId { get; set; }
            public int SucursalId { get; set; }
            public int? VendedorId { get; set; }
            public DateTime FechaVenta { get; set; }
            public bool EmitirFactura { get; set; }
            public int TipoComprobanteAfip { get; set; }
            public int PuntoVentaAfip { get; set; }
            public int? TipoDocDb { get; set; }
            public long? NroDocDb { get; set; }
            public string? RazonSocialDb { get; set; }
            public string? CondIvaDb { get; set; }
            public string? Domicilio { get; set; }
            public long NroDocReceptorAfip { get; set; }
            public string? RazonSocialReceptorAfip { get; set; }
            public string? DomicilioReceptor { get; set; }
            public decimal ImpTotal { get; set; }
            public decimal ImpNeto { get; set; }
            public decimal ImpIva { get; set; }
            public decimal ImpExento { get; set; }
            public decimal ImpOtrosTributos { get; set; }
            public decimal ImpTotConc { get; set; }
            public PointReceiptSnapshot? Receipt { get; set; }
            public bool ImprimirTicketCambio { get; set; }
            public decimal Recargo { get; set; }
            public string? PrinterName { get; set; }
            public long? NotaCreditoId { get; set; }
            public string Version { get; set; } = "1";
            public string OperationId { get; set; } = string.Empty;
            public string MetodoPago { get; set; } = string.Empty;
            public string NumeroInterno { get; set; } = string.Empty;
            public string FormatoTicket { get; set; } = string.Empty;
            /// <summary>
            /// Defaults give a peso sale at rate 1 on price list 1, with fiscal state "NoIniciada"
            /// and the receptor codes shown, until a caller assigns other values.
            /// </summary>
            public string MonedaId { get; set; } = "ARS";
            public decimal MonedaCotizacion { get; set; } = 1m;
            public int ListaPrecioId { get; set; } = 1;
            public int TipoDocReceptorAfip { get; set; } = 99;
            public int CondIvaReceptorCodigo { get; set; } = 5;
            public string FiscalEstado { get; set; } = "NoIniciada";
            public List<PointSaleDraftIva> ItemsIva { get; set; } = new();
            public List<VentaItemInsertRequest> Items { get; set; } = new();
            public string EmisorRazonSocial { get; set; } = string.Empty;
            public string EmisorDomicilio { get; set; } = string.Empty;
            public string EmisorCondicionIva { get; set; } = string.Empty;
            public string EmisorBusinessName { get; set; } = string.Empty;
            public string EmisorBusinessAddress { get; set; } = string.Empty;
            public string EmisorIngresosBrutos { get; set; } = string.Empty;
            public string EmisorProvincia { get; set; } = string.Empty;
            public string EmisorCuit { get; set; } = string.Empty;
            public string EmisorInicioActividades { get; set; } = string.Empty;
            public List<VentaItem> ReceiptItems { get; set; } = new();
            public string CajaTerminalId { get; set; } = string.Empty;
            public string PointTerminalId { get; set; } = string.Empty;
        }

        /// <summary>
        /// One entry of ItemsIva, holding an IVA code with its taxable base and tax amount.
        /// </summary>
        internal sealed class PointSaleDraftIva
        {
            public int Codigo { get; set; }
            public decimal BaseImp { get; set; }
            public decimal Importe { get; set; }
        }

        /// <summary>
        /// Init-only, so a charge request cannot change after it is built; it pairs the draft hash
        /// with the one already stored, if any.
        /// </summary>
        private sealed class PointCobroSolicitud
        {
            public decimal Importe { get; init; }
            public bool FilaYaExistia { get; init; }
            public string? DraftHashPersistido { get; init; }
            public string OperationId { get; init; } = string.Empty;
            public string Moneda { get; init; } = "ARS";
            public string TerminalId { get; init; } = string.Empty;
            public string DraftHash { get; init; } = string.Empty;
        }

        /// <summary>
        /// Outcome of a Point charge attempt as separate flags plus a message for the user.
        /// </summary>
        private sealed class PointCobroResultado
        {
            public bool EsperandoEnSegundoPlano { get; init; }
            public bool Continuar { get; init; }
            public bool Aprobado { get; init; }
            public bool Incierto { get; init; }
            public string Mensaje { get; init; } = string.Empty;
        }

        /// <summary>
        /// Holds what is needed to rebuild an unpaid Point sale: the amount, cart items, client,
        /// discount, credit note and prefill for the confirmation step.
        /// </summary>
        internal sealed record PointVentaPorRetomar(
            string OperationId,
            decimal Importe,
            IReadOnlyList<VentaItemViewModel> Items,
            Cliente? Cliente,
            decimal Descuento,
            NotaAfip? NotaCredito,
            ConfirmarVentaPrefill Prefill);

        /// <summary>
        /// Keeps unpaid Point sales in first-in, first-out order and offers them one at a time
        /// while the screen is free. Checking whether the screen is free, asking, resuming and
        /// notifying are all done through the delegates passed in.
        /// </summary>
        internal sealed class PointVentasPorRetomarFlujo
        {
            private readonly Func<bool> pantallaLibre;
            private readonly Func<PointVentaPorRetomar, bool> preguntarRetomar;
            private readonly Func<PointVentaPorRetomar, Task<bool>> retomar;
            private readonly Action<string> avisar;
            /// <summary>
            /// Mirrors pendientes.Count and is updated with Interlocked, so Pendientes can be read
            /// through Volatile.Read without touching the list.
            /// </summary>
            private int cantidad;
            /// <summary>
            /// Set while an offer loop runs, so a second OfrecerAsync call returns at once instead
            /// of offering the same queue twice.
            /// </summary>
            private bool ofreciendo;
            private readonly List<PointVentaPorRetomar> pendientes = new();

            internal PointVentasPorRetomarFlujo(
                Func<bool> pantallaLibre,
                Func<PointVentaPorRetomar, bool> preguntarRetomar,
                Func<PointVentaPorRetomar, Task<bool>> retomar,
                Action<string> avisar)
            {
                this.pantallaLibre = pantallaLibre;
                this.preguntarRetomar = preguntarRetomar;
                this.retomar = retomar;
                this.avisar = avisar;
            }

            internal int Pendientes => Volatile.Read(ref cantidad);

            /// <summary>
            /// Appends the sale, then offers the queue at once if the screen is free. Otherwise it
            /// only shows a notice with the formatted amount and returns a completed task.
            /// </summary>
            internal Task EncolarAsync(PointVentaPorRetomar venta)
            {
                pendientes.Add(venta);
                Interlocked.Increment(ref cantidad);
                if (pantallaLibre())
                {
                    return OfrecerAsync();
                }

                avisar($"El cobro con Point de {FormatearImportePoint(venta.Importe)} terminó sin pago. Cuando termines la venta actual vas a poder retomarlo.");
                return Task.CompletedTask;
            }

            internal async Task OfrecerAsync()
            {
                if (ofreciendo)
                {
                    return;
                }

                ofreciendo = true;
                try
                {
                    // pantallaLibre is checked again before each sale, so the loop stops as soon
                    // as the screen becomes busy.
                    while (pendientes.Count > 0 && pantallaLibre())
                    {
                        var venta = pendientes[0];
                        // The sale is removed before asking, so a declined sale is dropped for
                        // good. With A and B queued, declining A moves straight on to B.
                        pendientes.RemoveAt(0);
                        Interlocked.Decrement(ref cantidad);
                        if (preguntarRetomar(venta))
                        {
                            // If resuming fails, the sale goes back to the front and the count is
                            // restored, so it is offered first next time; the loop then stops.
                            if (!await retomar(venta))
                            {
                                pendientes.Insert(0, venta);
                                Interlocked.Increment(ref cantidad);
                                avisar("Terminá la venta actual para retomar la del cobro Point.");
                                return;
                            }
                        }
                    }
                }
                finally
                {
                    // Cleared in finally, so a later call can offer again even if a delegate
                    // threw.
                    ofreciendo = false;
                }
            }
        }

        /// <summary>
        /// Immutable description of one print: file path, number of copies, paper width in
        /// millimetres and a label.
        /// </summary>
        private sealed class CobroPrintJob
        {
            public CobroPrintJob(string path, int copias, int paperWidthMm, string descripcion)
            {
                Path = path;
                Copias = copias;
                PaperWidthMm = paperWidthMm;
                Descripcion = descripcion;
            }

            public string Path { get; }
            public int Copias { get; }
            public int PaperWidthMm { get; }
            public string Descripcion { get; }
        }

        private sealed partial class CobroNoFiscalPdfJob
        {
            /// <summary>
            /// Init-only inputs for a non-fiscal PDF of a charge; DatosVenta and CarpetaDestino may
            /// be left null.
            /// </summary>
            public IConfirmarVentaData? DatosVenta { get; init; }
            public decimal Total { get; init; }
            public string? CarpetaDestino { get; init; }
            public PdfHelper.TicketFormato FormatoPdf { get; init; }
            public decimal DescuentoGlobal { get; init; }
            public decimal RecargoGlobal { get; init; }
            public bool GenerarTicketCambio { get; init; }
        }
    }
}
