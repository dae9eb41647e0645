/*
 * Rebuilds the printable documents of a past sale from the stored sale, its items and any
 * electronic invoice linked to it, then returns them to the caller, shows them or prints them. The
 * sale and its invoice are loaded first. Whether an invoice exists selects one of two paths: the
 * fiscal path renders the invoice with its CAE data, and the non-fiscal path builds the customer
 * block from the sale, a related client record and an IVA default. Either path can write a
 * purchase ticket and, in clothing mode, an exchange ticket to temp PDF paths. Those paths then
 * go, in this order of precedence, to a caller-supplied list, to the PDF viewer (merged into one
 * file when there are two), or to silent printing. When a trace item is passed, each stage is
 * timed into the historial log using one shared stopwatch.
 */
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Three modes decide the outcome. A non-null capturarArchivos only collects file paths.
        /// soloCopia opens the viewer. Otherwise the files are printed on printerName.
        /// fechaVentaOverride and a non-blank numeroInterno replace the stored date and internal
        /// number. The two incluir flags choose which documents are generated at all.
        /// </summary>
        private async Task AbrirVentaDesdeHistorialAsync(
            int ventaId,
            PdfHelper.TicketFormato formato,
            int copiasA4,
            bool incluirTicketCompra,
            bool incluirTicketCambio,
            string? printerName,
            DateTime? fechaVentaOverride = null,
            string? numeroInterno = null,
            List<string>? capturarArchivos = null,
            bool soloCopia = false,
            VentaHistorialItem? traceItem = null,
            Stopwatch? traceStopwatch = null)
        {
            // Reuses the caller's stopwatch so that timings continue an outer trace. A new one is
            // started only when a trace item exists; otherwise it stays null. Every trace log
            // below checks both traceItem and stopwatch, so a null stopwatch turns tracing off.
            var stopwatch = traceStopwatch ?? (traceItem != null ? Stopwatch.StartNew() : null);
            Window? ownerWindow = null;
            // Logs exchange-ticket generation failures. The historial trace entry is written only
            // when tracing is active; the application log entry always runs.
            void RegistrarDiagnostico(Exception ex)
            {
                if (traceItem != null && stopwatch != null)
                    LogHistorialError("HistorialAbrirVentaPdfError", ex, stopwatch, traceItem, "VentaPdf", formato,
                        new Dictionary<string, string> { ["Stage"] = "GeneratePdf" });

                AppLog.Error("Informes", "HistorialAbrirVentaPdf", "No se pudo generar un comprobante de la venta.", ex, "FALLA");
            }

            // Loads the sale header and its items in one call. The items trace records how many
            // were loaded; when the list is null, no count is recorded.
            var (venta, detalle) = await _dbHelper.GetVentaCompletaAsync(ventaId);
            if (traceItem != null && stopwatch != null)
                LogHistorialTiming("HistorialAbrirVentaPdfTrace", "Venta e items cargados para generar PDF.", stopwatch, traceItem, "VentaPdf", formato,
                    new Dictionary<string, string?> { ["Stage"] = "LoadVentaCompleta", ["Items"] = detalle?.Count.ToString() });
            // A missing sale shows an error and returns before any path is computed or any file is
            // written.
            if (venta == null)
            {
                CustomMessageBox.Show($"Venta {ventaId} no encontrada.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var ventaFuente = venta;
            // A sale without an item list continues with an empty list, so the amount helpers and
            // PDF generators below always receive a list.
            detalle ??= new List<VentaItem>();

            // The linked electronic invoice, if any, drives the rest of the method. Its presence
            // makes the sale fiscal, and its point of sale and number name the output file.
            var facturaEmitida = await _dbHelper.GetFacturaAfipByVentaIdAsync(ventaId);
            if (traceItem != null && stopwatch != null)
                LogHistorialTiming("HistorialAbrirVentaPdfTrace", "Factura asociada resuelta para PDF.", stopwatch, traceItem, "VentaPdf", formato,
                    new Dictionary<string, string?> { ["Stage"] = "LoadFactura", ["FacturaEncontrada"] = facturaEmitida != null ? "SI" : "NO" });
            bool fiscalEmitida = facturaEmitida != null;
            // El toggle "Imprimir ticket de compra" fuerza el reemprint incluso si la venta es fiscal.
            int copiasA4Total = Math.Max(copiasA4, 1);
            // Example: an A4 preview of a non-fiscal sale with copiasA4 = 0 gives Max(0, 1) = 1,
            // which this line raises to 3. With copiasA4 = 5 the value stays 5. Capture mode,
            // thermal formats and printing mode (soloCopia false) keep Max(copiasA4, 1).
            if (soloCopia && formato == PdfHelper.TicketFormato.A4 && capturarArchivos == null && (!fiscalEmitida || incluirTicketCompra))
                copiasA4Total = Math.Max(copiasA4Total, 3);

            // An exchange ticket needs both the caller's flag and the ModoIndumentaria setting.
            // From here on the method checks only incluirCambio, including when it collects, shows
            // or prints files.
            bool incluirCambio = incluirTicketCambio && Settings.Default.ModoIndumentaria;
            string emisorRazonSocial = PrimerValorNoVacio(Settings.Default.RazonSocialEmisor, Settings.Default.BusinessName);
            string emisorDomicilio = Settings.Default.DomicilioComercial ?? string.Empty;
            string emisorCondicionIva = IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor);
            string emisorBusinessName = Settings.Default.BusinessName ?? string.Empty;
            string emisorBusinessAddress = Settings.Default.BusinessAddress ?? string.Empty;
            // Numeric settings that are zero or negative become empty strings rather than "0". An
            // unset start date (DateTime.MinValue) becomes null.
            string emisorIngresosBrutos = Settings.Default.IngresosBrutos > 0 ? Settings.Default.IngresosBrutos.ToString() : string.Empty;
            string emisorProvincia = Settings.Default.ProvinciaFacturacion ?? string.Empty;
            string emisorCuit = Settings.Default.CuitEmisor > 0 ? Settings.Default.CuitEmisor.ToString() : string.Empty;
            DateTime? emisorFechaInicioActividades = Settings.Default.FechaInicioActividades > DateTime.MinValue
                ? Settings.Default.FechaInicioActividades
                : null;
            int puntoVentaAfipDefault = Settings.Default.PuntoVentaAfip;
            // The override date wins over the stored sale time. The date derived from it by
            // ObtenerFechaRegistroHistorial is passed as the emission date to every document
            // generated below.
            var fechaReferencia = fechaVentaOverride ?? ventaFuente.FechaHora;
            DateTime fechaRegistro = ObtenerFechaRegistroHistorial(fechaReferencia);
            // A null or whitespace numeroInterno argument falls back to the number stored with the
            // sale, then to an empty string. The result names the temp files and is printed on the
            // tickets.
            string numeroInternoHistorial = string.IsNullOrWhiteSpace(numeroInterno) ? ventaFuente.NumeroInterno ?? string.Empty : numeroInterno;
            decimal descuentoHistorial = ventaFuente.Descuento;

            // Fiscal names pad the point of sale to 4 digits and the voucher number to 8. Example:
            // PtoVta 3, NroCbte 125 and format A4 give "fac-0003-00000125-A4.pdf". Non-fiscal
            // sales use the internal number instead, for example "ticket-00012-T80.pdf".
            string nombreBase = fiscalEmitida
                ? $"fac-{facturaEmitida?.PtoVta:D4}-{facturaEmitida?.NroCbte:D8}-{formato}.pdf"
                : $"ticket-{numeroInternoHistorial}-{formato}.pdf";
            string pdfPath = Path.Combine(Path.GetTempPath(), nombreBase);
            // The exchange ticket is always named after the internal number, even for fiscal
            // sales. Example: "ticket-cambio-00012-T80.pdf".
            var pdfCambioPath = Path.Combine(Path.GetTempPath(), $"ticket-cambio-{numeroInternoHistorial}-{formato}.pdf");

            // Both names are passed through TempDocumentPathHelper.Preparar, and only the returned
            // paths are written. The two Preparado variables stay null until a document is
            // actually generated. The capture, view and print stages test these variables, not the
            // paths.
            pdfPath = TempDocumentPathHelper.Preparar(pdfPath);
            pdfCambioPath = TempDocumentPathHelper.Preparar(pdfCambioPath);
            string? pdfTicketCompraPreparado = null;
            string? pdfTicketCambioPreparado = null;

            if (fiscalEmitida)
            {
                // The response printed on the invoice comes from the record's stub conversion,
                // then from its full conversion. If both return null, a response is built from the
                // record's number, CAE, parsed CAE expiry, result (defaulting to "A"), total and
                // point of sale.
                var afipResponse = facturaEmitida?.ToAfipResponseStub() ?? facturaEmitida?.ToAfipResponse() ?? new AfipFacturaResponse(
                    true,
                    null,
                    facturaEmitida?.NroCbte ?? 0,
                    facturaEmitida?.Cae,
                    ParseDateNullable(facturaEmitida?.VtoCae),
                    facturaEmitida?.Resultado ?? "A",
                    false,
                    AfipNotaTipo.Ninguna,
                    null,
                    facturaEmitida?.TotalCbte,
                    null,
                    facturaEmitida?.PtoVta,
                    null,
                    false);

                // The payment method and paid amount come from the sale because the invoice
                // conversion receives them as arguments. If that conversion yields nothing, the
                // sale's own stub is used instead.
                IConfirmarVentaData confirmarVentaData = facturaEmitida?.ToConfirmarVentaStub(
                    ventaFuente.MetodoPago,
                    ventaFuente.MontoPagado)
                    ?? ventaFuente.ToConfirmarVentaStub();

                // Currency resolution: the sale's currency if set, else the invoice's, else "ARS".
                // Example: sale MonedaId "" and invoice "USD" give "USD". A null invoice currency
                // gives "ARS".
                var monedaFac = string.IsNullOrEmpty(ventaFuente.MonedaId)
                    ? facturaEmitida?.MonedaId ?? "ARS"
                    : ventaFuente.MonedaId;

                // The snapshot values below are written only when the conversion produced a
                // ConfirmarVentaStub. Any other IConfirmarVentaData implementation is rendered as
                // returned, without the seller, issuer or payment overrides.
                if (confirmarVentaData is MappingExtensions.ConfirmarVentaStub stubFiscal)
                {
                    stubFiscal.SaldoFavor = ventaFuente.SaldoFavor;
                    stubFiscal.NumeroInterno = numeroInternoHistorial;
                    stubFiscal.VendedorNombre = ventaFuente.VendedorNombre ?? stubFiscal.VendedorNombre;
                    stubFiscal.MostrarVendedorEnComprobante = UserRoleHelper.DebeMostrarVendedorEnComprobante(ventaFuente.VendedorRol);
                    // Snapshot del emisor: si la venta está persistida con datos, usamos esos por defecto.
                    stubFiscal.EmisorRazonSocial = PrimerValorNoVacio(ventaFuente.EmisorRazonSocial, emisorRazonSocial);
                    stubFiscal.EmisorDomicilio = PrimerValorNoVacio(ventaFuente.EmisorDomicilio, emisorDomicilio);
                    stubFiscal.EmisorCondicionIva = PrimerValorNoVacio(ventaFuente.EmisorCondicionIva, emisorCondicionIva);
                    stubFiscal.EmisorBusinessName = PrimerValorNoVacio(ventaFuente.EmisorBusinessName, emisorBusinessName);
                    stubFiscal.EmisorBusinessAddress = PrimerValorNoVacio(ventaFuente.EmisorBusinessAddress, emisorBusinessAddress);
                    stubFiscal.EmisorIngresosBrutos = PrimerValorNoVacio(ventaFuente.EmisorIngresosBrutos, emisorIngresosBrutos);
                    stubFiscal.EmisorProvincia = PrimerValorNoVacio(ventaFuente.EmisorProvincia, emisorProvincia);
                    stubFiscal.EmisorCuit = PrimerValorNoVacio(ventaFuente.EmisorCuit, emisorCuit);
                    // A stored start date that can't be parsed falls back to the configured date
                    // or null. A parsed date loses its time part through .Date.
                    stubFiscal.EmisorFechaInicioActividades = ParseDateNullable(ventaFuente.EmisorInicioActividades)?.Date ?? emisorFechaInicioActividades;
                    // Point-of-sale fallback: the sale's own value, then the invoice's, then the
                    // configured default.
                    stubFiscal.PuntoVentaAfip = ventaFuente.PuntoVentaAfip ?? facturaEmitida?.PtoVta ?? puntoVentaAfipDefault;
                    // Paid amount and change are filled only when something was paid, so a zero
                    // amount leaves both fields as the stub had them. MontoPagadoText uses the
                    // invariant culture; for example, 1500.5 becomes "1500.5" regardless of the
                    // machine locale.
                    if (ventaFuente.MontoPagado > 0)
                    {
                        decimal montoPagado = ventaFuente.MontoPagado;
                        decimal vuelto = ventaFuente.Vuelto;
                        stubFiscal.MontoPagadoText = montoPagado.ToString(CultureInfo.InvariantCulture);
                        // USD amounts are printed as a plain number with a " USD" suffix. Every
                        // other currency uses the es-AR currency formatting.
                        stubFiscal.MontoPagadoFormateado = monedaFac.Equals("USD", StringComparison.OrdinalIgnoreCase)
                            ? CurrencyFormatter.FormatNumber(montoPagado, null) + " USD"
                            : montoPagado.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
                        stubFiscal.Vuelto = vuelto;
                        stubFiscal.VueltoFormateado = monedaFac.Equals("USD", StringComparison.OrdinalIgnoreCase)
                            ? CurrencyFormatter.FormatNumber(vuelto, null) + " USD"
                            : vuelto.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
                    }
                }

                // The historical rate comes from the currency, the sale's stored rate and the
                // invoice's rate (0 when the invoice has none). That same rate is used both for
                // the adjustments and by the generators.
                var tasaFiscal = SaleAmountsHelper.HistoricalRate(monedaFac, ventaFuente.MonedaCotizacion, facturaEmitida?.MonedaCotizacion ?? 0m);
                // The invoice total is preferred over the sale total as the target amount. The
                // three returned values are passed to both generators in matching positions, and
                // the third is also used as the applied discount.
                var (intFiscal, descFiscal, ajFiscal) = SaleAmountsHelper.HistoricalAdjustments(detalle, facturaEmitida?.TotalCbte ?? ventaFuente.TotalFinal, descuentoHistorial, monedaFac, tasaFiscal);
                var descuentoAplicado = ajFiscal;
                var detalleFisc = detalle;

                if (incluirTicketCompra)
                {
                    // A4 invoices are rendered by the HTML-based generator, which receives
                    // copiasA4Total. The other formats go through PdfHelper.GenerarFiscal.
                    if (formato == PdfHelper.TicketFormato.A4)
                    {
                        await HtmlInvoiceHelper.GenerarFiscalA4PdfAsync(
                            detalleFisc,
                            afipResponse,
                            confirmarVentaData,
                            intFiscal,
                            pdfPath,
                            descFiscal,
                            descuentoAplicado,
                            monedaFac,
                            tasaFiscal,
                            fechaRegistro,
                            (PdfHelper.TipoCbte)(facturaEmitida?.TipoCbte ?? 0),
                            copias: copiasA4Total);
                    }
                    else
                    {
                        int copiasTicketFiscal = formato == PdfHelper.TicketFormato.A4 ? copiasA4Total : 1;
                        // When the invoice has no stored type code, the cast uses code 0.
                        PdfHelper.GenerarFiscal(detalleFisc, afipResponse, confirmarVentaData, intFiscal, pdfPath, formato, (PdfHelper.TipoCbte)(facturaEmitida?.TipoCbte ?? 0), monedaFac, tasaFiscal, descFiscal, descuentoAplicado, copiasTicketFiscal, fechaEmision: fechaRegistro);
                    }
                    // The purchase path is recorded only after generation returns. If generation
                    // throws, the method ends before any viewing or printing.
                    pdfTicketCompraPreparado = pdfPath;
                }

                if (incluirCambio)
                {
                    string? ticketCambioPayload = null;
                    // The scan payload is built only for saved sales (Id > 0), from the sale Id
                    // and the internal number. An exception from the helper leaves the payload
                    // null.
                    if (Settings.Default.ModoIndumentaria && ventaFuente.Id > 0)
                    {
                        try
                        {
                            ticketCambioPayload = HistorialBarcodeHelper.CreatePayload(ventaFuente.Id, numeroInternoHistorial);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The fiscal number uses the same 4+8 digit padding as the file name. The
                    // issuer fields are copied from confirmarVentaData, so the exchange ticket
                    // shows the same issuer snapshot as the invoice. The copy count follows the
                    // same A4 rule as the purchase ticket.
                    var ticketCambioData = new PdfHelper.TicketCambioDatos
                    {
                        EsFiscal = true,
                        NumeroFiscal = facturaEmitida != null ? $"{facturaEmitida.PtoVta:D4}-{facturaEmitida.NroCbte:D8}" : string.Empty,
                        TipoComprobante = ObtenerLetraComprobante(facturaEmitida?.TipoCbte),
                        NumeroInterno = numeroInternoHistorial,
                        VentaId = ventaFuente.Id > 0 ? ventaFuente.Id : null,
                        Fecha = fechaRegistro,
                        Moneda = monedaFac,
                        Tasa = tasaFiscal,
                        DescuentoGlobal = descFiscal,
                        Copias = formato == PdfHelper.TicketFormato.A4 ? copiasA4Total : 1,
                        VendedorNombre = ventaFuente.VendedorNombre,
                        MostrarVendedor = UserRoleHelper.DebeMostrarVendedorEnComprobante(ventaFuente.VendedorRol),
                        EmisorRazonSocial = confirmarVentaData.EmisorRazonSocial,
                        EmisorBusinessName = confirmarVentaData.EmisorBusinessName,
                        EmisorDomicilio = confirmarVentaData.EmisorDomicilio,
                        EmisorBusinessAddress = confirmarVentaData.EmisorBusinessAddress,
                        EmisorCondicionIva = confirmarVentaData.EmisorCondicionIva,
                        EmisorIngresosBrutos = confirmarVentaData.EmisorIngresosBrutos,
                        EmisorProvincia = confirmarVentaData.EmisorProvincia,
                        EmisorCuit = confirmarVentaData.EmisorCuit,
                        EmisorFechaInicioActividades = confirmarVentaData.EmisorFechaInicioActividades,
                        Cliente = PdfHelper.CrearTicketCambioCliente(confirmarVentaData),
                        BarcodePayload = ticketCambioPayload,
                        BarcodeCaption = "Escaneá este código para ver la venta"
                    };

                    // A failed exchange ticket does not stop the method. The error is logged
                    // through RegistrarDiagnostico, the exchange path stays null, and the purchase
                    // ticket is still collected, shown or printed.
                    if (PdfHelper.TryGenerarTicketCambio(detalleFisc, pdfCambioPath, formato, ticketCambioData, out var ticketCambioError))
                    {
                        pdfTicketCambioPreparado = pdfCambioPath;
                    }
                    else
                    {
                        pdfTicketCambioPreparado = null;
                        RegistrarDiagnostico(ticketCambioError);
                    }
                }
                facturaEmitida = null;
                confirmarVentaData = null;
                monedaFac = null!;
                detalleFisc = null!;
            }
            else
            {
                // Without an invoice, the currency is the sale's or "ARS", and the rate is
                // resolved with an invoice rate of 0.
                string moneda = !string.IsNullOrEmpty(ventaFuente.MonedaId) ? ventaFuente.MonedaId : "ARS";
                decimal tasaHist = SaleAmountsHelper.HistoricalRate(moneda, ventaFuente.MonedaCotizacion, 0m);
                // The customer name stored with the sale is normalized by two helpers, which also
                // receive the payment method, client id and document number.
                string? razonSocialPdf = NormalizarTextoCliente(ClienteNombreHelper.NormalizarNombrePersistido(ventaFuente.RazonSocialReceptor, ventaFuente.MetodoPago, ventaFuente.ClienteId, ventaFuente.NroDocReceptor));
                bool tieneRazonSocialPdf = !string.IsNullOrWhiteSpace(razonSocialPdf);
                // An IVA condition counts as present when either the selected or the stored
                // condition is non-blank. ObtenerCondicionIvaDesdeVenta then resolves which one to
                // use.
                bool tieneCondicionIvaPdf = !string.IsNullOrWhiteSpace(ventaFuente.CondicionIvaReceptorSeleccionada) || !string.IsNullOrWhiteSpace(ventaFuente.CondicionIvaReceptor);
                string? condicionIvaPdf = tieneCondicionIvaPdf ? ObtenerCondicionIvaDesdeVenta(ventaFuente) : string.Empty;
                // An address is taken only when the stored one is non-blank. Otherwise it starts
                // empty, which is one of the triggers for the client lookup below.
                string domicilioPdf = !string.IsNullOrWhiteSpace(ventaFuente.DomicilioReceptor) ? NormalizarTextoCliente(ventaFuente.DomicilioReceptor)! : string.Empty;

                if (!tieneRazonSocialPdf)
                {
                    if (!string.IsNullOrWhiteSpace(facturaEmitida?.NombreReceptor))
                    {
                        razonSocialPdf = NormalizarTextoCliente(facturaEmitida!.NombreReceptor);
                        tieneRazonSocialPdf = !string.IsNullOrWhiteSpace(razonSocialPdf);
                    }
                }

                if (!tieneCondicionIvaPdf)
                {
                    if (facturaEmitida?.CondicionIVAReceptor is int condFac && condFac > 0)
                    {
                        condicionIvaPdf = NormalizarCondicionIva(MapCondicionIvaDesdeCodigo(condFac));
                        tieneCondicionIvaPdf = !string.IsNullOrWhiteSpace(condicionIvaPdf);
                    }
                }

                if (string.IsNullOrWhiteSpace(domicilioPdf))
                {
                    if (!string.IsNullOrWhiteSpace(facturaEmitida?.DomicilioReceptor))
                        domicilioPdf = NormalizarTextoCliente(facturaEmitida!.DomicilioReceptor);
                }

                // Fallback final: buscar el cliente en BD usando ClienteId o datos disponibles
                if (!tieneRazonSocialPdf || !tieneCondicionIvaPdf || string.IsNullOrWhiteSpace(domicilioPdf))
                {
                    // The database lookup runs only when a name, IVA condition or address is still
                    // missing. Each field is replaced only if it is still missing, so values
                    // stored with the sale always win over the client record.
                    var clienteRelacionado = await BuscarClienteRelacionadoAsync(ventaFuente);
                    if (clienteRelacionado != null)
                    {
                        if (!tieneRazonSocialPdf)
                        {
                            var rzc = NormalizarTextoCliente(clienteRelacionado.Descripcion);
                            if (!string.IsNullOrWhiteSpace(rzc))
                            {
                                razonSocialPdf = rzc;
                                tieneRazonSocialPdf = true;
                            }
                        }
                        if (!tieneCondicionIvaPdf && !string.IsNullOrWhiteSpace(clienteRelacionado.CondicionIVA))
                        {
                            condicionIvaPdf = NormalizarCondicionIva(clienteRelacionado.CondicionIVA);
                            tieneCondicionIvaPdf = !string.IsNullOrWhiteSpace(condicionIvaPdf);
                        }
                        if (string.IsNullOrWhiteSpace(domicilioPdf) && !string.IsNullOrWhiteSpace(clienteRelacionado.Domicilio))
                        {
                            domicilioPdf = NormalizarTextoCliente(clienteRelacionado.Domicilio);
                        }
                    }
                }

                // Default IVA si ninguna fuente aportó una condición
                if (!tieneCondicionIvaPdf || string.IsNullOrWhiteSpace(condicionIvaPdf))
                {
                    condicionIvaPdf = NormalizarCondicionIva("Consumidor Final");
                }

                // ImprimirAhora is false and CantCopias is fixed at 1 here. The actual copy count
                // is passed separately to GenerarNoFiscal and to the exchange ticket.
                var infoVenta = new InfoVentaStub
                {
                    SaldoFavor = ventaFuente.SaldoFavor,
                    MetodoPago = ventaFuente.MetodoPago ?? string.Empty,
                    ImprimirAhora = false,
                    CantCopias = 1,
                    NumeroInterno = numeroInternoHistorial,
                    RazonSocialReceptor = razonSocialPdf,
                    DomicilioReceptor = domicilioPdf,
                    TipoDocReceptorSeleccionado = ObtenerTipoDocDesdeVenta(ventaFuente),
                    NroDocReceptor = ObtenerNumeroDocumentoDesdeVenta(ventaFuente),
                    CondicionIvaReceptorSeleccionada = NormalizarCondicionIva(condicionIvaPdf),
                    VendedorNombre = ventaFuente.VendedorNombre ?? string.Empty,
                    MostrarVendedorEnComprobante = UserRoleHelper.DebeMostrarVendedorEnComprobante(ventaFuente.VendedorRol),
                    EsPresupuesto = ventaFuente.EsPresupuesto
                };
                // Issuer values follow the same snapshot rule as the fiscal path: values stored
                // with the sale are preferred over the current settings.
                infoVenta.EmisorRazonSocial = PrimerValorNoVacio(ventaFuente.EmisorRazonSocial, emisorRazonSocial);
                infoVenta.EmisorDomicilio = PrimerValorNoVacio(ventaFuente.EmisorDomicilio, emisorDomicilio);
                infoVenta.EmisorCondicionIva = PrimerValorNoVacio(ventaFuente.EmisorCondicionIva, emisorCondicionIva);
                {
                    infoVenta.EmisorBusinessName = PrimerValorNoVacio(ventaFuente.EmisorBusinessName, emisorBusinessName);
                    infoVenta.EmisorBusinessAddress = PrimerValorNoVacio(ventaFuente.EmisorBusinessAddress, emisorBusinessAddress);
                    infoVenta.EmisorIngresosBrutos = PrimerValorNoVacio(ventaFuente.EmisorIngresosBrutos, emisorIngresosBrutos);
                    infoVenta.EmisorProvincia = PrimerValorNoVacio(ventaFuente.EmisorProvincia, emisorProvincia);
                    infoVenta.EmisorCuit = PrimerValorNoVacio(ventaFuente.EmisorCuit, emisorCuit);
                    infoVenta.EmisorFechaInicioActividades = ParseDateNullable(ventaFuente.EmisorInicioActividades)?.Date ?? emisorFechaInicioActividades;
                    // The non-fiscal point of sale has no invoice to fall back on, so it goes
                    // straight from the sale's value to the configured default.
                    infoVenta.PuntoVentaAfip = ventaFuente.PuntoVentaAfip ?? puntoVentaAfipDefault;
                }
                // Payment text follows the same rules as the fiscal path, using the non-fiscal
                // currency.
                if (ventaFuente.MontoPagado > 0)
                {
                    decimal montoPagado = ventaFuente.MontoPagado;
                    decimal vuelto = ventaFuente.Vuelto;
                    infoVenta.MontoPagadoText = montoPagado.ToString(CultureInfo.InvariantCulture);
                    infoVenta.MontoPagadoFormateado = moneda.Equals("USD", StringComparison.OrdinalIgnoreCase)
                        ? CurrencyFormatter.FormatNumber(montoPagado, null) + " USD"
                        : montoPagado.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
                    infoVenta.Vuelto = vuelto;
                    infoVenta.VueltoFormateado = moneda.Equals("USD", StringComparison.OrdinalIgnoreCase)
                        ? CurrencyFormatter.FormatNumber(vuelto, null) + " USD"
                        : vuelto.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
                }

                // The non-fiscal adjustments use the stored sale total as the target, together
                // with the sale's discount and historical rate.
                var (intNF, descNF, ajNF) = SaleAmountsHelper.HistoricalAdjustments(detalle, ventaFuente.TotalFinal, descuentoHistorial, moneda, tasaHist);
                var descGlobal = ajNF;
                var detalleNF = detalle;

                NotaPdfMetadata? notaCortesia = null;

                // Non-blank observations are trimmed and attached as a note with no AFIP note
                // type, in the sale's currency. Blank observations attach no note.
                if (!string.IsNullOrWhiteSpace(ventaFuente.Observaciones))
                {
                    notaCortesia = new NotaPdfMetadata(
                        AfipNotaTipo.Ninguna, null, null, null, null, null,
                        ventaFuente.Observaciones.Trim(), null, moneda);
                }

                if (incluirTicketCompra)
                {
                    string? qrPayloadNF = null;
                    // Only saved budgets get a scan payload. An exception from the helper leaves
                    // it null, and the budget is generated without one.
                    if (ventaFuente.EsPresupuesto && ventaFuente.Id > 0)
                    {
                        try { qrPayloadNF = PresupuestoBarcodeHelper.CreatePayload(ventaFuente.Id); }
                        catch (Exception) { }
                    }

                    // Budgets are marked with a "PRESUPUESTO" header and the budget caption.
                    // Ordinary sales pass null for the header, payload and caption. The A4 copy
                    // rule matches the fiscal path.
                    PdfHelper.GenerarNoFiscal(detalleNF, infoVenta, intNF, pdfPath, formato, numeroInternoHistorial, moneda, tasaHist, descNF, descGlobal, copias: formato == PdfHelper.TicketFormato.A4 ? copiasA4Total : 1, fechaEmision: fechaRegistro, notaMetadata: notaCortesia,
                        encabezadoPersonalizado: ventaFuente.EsPresupuesto ? "PRESUPUESTO" : null,
                        barcodePayload: qrPayloadNF,
                        barcodeCaption: ventaFuente.EsPresupuesto ? PresupuestoBarcodeCaption : null);

                    pdfTicketCompraPreparado = pdfPath;
                }

                // This non-fiscal exchange ticket has no fiscal number or voucher letter. Its
                // issuer and customer data come from infoVenta, so they match the purchase ticket
                // built above.
                if (incluirCambio)
                {
                    string? ticketCambioPayloadNF = null;
                    if (Settings.Default.ModoIndumentaria && ventaFuente.Id > 0)
                    {
                        try
                        {
                            ticketCambioPayloadNF = HistorialBarcodeHelper.CreatePayload(ventaFuente.Id, numeroInternoHistorial);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    var ticketCambioData = new PdfHelper.TicketCambioDatos
                    {
                        EsFiscal = false,
                        NumeroInterno = numeroInternoHistorial,
                        VentaId = ventaFuente.Id > 0 ? ventaFuente.Id : null,
                        Fecha = fechaRegistro,
                        Moneda = moneda,
                        Tasa = tasaHist,
                        DescuentoGlobal = descNF,
                        Copias = formato == PdfHelper.TicketFormato.A4 ? copiasA4Total : 1,
                        VendedorNombre = ventaFuente.VendedorNombre,
                        MostrarVendedor = UserRoleHelper.DebeMostrarVendedorEnComprobante(ventaFuente.VendedorRol),
                        EmisorRazonSocial = infoVenta.EmisorRazonSocial,
                        EmisorBusinessName = infoVenta.EmisorBusinessName,
                        EmisorDomicilio = infoVenta.EmisorDomicilio,
                        EmisorBusinessAddress = infoVenta.EmisorBusinessAddress,
                        EmisorCondicionIva = infoVenta.EmisorCondicionIva,
                        EmisorIngresosBrutos = infoVenta.EmisorIngresosBrutos,
                        EmisorProvincia = infoVenta.EmisorProvincia,
                        EmisorCuit = infoVenta.EmisorCuit,
                        EmisorFechaInicioActividades = infoVenta.EmisorFechaInicioActividades,
                        Cliente = PdfHelper.CrearTicketCambioCliente(infoVenta),
                        BarcodePayload = ticketCambioPayloadNF,
                        BarcodeCaption = "Escaneá este código para ver la venta"
                    };
                    // Failure handling is the same as on the fiscal path: the error is logged and
                    // only the exchange file is dropped.
                    if (PdfHelper.TryGenerarTicketCambio(detalleNF, pdfCambioPath, formato, ticketCambioData, out var ticketCambioError))
                    {
                        pdfTicketCambioPreparado = pdfCambioPath;
                    }
                    else
                    {
                        pdfTicketCambioPreparado = null;
                        RegistrarDiagnostico(ticketCambioError);
                    }
                }

                moneda = null!;
                razonSocialPdf = null;
                condicionIvaPdf = null;
                domicilioPdf = null;
            }

            // Si el caller pidió capturar archivos, agregamos los PDFs preparados al listado.
            if (capturarArchivos != null)
            {
                // Capture mode stops here. Paths are appended with the purchase ticket first and
                // the exchange ticket second, and nothing is shown or printed. The caller receives
                // the temp files as they are.
                if (incluirTicketCompra && !string.IsNullOrEmpty(pdfTicketCompraPreparado))
                    capturarArchivos.Add(pdfTicketCompraPreparado);
                if (incluirCambio && !string.IsNullOrEmpty(pdfTicketCambioPreparado))
                    capturarArchivos.Add(pdfTicketCambioPreparado);
                return;
            }

            ownerWindow = Window.GetWindow(this);
            // The list keeps the purchase ticket ahead of the exchange ticket, and the merged
            // preview follows that order.
            var pdfsGenerados = new List<string>();
            if (incluirTicketCompra && !string.IsNullOrEmpty(pdfTicketCompraPreparado))
                pdfsGenerados.Add(pdfTicketCompraPreparado);
            if (incluirCambio && !string.IsNullOrEmpty(pdfTicketCambioPreparado))
                pdfsGenerados.Add(pdfTicketCambioPreparado);

            if (traceItem != null && stopwatch != null)
                LogHistorialTiming("HistorialAbrirVentaPdfTrace", "PDF(s) preparados para visualización.", stopwatch, traceItem, "VentaPdf", formato,
                    new Dictionary<string, string?> { ["Stage"] = "PdfPrepared", ["Archivos"] = pdfsGenerados.Count.ToString(), ["IncluyeCambio"] = incluirCambio ? "SI" : "NO" });

            // soloCopia means preview in the viewer. Otherwise every prepared file is sent to the
            // printer.
            if (soloCopia)
            {
                // Nothing to show, for example when only an exchange ticket was requested and it
                // failed. The method returns without a message.
                if (pdfsGenerados.Count == 0)
                    return;

                if (pdfsGenerados.Count == 1)
                {
                    if (traceItem != null && stopwatch != null)
                        LogHistorialTiming("HistorialAbrirVentaPdfTrace", "Solicitando apertura del visor PDF.", stopwatch, traceItem, "VentaPdf", formato,
                            new Dictionary<string, string?> { ["Stage"] = "ViewerShowRequested", ["Path"] = LogSanitizer.SafePath(pdfsGenerados[0]) });
                    // A single document opens directly. A false result from the viewer only shows
                    // an error; no retry follows.
                    if (!PdfViewerHelper.ShowPdf(pdfsGenerados[0]))
                    {
                        CustomMessageBox.Show("No se pudo abrir el ticket seleccionado. Intente abrir el archivo manualmente.", "Historial de ventas",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    // The GUID ("N" format, 32 hex digits without hyphens) makes each merged file
                    // name unique, so repeated previews of the same sale never reuse a path.
                    var mergedPath = Path.Combine(Path.GetTempPath(), $"venta-{ventaId}-{Guid.NewGuid():N}.pdf");
                    try
                    {
                        MergePdfs(mergedPath, pdfsGenerados);
                        if (traceItem != null && stopwatch != null)
                        {
                            LogHistorialTiming("HistorialAbrirVentaPdfTrace", "PDF combinado generado para la vista previa.", stopwatch, traceItem, "VentaPdf", formato,
                                new Dictionary<string, string?> { ["Stage"] = "CombinePdf", ["Path"] = LogSanitizer.SafePath(mergedPath), ["ArchivosOrigen"] = pdfsGenerados.Count.ToString() });
                            LogHistorialTiming("HistorialAbrirVentaPdfTrace", "Solicitando apertura del visor PDF combinado.", stopwatch, traceItem, "VentaPdf", formato,
                                new Dictionary<string, string?> { ["Stage"] = "ViewerShowRequested", ["Path"] = LogSanitizer.SafePath(mergedPath) });
                        }
                        // A successful merged view ends the method. A viewer that returns false,
                        // or an exception from merging or viewing, shows a warning and falls
                        // through to opening each file on its own.
                        if (!PdfViewerHelper.ShowPdf(mergedPath))
                        {
                            CustomMessageBox.Show("No se pudo abrir el ticket combinado. Se intentarán abrir los archivos por separado.", "Historial de ventas",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            return;
                        }
                    }
                    catch
                    {
                        CustomMessageBox.Show("No se pudieron abrir ambos tickets en el mismo visor. Se intentarán abrir por separado.", "Historial de ventas",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // Separate opens ignore the viewer's result. Blank entries are skipped.
                    foreach (var archivo in pdfsGenerados)
                    {
                        if (!string.IsNullOrWhiteSpace(archivo))
                            PdfViewerHelper.ShowPdf(archivo);
                    }
                }
            }
            else
            {
                // The paper width in millimetres follows the format: T58 gives 58, T80 gives 80,
                // and any other format, A4 included, gives 210.
                int ticketWidthMm = formato == PdfHelper.TicketFormato.T58 ? 58 : (formato == PdfHelper.TicketFormato.T80 ? 80 : 210);
                if (incluirTicketCompra && !string.IsNullOrEmpty(pdfTicketCompraPreparado))
                {
                    try
                    {
                        // Each file is printed once, because the copy count was already passed to
                        // the generators. Each print has its own try, so a failure on the purchase
                        // ticket still lets the exchange ticket print.
                        PrintHelpers.ImprimirSilencioso(pdfTicketCompraPreparado, copiasPorArchivo: 1, anchoPapelMm: ticketWidthMm, impresora: printerName);
                    }
                    catch
                    {
                        CustomMessageBox.Show("No se pudo imprimir el ticket. Verifique la impresora.", "Error de impresión", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                if (incluirCambio && !string.IsNullOrEmpty(pdfTicketCambioPreparado))
                {
                    try
                    {
                        PrintHelpers.ImprimirSilencioso(pdfTicketCambioPreparado, copiasPorArchivo: 1, anchoPapelMm: ticketWidthMm, impresora: printerName);
                    }
                    catch
                    {
                        CustomMessageBox.Show("No se pudo imprimir el ticket de cambio. Verifique la impresora.", "Error de impresión", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
