/*
 * Turns a stored Point sale draft into a saved sale, an AFIP invoice request and a queued receipt
 * PDF job, and exposes the cart state that the view binds to. InsertarVentaPointDesdeBorradorAsync
 * writes the sale through IDatabaseHelper. Its reconciliarTicket callback can overwrite the
 * draft's NumeroInterno, which QueuePointReceiptFromDraft later reads to name the receipt and its
 * PDF file. The same fiscal tuple (AFIP internal id, document string, fiscal number) drives both
 * which fields are stored and whether a fiscal or non-fiscal PDF job is queued. Cart editing is
 * gated by shared state: a remito under conversion, the shared conversion flag and
 * CheckoutGate.IsCheckoutActive. Property setters raise change notifications for every derived
 * property that depends on them.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Wpf;
using MySqlConnector;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using PdfiumViewer;
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Window = System.Windows.Window;
using Page = System.Windows.Controls.Page;
using TextBox = System.Windows.Controls.TextBox;
using WinMessageBox = System.Windows.MessageBox;
using WinMessageBoxButton = System.Windows.MessageBoxButton;
using WinMessageBoxImage = System.Windows.MessageBoxImage;
using WinMessageBoxResult = System.Windows.MessageBoxResult;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Queues the receipt PDF for a Point sale that is already recorded. It returns without
        /// queueing in three cases: the draft has no Receipt; an invoice was requested but no AFIP
        /// internal id came back; or no destination folder could be resolved. In the last two cases
        /// it tells the user to finish from Historial. Snackbars are posted through
        /// Dispatcher.BeginInvoke rather than called directly.
        /// </summary>
        private void QueuePointReceiptFromDraft(PointSaleDraft draft, long ventaId, (long? afipInternalId, string afipNumeroDoc, long? numeroFiscal) fiscal)
        {
            if (draft.Receipt == null) return;
            // The fiscal job needs AFIP data, so an invoiced sale without an internal id gets no
            // PDF here. The sale stays recorded.
            if (draft.EmitirFactura && !fiscal.afipInternalId.HasValue)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    EnqueueSnackbar("La venta Point quedó registrada. La factura sigue pendiente de revisión; la impresión fiscal debe completarse desde Historial.");
                });
                return;
            }

            // The destination folder depends on whether the receipt is fiscal. A failed result or
            // a blank path both abort, because every later step builds file paths from
            // destino.Path.
            var destino = sistemaStock.Helpers.FileHelpers.ResolveDestinoPdf(draft.EmitirFactura);
            if (!destino.Success || string.IsNullOrWhiteSpace(destino.Path))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    EnqueueSnackbar("La venta Point quedó registrada, pero no se pudo preparar el comprobante. Regeneralo desde Historial.");
                });
                return;
            }

            // The with-expression copies the receipt record, replacing NumeroInterno with the
            // draft's current value. That value may have been changed by the insert callback, so
            // the printed number matches the stored sale.
            var receipt = draft.Receipt with { NumeroInterno = draft.NumeroInterno };
            // Only the exact strings "58" and "80" pick the narrow ticket formats. Any other
            // value, including null or "A4", falls back to A4.
            var formato = draft.FormatoTicket switch
            {
                "58" => PdfHelper.TicketFormato.T58,
                "80" => PdfHelper.TicketFormato.T80,
                _ => PdfHelper.TicketFormato.A4
            };
            // The file name comes from the internal number, e.g. NumeroInterno "000123" gives
            // ticket-000123.pdf inside the destination folder. A second receipt with the same
            // number targets the same path.
            var pathPdf = Path.Combine(destino.Path, $"ticket-{draft.NumeroInterno}.pdf");

            if (draft.EmitirFactura)
            {
                // afipNumeroDoc is read as an exact eight-digit yyyyMMdd date with invariant
                // culture. Any other shape, or null, leaves fechaAfip null instead of throwing.
                DateTime? fechaAfip = DateTime.TryParseExact(fiscal.afipNumeroDoc, "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedFecha)
                    ? parsedFecha
                    : null;

                // The AFIP response is rebuilt locally with success true, the letter "A" and a
                // fiscal number that defaults to 0 when missing. Total is summed from
                // ReceiptItems, not taken from the draft's TotalFinal. NumeroFiscal pads point of
                // sale to 4 and number to 8 digits, e.g. point 3 and number 125 give
                // "0003-00000125". TipoComprobanteAfip is cast straight to the PDF enum.
                QueueFiscalPdfGeneration(new CobroFiscalPdfJob
                {
                    Items = draft.ReceiptItems,
                    DatosVenta = receipt,
                    Afip = new sistemaStock.Models.AfipFacturaResponse(true, null, fiscal.numeroFiscal ?? 0L, fiscal.afipInternalId, fechaAfip, "A"),
                    Total = draft.ReceiptItems.Sum(i => i.Total),
                    PathPdf = pathPdf,
                    CarpetaDestino = destino.Path,
                    FormatoPdf = formato,
                    TipoCbte = (PdfHelper.TipoCbte)draft.TipoComprobanteAfip,
                    TicketId = draft.NumeroInterno,
                    Moneda = draft.MonedaId,
                    Tasa = draft.MonedaCotizacion,
                    DescuentoGlobal = draft.Descuento,
                    RecargoGlobal = draft.Recargo,
                    Copias = receipt.CantCopias,
                    GenerarTicketCambio = draft.ImprimirTicketCambio,
                    VentaId = ventaId,
                    FechaVenta = draft.FechaVenta,
                    VendedorNombre = receipt.VendedorNombre,
                    MostrarVendedor = receipt.MostrarVendedorEnComprobante,
                    OperacionId = draft.OperationId,
                    ItemsCount = draft.Items.Count,
                    FormatoTicket = draft.FormatoTicket,
                    NumeroFiscal = $"{draft.PuntoVentaAfip:D4}-{(fiscal.numeroFiscal ?? 0L):D8}",
                    TipoComprobante = receipt.TipoCbte,
                    ImprimirDespuesDeGenerar = receipt.ImprimirAhora
                });
            }
            else
            {
                // The non-fiscal job carries the same sale, currency, copy and print settings as
                // the fiscal one. It has no AFIP response, comprobante type or fiscal number.
                QueueNoFiscalPdfGeneration(new CobroNoFiscalPdfJob
                {
                    Items = draft.ReceiptItems,
                    DatosVenta = receipt,
                    Total = draft.ReceiptItems.Sum(i => i.Total),
                    PathPdf = pathPdf,
                    CarpetaDestino = destino.Path,
                    FormatoPdf = formato,
                    TicketId = draft.NumeroInterno,
                    Moneda = draft.MonedaId,
                    Tasa = draft.MonedaCotizacion,
                    DescuentoGlobal = draft.Descuento,
                    RecargoGlobal = draft.Recargo,
                    Copias = receipt.CantCopias,
                    GenerarTicketCambio = draft.ImprimirTicketCambio,
                    VentaId = ventaId,
                    FechaVenta = draft.FechaVenta,
                    VendedorNombre = receipt.VendedorNombre,
                    MostrarVendedor = receipt.MostrarVendedorEnComprobante,
                    OperacionId = draft.OperationId,
                    ItemsCount = draft.Items.Count,
                    FormatoTicket = draft.FormatoTicket,
                    ImprimirDespuesDeGenerar = receipt.ImprimirAhora
                });
            }
        }

        /// <summary>
        /// Builds the AFIP request purely by position from draft fields. The literal 0L, 1 and null
        /// arguments are fixed for every Point draft. Per-rate VAT lines are projected from
        /// ItemsIva into AlicIva (code, taxable base, amount), and the currency id goes through
        /// MapMonedaToAfip.
        /// </summary>
        private AfipFacturaRequest ConstruirAfipRequestDesdeBorrador(PointSaleDraft borrador)
        {
            return new AfipFacturaRequest(
                0L,
                borrador.PuntoVentaAfip,
                borrador.TipoComprobanteAfip,
                0L,
                1,
                borrador.TipoDocReceptorAfip,
                borrador.NroDocReceptorAfip,
                borrador.RazonSocialReceptorAfip,
                borrador.CondIvaReceptorCodigo,
                borrador.DomicilioReceptor,
                null,
                borrador.ImpTotal,
                borrador.ImpNeto,
                borrador.ImpIva,
                borrador.ImpExento,
                borrador.ImpOtrosTributos,
                borrador.ImpTotConc,
                borrador.ItemsIva.Select(iva => new AlicIva(iva.Codigo, iva.BaseImp, iva.Importe)).ToList(),
                borrador.FechaVenta,
                null,
                null,
                null,
                MapMonedaToAfip(borrador.MonedaId),
                borrador.MonedaCotizacion,
                null,
                null);
        }

        /// <summary>
        /// Saves the Point sale and returns the new sale id from one of two database calls, chosen
        /// by whether the draft converts a remito. Fiscal number, AFIP ids and net/VAT amounts are
        /// only stored when a comprobante was generated; otherwise those arguments are null.
        /// </summary>
        private async Task<long> InsertarVentaPointDesdeBorradorAsync(
            IDatabaseHelper database,
            string operationId,
            PointSaleDraft borrador,
            (long? afipInternalId, string afipNumeroDoc, long? numeroFiscal) fiscal,
            string draftHashEconomico)
        {
            // The credit-note scope is opened before either insert and disposed when the method
            // returns, so both insert paths run inside it.
            using var notaCredito = SaleCreditNoteScope.Begin(borrador.NotaCreditoId);
            // Either an internal id or a fiscal number alone counts as a generated comprobante.
            // For example, numeroFiscal 125 with no internal id still stores the fiscal fields.
            bool comprobanteGenerado = fiscal.afipInternalId.HasValue || fiscal.numeroFiscal.HasValue;
            // The database may hand back a different internal ticket number. This callback writes
            // it into the draft so the receipt uses the stored number. Null or blank values are
            // ignored, and the draft keeps its previous number.
            Action<string> reconciliarTicket = nuevoTicket =>
            {
                if (!string.IsNullOrWhiteSpace(nuevoTicket))
                    borrador.NumeroInterno = nuevoTicket;
            };

            // The pattern is > 0 rejects both a null RemitoId and zero or negative ids. Those
            // drafts take the normal insert path even when EsConversionRemito is true.
            if (borrador.EsConversionRemito && borrador.RemitoId is > 0)
            {
                // The conversion insert links the sale to its source remito through remitoOrigenId
                // and sets a fixed observation. It passes the Point operation id and economic hash
                // by name.
                return await database.InsertVentaConDatosFiscalesAsync(
                    borrador.MetodoPago,
                    borrador.Descuento,
                    borrador.TotalFinal,
                    borrador.NumeroInterno,
                    borrador.FormatoTicket,
                    borrador.EmitirFactura ? borrador.TipoComprobanteAfip : null,
                    borrador.EmitirFactura ? borrador.PuntoVentaAfip : null,
                    comprobanteGenerado ? fiscal.numeroFiscal : null,
                    comprobanteGenerado ? fiscal.afipInternalId : null,
                    comprobanteGenerado ? fiscal.afipNumeroDoc : null,
                    borrador.TipoDocDb,
                    borrador.NroDocDb,
                    borrador.RazonSocialDb,
                    borrador.CondIvaDb,
                    borrador.Domicilio,
                    comprobanteGenerado ? borrador.ImpNeto : null,
                    comprobanteGenerado ? borrador.ImpIva : null,
                    borrador.MonedaId,
                    borrador.MonedaCotizacion,
                    borrador.MontoPagado,
                    borrador.Vuelto,
                    borrador.SaldoFavor,
                    borrador.EmisorRazonSocial,
                    borrador.EmisorDomicilio,
                    borrador.EmisorCondicionIva,
                    borrador.EmisorBusinessName,
                    borrador.EmisorBusinessAddress,
                    borrador.EmisorIngresosBrutos,
                    borrador.EmisorProvincia,
                    borrador.EmisorCuit,
                    borrador.EmisorInicioActividades,
                    borrador.VendedorId,
                    System.Threading.CancellationToken.None,
                    borrador.ListaPrecioId,
                    false,
                    borrador.ClienteId,
                    borrador.CajaSesionId,
                    null,
                    borrador.Items,
                    observaciones: "Convertida desde remito (cobro Point recuperado)",
                    onNumeroInternoChanged: reconciliarTicket,
                    remitoOrigenId: borrador.RemitoId,
                    pointOperationId: operationId,
                    pointDraftHashEconomico: draftHashEconomico);
            }

            // The regular insert takes Items in a different position than the conversion call. It
            // also passes operationId in two positional slots plus draftHashEconomico, so argument
            // order must be kept exactly when editing.
            return await database.InsertVentaConItemsAsync(
                borrador.MetodoPago,
                borrador.Descuento,
                borrador.TotalFinal,
                borrador.NumeroInterno,
                borrador.FormatoTicket,
                borrador.EmitirFactura ? borrador.TipoComprobanteAfip : null,
                borrador.EmitirFactura ? borrador.PuntoVentaAfip : null,
                comprobanteGenerado ? fiscal.numeroFiscal : null,
                comprobanteGenerado ? fiscal.afipInternalId : null,
                comprobanteGenerado ? fiscal.afipNumeroDoc : null,
                borrador.TipoDocDb,
                borrador.NroDocDb,
                borrador.RazonSocialDb,
                borrador.CondIvaDb,
                borrador.Domicilio,
                comprobanteGenerado ? borrador.ImpNeto : null,
                comprobanteGenerado ? borrador.ImpIva : null,
                borrador.MonedaId,
                borrador.MonedaCotizacion,
                borrador.MontoPagado,
                borrador.Vuelto,
                borrador.SaldoFavor,
                borrador.EmisorRazonSocial,
                borrador.EmisorDomicilio,
                borrador.EmisorCondicionIva,
                borrador.EmisorBusinessName,
                borrador.EmisorBusinessAddress,
                borrador.EmisorIngresosBrutos,
                borrador.EmisorProvincia,
                borrador.EmisorCuit,
                borrador.EmisorInicioActividades,
                borrador.Items,
                borrador.VendedorId,
                System.Threading.CancellationToken.None,
                borrador.ListaPrecioId,
                false,
                borrador.ClienteId,
                borrador.CajaSesionId,
                operationId,
                reconciliarTicket,
                false,
                operationId,
                draftHashEconomico);
        }

        /// <summary>
        /// Maps a VAT percentage to its tax-authority rate code, with a 0.01 tolerance. For
        /// example, 21 → 5, 10.5 → 4, 27 → 6, 5 → 8, 2.5 → 9, 0 → 3. Any unmatched rate returns 0.
        /// </summary>
        private static int MapearAlicuotaPorcentajeACodigoAfip(decimal alicuotaPct)
        {
            // The comparison is strictly less than 0.01, so a rate exactly 0.01 away does not
            // match. For example, 20.99 differs from 21 by 0.01 and returns 0.
            if (Math.Abs(alicuotaPct - 21m) < 0.01m) return 5;
            if (Math.Abs(alicuotaPct - 10.5m) < 0.01m) return 4;
            if (Math.Abs(alicuotaPct - 27m) < 0.01m) return 6;
            if (Math.Abs(alicuotaPct - 5m) < 0.01m) return 8;
            if (Math.Abs(alicuotaPct - 2.5m) < 0.01m) return 9;
            if (Math.Abs(alicuotaPct - 0m) < 0.01m) return 3;
            return 0;
        }

        public string DescuentoText
        {
            get
            {
                // A zero discount shows an empty string rather than a formatted zero amount, so
                // the view can leave the field blank.
                if (_descuento == 0)
                    return string.Empty;
                return _descuento.ToCurrencyClean();
            }
        }

        public ICommand CmdEliminar { get; }

        // Comando para ingreso manual
        public ICommand IngresoManualCommand { get; }
        public ICommand AplicarAjusteCommand { get; }

        #region Props
        public ICommand PonerEnEsperaCommand { get; }
        public ICommand CobrarVentaCommand { get; }
        public ICommand VaciarCarritoCommand { get; }
        public ICommand CrearPresupuestoCommand { get; }
        public ICommand ControlCajaCommand { get; }

        /// <summary>
        /// Conversion counts as active when a remito is being converted in this control or the
        /// shared cart flag says so. Either source alone locks the cart.
        /// </summary>
        private bool ConversionRemitoDirectaActiva
            => _remitoEnConversion != null || _sharedCarritoConversionRemito;

        /// <summary>
        /// Budget mode and remito conversion both mark the cart as one that works without stock
        /// reservation.
        /// </summary>
        private bool CarritoSinReservaStock => ModoPresupuestoActivo || ConversionRemitoDirectaActiva;

        // Estado visible del candado de conversión: se expone para que la superficie lo
        // presente como una característica; la regla vive acá, single-source.
        public bool ModoConversionRemitoActivo => ConversionRemitoDirectaActiva;

        // La frontera soberana: una vez comprometido, no hay otro camino que mute el
        // carrito, y el rechazo alcanza por igual a la presentación y a la regla.
        public bool PuedeMutarCarrito => !ConversionRemitoDirectaActiva && !CheckoutGate.IsCheckoutActive;

        public string ConversionRemitoTexto => _remitoEnConversion != null
            ? $"Convirtiendo remito {_remitoEnConversion.IdentificadorSucursal}. Revisá los datos y cobrá; para cancelar, vaciá el carrito."
            : "Conversión de remito activa";

        /// <summary>
        /// Returns true when a cart change must be refused. An active checkout refuses silently,
        /// without a message and before conversion is checked. Conversion refuses with a message
        /// unless mostrarMensaje is false.
        /// </summary>
        private bool RechazarMutacionDuranteConversion(bool mostrarMensaje = true)
        {
            if (CheckoutGate.IsCheckoutActive) return true;
            if (!ConversionRemitoDirectaActiva) return false;
            if (mostrarMensaje)
                Msg("El contenido del remito no se puede modificar. Podés cobrarlo o vaciar el carrito para cancelar la conversión.", "Conversión de remito");
            return true;
        }

        /// <summary>
        /// Raises change notifications for every property derived from conversion state. It then
        /// asks WPF to re-query command CanExecute, so buttons enable or disable right away.
        /// </summary>
        private void NotificarEstadoConversionRemito()
        {
            OnPropertyChanged(nameof(ModoConversionRemitoActivo));
            OnPropertyChanged(nameof(PuedeMutarCarrito));
            OnPropertyChanged(nameof(ConversionRemitoTexto));
            OnPropertyChanged(nameof(PuedeCobrarVenta));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        public bool HayVentaEnEspera
        {
            get => _hayVentaEnEspera;
            // There is no equality check, so every assignment raises all three notifications even
            // when the value is unchanged.
            set
            {
                _hayVentaEnEspera = value;
                OnPropertyChanged(nameof(HayVentaEnEspera));
                OnPropertyChanged(nameof(BotonEsperaTexto));
                OnPropertyChanged(nameof(CarritoActualTitulo));
            }
        }

        public string BotonEsperaTexto => HayVentaEnEspera
            ? "Recuperar espera"
            : "Poner en espera";

        public bool HayProductosEnCarrito => _carrito.Any();
        /// <summary>
        /// Charging needs at least one cart item, no checkout in progress, and no earlier sale or
        /// remito conversion whose outcome is still uncertain.
        /// </summary>
        public bool PuedeCobrarVenta
        {
            get => HayProductosEnCarrito && !CheckoutGate.IsCheckoutActive
                && !_conversionRemitoResultadoIncierto && !_ventaResultadoIncierto;
        }


        public string BotonFinalizarTexto
        {
            get
            {
                // Conversion is checked first, so a converting cart shows "Cobrar venta" even when
                // budget or remito mode is also on.
                if (ConversionRemitoDirectaActiva) return "Cobrar venta";
                if (ModoPresupuestoActivo) return "Finalizar presupuesto";
                if (ModoRemitoActivo) return "Finalizar remito";
                return "Cobrar venta";
            }
        }

        public bool ModoPresupuestoActivo
        {
            get => _sharedCarritoModoPresupuesto;
            private set
            {
                // Setting the same value is ignored, so dependent labels are only re-notified on a
                // real change.
                if (_sharedCarritoModoPresupuesto == value) return;
                _sharedCarritoModoPresupuesto = value;
                OnPropertyChanged(nameof(ModoPresupuestoActivo));
                OnPropertyChanged(nameof(CarritoActualTitulo));
                OnPropertyChanged(nameof(BotonFinalizarTexto));
                OnPropertyChanged(nameof(BotonPresupuestoTexto));
                OnPropertyChanged(nameof(PuedeCobrarVenta));
            }
        }

        public string BotonPresupuestoTexto
        {
            get
            {
                if (ModoPresupuestoActivo) return "Modo presupuesto";
                if (ModoRemitoActivo) return "Modo remito";
                return "Presupuesto/Remito";
            }
        }

        public string CarritoActualTitulo
        {
            get
            {
                // Budget mode wins over remito mode when both flags are on.
                var tipo = ModoPresupuestoActivo ? "Presupuesto" : ModoRemitoActivo ? "Remito" : "Venta";
                // The "en espera" title only shows when a sale is held and the current cart is
                // empty. For example, remito mode with a held sale and no items gives "Remito en
                // espera".
                return HayVentaEnEspera && !HayProductosEnCarrito ? $"{tipo} en espera" : $"{tipo} actual";
            }
        }
        public sistemaStock.Models.ListaPrecio? ListaPrecioSeleccionada
        {
            get => _listaPrecioSeleccionada;
            set
            {
                // A null value or a list with the current Id is ignored, so reselecting the same
                // list never reapplies prices.
                if (value == null || _listaPrecioSeleccionada?.Id == value.Id)
                    return;

                // During remito conversion, user changes are dropped. Only list loading may still
                // set the selection.
                if (ConversionRemitoDirectaActiva && !_cargandoListasPrecios)
                    return;

                _listaPrecioSeleccionada = value;
                OnPropertyChanged(nameof(ListaPrecioSeleccionada));
                OnPropertyChanged(nameof(ListaPrecioSeleccionadaId));

                // While lists are loading, the value is stored and notified, but the price header
                // update and the apply-to-all pass are skipped.
                if (_cargandoListasPrecios)
                    return;

                ActualizarHeaderPrecioVenta();

                // _aplicandoListaPrecioATodos guards against re-entry when applying the list to
                // all items sets this property again.
                if (AplicarListaPrecioATodos && !_aplicandoListaPrecioATodos)
                    AplicarListaPrecioSeleccionadaATodos(_listaPrecioSeleccionada!.Id);
            }
        }

        /// <summary>
        /// With no list selected, id 1 is used as the fallback.
        /// </summary>
        public int ListaPrecioSeleccionadaId => _listaPrecioSeleccionada?.Id ?? 1;
        /// <summary>
        /// The selector only shows when more than one active price list exists.
        /// </summary>
        public bool MostrarSelectorListaPrecio => ListasPreciosActivas.Count > 1;

        // True mientras se está cargando/parseando un .ritmo en un hilo de fondo.
        // El XAML lo usa para deshabilitar el botón Importar y mostrar feedback visual,
        // evitando lanzar dos parses en paralelo (p.ej. un doble clic).
        public bool IsIngresoMultipleBusy
        {
            get => _isIngresoMultipleBusy;
            private set
            {
                if (_isIngresoMultipleBusy == value) return;
                _isIngresoMultipleBusy = value;
                OnPropertyChanged(nameof(IsIngresoMultipleBusy));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// An Ingreso Multiple open counts as pending while its cancellation source is non-null.
        /// </summary>
        public bool HasPendingIngresoMultipleOpen => _abrirIngresoMultipleCts != null;

        public bool AplicarListaPrecioATodos
        {
            get => _aplicarListaPrecioATodos;
            set
            {
                if (_aplicarListaPrecioATodos == value)
                    return;

                // Like the price list selector, the apply-to-all toggle is locked during remito
                // conversion except while lists load.
                if (ConversionRemitoDirectaActiva && !_cargandoListasPrecios)
                    return;

                _aplicarListaPrecioATodos = value;
                OnPropertyChanged(nameof(AplicarListaPrecioATodos));

                // Turning the toggle on applies the selected list to every item at once. Turning
                // it off changes nothing already applied.
                if (value && !_cargandoListasPrecios && !_aplicandoListaPrecioATodos)
                    AplicarListaPrecioSeleccionadaATodos(ListaPrecioSeleccionadaId);

            }
        }
        #endregion
        #region Run
        /// <summary>
        /// A multiplier below 1 is treated as 1, e.g. 0 scans one unit and 3 scans three.
        /// </summary>
        private decimal CantidadEscaneoPorDefecto
            => Math.Max(1m, _cantidadEscaneoMultiplicador);

        /// <summary>
        /// The indicator only shows for multipliers above 1, matching the case where scans add more
        /// than one unit.
        /// </summary>
        public bool MostrarIndicadorCantidadEscaneo
            => _cantidadEscaneoMultiplicador > 1;

        public string IndicadorCantidadEscaneoTexto
            => ScanQuantityShortcut.TextoIndicador(_cantidadEscaneoMultiplicador);
        #endregion
        #region Public Methods
        /// <summary>
        /// Sales mode is whatever is neither budget nor remito mode.
        /// </summary>
        public bool ModoVentasActivo => !ModoPresupuestoActivo && !ModoRemitoActivo;

        // Orden canónico de los modos de carga. Recorre desde el siguiente al actual y
        // sólo entran los modos extra que estén habilitados.
        internal static EntryMode NextEntryMode(EntryMode current, bool budgetAllowed, bool deliveryAllowed)
        {
            // Tries the following mode, then the one after, then the current mode itself, wrapping
            // modulo 3. Sale is always accepted, while budget and delivery need their flags. For
            // example, with budget disallowed, stepping from Sale skips Budget and lands on
            // Delivery if that is allowed.
            for (int step = 1; step <= 3; step++)
            {
                var candidate = (EntryMode)(((int)current + step) % 3);
                if (candidate == EntryMode.Sale
                    || (candidate == EntryMode.Budget && budgetAllowed)
                    || (candidate == EntryMode.Delivery && deliveryAllowed))
                {
                    return candidate;
                }
            }

            // Returned only if none of the three candidates passed the checks.
            return EntryMode.Sale;
        }

        public bool ModoRemitoActivo
        {
            get => _sharedCarritoModoRemito;
            private set
            {
                // Setting the same value is ignored. A real change re-notifies the title, button
                // texts and PuedeCobrarVenta, which read this flag.
                if (_sharedCarritoModoRemito == value) return;
                _sharedCarritoModoRemito = value;
                OnPropertyChanged(nameof(ModoRemitoActivo));
                OnPropertyChanged(nameof(CarritoActualTitulo));
                OnPropertyChanged(nameof(BotonFinalizarTexto));
                OnPropertyChanged(nameof(BotonPresupuestoTexto));
                OnPropertyChanged(nameof(PuedeCobrarVenta));
            }
        }
        #endregion
        #region Auto Balanza
        public string AutoBalanzaEstadoTexto
        {
            get => _autoBalanzaEstadoTexto;
            private set
            {
                // Equal text is ignored, so repeated status updates do not raise notifications.
                if (_autoBalanzaEstadoTexto == value) return;
                _autoBalanzaEstadoTexto = value;
                OnPropertyChanged(nameof(AutoBalanzaEstadoTexto));
            }
        }
        #endregion
        #region Ajustes Precios
        /// <summary>
        /// Converts an amount into SaleCurrency at SaleRate, rounding to 2 decimals through
        /// CurrencyHelper.ConvertAmount.
        /// </summary>
        private decimal Conv(decimal v) => CurrencyHelper.ConvertAmount(v, SaleCurrency, SaleRate, 2);

        public ICommand ChangeCurrencyCommand { get; }
        public ICommand EditarPrecioCommand { get; }
        public string SaleCurrency { get; private set; }   // "ARS" (base) | "USD" | "EUR" | "BRL"
        public decimal SaleRate { get; private set; }   // ARS por 1 unidad de SaleCurrency
        #endregion
    }
}
