/*
 * Builds the printed PDF for an authorized debit or credit note and handles notes that could not
 * be confirmed with ARCA, alongside small nested types for reservation results and print options.
 * The PDF path goes from items, to a destination folder, to a file name, to metadata and a stub,
 * and then to the A4 HTML generator or the ticket generator; a snapshot is saved next to the PDF
 * and kept in _ultimoSnapshotGenerado. The connection-failure path first records the note as
 * pending, then queues the request, re-enters stock, raises the emitted-note event and finally
 * marks reservations confirmed. Both flows report to the user through ObservacionesAfip, and the
 * failure flow also sets ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;
using QRCoder;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        private sealed partial class StockReservaDetalle
        {
            /// <summary>
            /// Builds a new detail carrying only ProductoId and Cantidad, so the copy is a separate
            /// object from the original.
            /// </summary>
            public StockReservaDetalle Clone()
            {
                return new StockReservaDetalle(ProductoId, Cantidad);
            }
        }

        /// <summary>
        /// The constructor is private, so results come only from Exito and Fallo; FueExitoso tells
        /// which factory built the result.
        /// </summary>
        private sealed class ReservaStockResultado
        {
            private ReservaStockResultado(bool exito, decimal cantidadReservada, List<StockReservaDetalle> reservas, bool esParcial, string? mensaje)
            {
                FueExitoso = exito;
                CantidadReservada = cantidadReservada;
                Reservas = reservas;
                EsParcial = esParcial;
                Mensaje = mensaje;
            }

            public bool FueExitoso { get; }

            public decimal CantidadReservada { get; }

            public List<StockReservaDetalle> Reservas { get; }

            public bool EsParcial { get; }

            public string? Mensaje { get; }

            /// <summary>
            /// EsParcial defaults to false and the message to null; the given list is stored by
            /// reference, not copied.
            /// </summary>
            public static ReservaStockResultado Exito(decimal cantidad, List<StockReservaDetalle> reservas, bool parcial = false, string? mensaje = null)
            {
                return new ReservaStockResultado(true, cantidad, reservas, parcial, mensaje);
            }

            public static ReservaStockResultado Fallo(string mensaje)
            {
                // A failure always reports zero quantity, not partial, and a fresh empty list, so
                // callers can enumerate Reservas without a null check.
                return new ReservaStockResultado(false, 0m, new List<StockReservaDetalle>(), false, mensaje);
            }
        }

        /// <summary>
        /// Positional record pairing a unit price with its subtotal; being a record, two instances
        /// with equal values compare equal.
        /// </summary>
        private sealed record NotaItemCalculo(decimal PrecioUnitario, decimal Subtotal);

        /// <summary>
        /// Print-copy choice; ToString returns Descripcion, so a list control showing the object
        /// without a template displays the description.
        /// </summary>
        public sealed class CopiaImpresionOption
        {
            public CopiaImpresionOption(int cantidad, string descripcion)
            {
                Cantidad = cantidad;
                Descripcion = descripcion;
            }

            public int Cantidad { get; }

            public string Descripcion { get; }

            public override string ToString() => Descripcion;
        }

        /// <summary>
        /// Ticket-format choice pairing a display name with a PdfHelper format; ToString returns
        /// Nombre for display.
        /// </summary>
        public sealed class TicketFormatoOption
        {
            public TicketFormatoOption(string nombre, PdfHelper.TicketFormato formato)
            {
                Nombre = nombre;
                Formato = formato;
            }

            public string Nombre { get; }

            public PdfHelper.TicketFormato Formato { get; }

            public override string ToString() => Nombre;
        }


        /// <summary>
        /// Returns the full PDF path, or null when there are no items to print; any other failure
        /// is logged and rethrown to the caller.
        /// </summary>
        private async Task<string?> GenerarPdfNotaAsync(AfipFacturaRequest request, AfipFacturaResponse respuesta, List<AsociadoParsed> asociadosParsed)
        {
            try
            {
                var itemsPdf = CrearItemsParaPdf();
                // With no items, nothing is written: the user gets an observation, a warning is
                // logged, and null is returned.
                if (itemsPdf.Count == 0)
                {
                    ObservacionesAfip.Add("PDF: La nota no posee ítems para imprimir.");
                    AppLog.Advertencia("Notas", "GenerarPdfNota", "No hay items para imprimir.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
                        });
                    return null;
                }

                var destino = FileHelpers.ResolveDestinoPdf(
                    true,
                    true,
                    true);

                // Turns a failed folder lookup into an IOException that carries the helper's
                // warning, or a default message, plus its inner error; the catch below logs it and
                // rethrows.
                if (!destino.Success)
                {
                    throw new IOException(
                        destino.WarningMessage ?? "No se pudo preparar la carpeta para guardar la nota.",
                        destino.Error);
                }

                // When a fallback folder was used, its warning is shown to the user, but
                // generation continues.
                if (destino.UsedFallback && !string.IsNullOrWhiteSpace(destino.WarningMessage))
                {
                    ObservacionesAfip.Add(destino.WarningMessage!);
                }

                // NotaLetra takes priority; otherwise the letter comes from the AFIP voucher code.
                // It is then trimmed, and null becomes empty.
                var letraOriginal = !string.IsNullOrWhiteSpace(NotaLetra)
                    ? NotaLetra
                    : AfipNotaHelper.ObtenerLetraDesdeCodigo(request.TipoComprobanteAfip);
                var letra = letraOriginal?.Trim() ?? string.Empty;
                var prefijoTipo = _tipoNota == AfipNotaTipo.Credito ? "NC" : "ND";
                var formato = FormatoSeleccionado.Formato;
                // Example: a credit note with letter "B", point of sale 3 and number 125 gives
                // "NC-B-0003-00000125.pdf", or "NC-0003-00000125.pdf" without a letter; any type
                // other than Credito gets the "ND" prefix.
                var nombreArchivoBase = string.IsNullOrEmpty(letra)
                    ? $"{prefijoTipo}-{request.PuntoVenta:D4}-{respuesta.NumeroCbteGenerado:D8}.pdf"
                    : $"{prefijoTipo}-{letra}-{request.PuntoVenta:D4}-{respuesta.NumeroCbteGenerado:D8}.pdf";
                string nombreArchivo;
                // Ticket formats add a width suffix, so the 58 mm version of the example is
                // "NC-B-0003-00000125-58mm.pdf"; A4 and any other format keep the base name.
                switch (formato)
                {
                    case PdfHelper.TicketFormato.T58:
                        nombreArchivo = Path.GetFileNameWithoutExtension(nombreArchivoBase) + "-58mm.pdf";
                        break;
                    case PdfHelper.TicketFormato.T80:
                        nombreArchivo = Path.GetFileNameWithoutExtension(nombreArchivoBase) + "-80mm.pdf";
                        break;
                    default:
                        nombreArchivo = nombreArchivoBase;
                        break;
                }
                var rutaArchivoPdf = Path.Combine(destino.Path, nombreArchivo);

                var referencias = CrearReferenciasPdf(asociadosParsed, request);
                // The internal number is read once and the same value goes to the metadata, the
                // stub and the snapshot, so all three agree.
                var numeroInternoCongelado = ObtenerNumeroInternoActual();
                var notaMetadata = ConstruirNotaMetadata(respuesta, request, referencias, numeroInternoCongelado);

                // When the local letter is empty, the stub uses the letter from the built
                // metadata, or empty if that is null too.
                var stub = CrearStubNota(string.IsNullOrEmpty(letra) ? notaMetadata.Letra ?? string.Empty : letra, request, numeroInternoCongelado);

                // A response whose note type is Unknown is copied with the view model's _tipoNota;
                // the with expression leaves respuesta itself unchanged.
                var respuestaParaPdf = respuesta.TipoNota == AfipNotaTipo.Unknown
                    ? respuesta with { TipoNota = _tipoNota }
                    : respuesta;

                // The rate comes from the request's currency and exchange rate, and the same value
                // feeds both generators.
                var cotizacionUsadaParaPdf = SaleAmountsHelper.HistoricalRate(
                    request.MonedaId,
                    request.CotizacionMoneda,
                    cotizacionFiscal: 0m);

                // Capture the precise emission timestamp once, so the printed PDF
                // and the saved snapshot share the exact same date.
                var fechaEmisionCapturada = DateTime.Now;
                // Se capturan aparte (descuento / recargo) para el PDF.
                var descuentoPdf = DescuentoAplicadoSeleccion;
                var recargoPdf = RecargoAplicadoSeleccion;

                // A4 goes through the awaited HTML generator; the ticket formats go through
                // PdfHelper.GenerarFiscal with the same data passed as named arguments.
                if (formato == PdfHelper.TicketFormato.A4)
                {
                    await HtmlInvoiceHelper.GenerarFiscalA4PdfAsync(
                        itemsPdf,
                        respuestaParaPdf,
                        stub,
                        TotalSeleccionado,
                        rutaArchivoPdf,
                        descuentoPdf,
                        recargoPdf,
                        request.MonedaId,
                        cotizacionUsadaParaPdf,
                        fechaEmisionCapturada,
                        (PdfHelper.TipoCbte)request.TipoComprobanteAfip,
                        notaMetadata,
                        CantidadCopias,
                        _itemsEnMonedaDestino);
                }
                else
                {
                    PdfHelper.GenerarFiscal(itemsPdf, respuestaParaPdf, stub, TotalSeleccionado, rutaArchivoPdf,
                        formato: formato, tipoCbte: (PdfHelper.TipoCbte)request.TipoComprobanteAfip,
                        moneda: request.MonedaId,
                        tasa: cotizacionUsadaParaPdf,
                        descuentoGlobal: descuentoPdf,
                        recargoGlobal: recargoPdf,
                        copias: CantidadCopias,
                        fechaEmision: fechaEmisionCapturada,
                        notaMetadata: notaMetadata,
                        itemsEnMonedaDestino: _itemsEnMonedaDestino);
                }

                // The snapshot repeats the data used for printing (items, metadata, timestamp,
                // total, discount, surcharge, stub) plus the receiver data from _factura.
                var snapshot = NotaPdfStorageHelper.CreateFiscalSnapshot(
                    itemsPdf,
                    notaMetadata,
                    request,
                    respuestaParaPdf,
                    numeroInternoCongelado,
                    _factura.NombreReceptor,
                    _factura.DocTipoReceptor,
                    _factura.DocNroReceptor,
                    _factura.CondicionIVAReceptor,
                    _factura.DomicilioReceptor,
                    fechaEmisionCapturada,
                    TotalSeleccionado,
                    _itemsEnMonedaDestino,
                    MetodoPagoDb,
                    descuentoPdf,
                    recargoPdf,
                    stub);

                // The snapshot is stored under the PDF's path. If this throws, the PDF already
                // exists but no snapshot is recorded.
                await NotaPdfStorageHelper.SaveSnapshotAsync(rutaArchivoPdf, snapshot);
                // Assigned only after the save finishes, so a failed save leaves the previous
                // snapshot in place.
                _ultimoSnapshotGenerado = snapshot;

                AppLog.Info("Notas", "GenerarPdfNota", "PDF de nota generado.", "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                        ["Archivo"] = Path.GetFileName(rutaArchivoPdf)
                    });

                return rutaArchivoPdf;
            }
            catch (Exception ex)
            {
                // Logs with the sale id and rethrows, so callers see the original exception,
                // including the IOException raised above.
                AppLog.Error("Notas", "GenerarPdfNota", "No se pudo generar el PDF de la nota.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
                    });

                throw;
            }
        }

        /// <summary>
        /// Handles a note ARCA did not confirm; resultadoIncierto separates an unknown outcome from
        /// a plain lack of connection, and numeroIntentado is the voucher number that was tried.
        /// Returns success once the note is recorded and queued, with the warning text as its
        /// message.
        /// </summary>
        private async Task<EmitirNotaResultado> ManejarFallaConexionAfipAsync(
            AfipFacturaRequest request,
            List<AsociadoParsed> asociadosParsed,
            string? detalleTecnico,
            IEnumerable<string>? observacionesAdicionales,
            bool resultadoIncierto,
            long numeroIntentado)
        {
            AppLog.Advertencia("Notas", "ConexionAfip", resultadoIncierto
                ? "No se pudo confirmar el resultado de ARCA; la nota quedará retenida para revisión."
                : "No hay conexion con ARCA, se registrará y encolará la nota.", "PENDIENTE",
                extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["Detalle"] = detalleTecnico
                });

            // Extra observations are trimmed before being added, and blank ones are skipped.
            if (observacionesAdicionales != null)
            {
                foreach (var observacion in observacionesAdicionales)
                {
                    if (!string.IsNullOrWhiteSpace(observacion))
                    {
                        ObservacionesAfip.Add(observacion.Trim());
                    }
                }
            }

            ObservacionesAfip.Add(resultadoIncierto
                ? "No se reenviará automáticamente: primero hay que verificar el resultado en ARCA."
                : "Nota encolada para reenviarse automáticamente al recuperar la conexión con ARCA.");

            if (!string.IsNullOrWhiteSpace(detalleTecnico))
            {
                ObservacionesAfip.Add($"Detalle conexión: {detalleTecnico.Trim()}");
            }

            // ConfigureAwait(true) resumes on the captured context, so the later changes to
            // ObservacionesAfip, ErrorMessage and other members happen there.
            var registroPendiente = await GuardarNotaPendienteAsync(request, asociadosParsed, detalleTecnico, observacionesAdicionales).ConfigureAwait(true);
            // A failed registration that has a message stops the flow: nothing is queued, stock is
            // not re-entered and no event is raised. A failure with a blank message continues.
            if (!registroPendiente.Exito && !string.IsNullOrWhiteSpace(registroPendiente.Mensaje))
            {
                ObservacionesAfip.Add(registroPendiente.Mensaje);
                ErrorMessage = registroPendiente.Mensaje;
                return new EmitirNotaResultado(false, registroPendiente.Mensaje);
            }

            // The internal number from the pending record wins; if it is blank, the current one is
            // used instead.
            var numeroInterno = string.IsNullOrWhiteSpace(registroPendiente.NumeroInterno)
                ? ObtenerNumeroInternoActual()
                : registroPendiente.NumeroInterno;

            var requestParaCola = !string.IsNullOrWhiteSpace(numeroInterno)
                ? request with { NotaNumeroInterno = numeroInterno.Trim() }
                : request;

            // For an uncertain result, the queued request keeps the attempted number when it is
            // positive and is flagged to require review before being sent again.
            if (resultadoIncierto)
            {
                requestParaCola = requestParaCola with
                {
                    CbteNro = numeroIntentado > 0 ? numeroIntentado : requestParaCola.CbteNro,
                    RequiereRevisionAntesDeReemitir = true
                };
            }

            try
            {
                // If queuing fails, the note stays registered but the method returns failure
                // before stock re-entry, the event and _reservasConfirmadas.
                await _dbHelper.EnqueueAfipRequestAsync(_ventaId, requestParaCola).ConfigureAwait(true);
            }
            catch (Exception encolarEx)
            {
                var mensajeError = new StringBuilder(resultadoIncierto
                    ? "La nota quedó registrada, pero no logramos guardar el bloqueo de reemisión. No la emitas de nuevo hasta verificar el resultado en ARCA."
                    : "La nota quedó registrada, pero no logramos encolarla para reintento automático.");

                if (!string.IsNullOrWhiteSpace(detalleTecnico))
                {
                    mensajeError.AppendLine().Append("Detalle original: ").Append(detalleTecnico.Trim());
                }

                // The error text joins the situation, the original technical detail when present,
                // and the queuing exception's message, each on its own line.
                mensajeError.AppendLine().Append("Error al encolar: ").Append(encolarEx.Message);

                var mensaje = mensajeError.ToString();
                ErrorMessage = mensaje;
                AppLog.Error("Notas", "ConexionAfip", "Fallo al encolar la nota para reintento.", encolarEx, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                        ["NotaId"] = registroPendiente.NotaId.ToString(CultureInfo.InvariantCulture),
                        ["NumeroInterno"] = numeroInterno
                    });

                return new EmitirNotaResultado(false, mensaje);
            }

            var advertencia = new StringBuilder(resultadoIncierto
                ? "No se pudo confirmar si ARCA recibió la nota. Quedó registrada, pero no se reenviará automáticamente hasta verificarla en ARCA."
                : "No se pudo comunicar con ARCA. La nota se enviará automáticamente cuando vuelva la conexión.");
            if (!registroPendiente.Exito && !string.IsNullOrWhiteSpace(registroPendiente.Mensaje))
            {
                advertencia.AppendLine().Append(registroPendiente.Mensaje);
            }

            // Stock re-entry runs only after the request was queued; its message is added to the
            // returned warning and, on failure, also to the observations.
            var resultadoReingreso = await ProcesarReingresoStockAsync().ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(resultadoReingreso.Mensaje))
            {
                advertencia.AppendLine().Append(resultadoReingreso.Mensaje);
                if (!resultadoReingreso.Exitoso)
                {
                    ObservacionesAfip.Add(resultadoReingreso.Mensaje);
                }
            }

            // The event is raised only when the pending record was saved and has a positive id.
            if (registroPendiente.Exito && registroPendiente.NotaId > 0)
            {
                NotasEventHub.RaiseNotaEmitida(registroPendiente.NotaId);
            }

            // Set only on this path, after the note was recorded and queued.
            _reservasConfirmadas = true;
            AppLog.Info("Notas", "ConexionAfip", resultadoIncierto
                ? "Nota retenida para revision antes de reemitir."
                : "Nota encolada para reintento automatico.", "OK",
                extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["NotaId"] = registroPendiente.NotaId <= 0 ? null : registroPendiente.NotaId.ToString(CultureInfo.InvariantCulture)
                });

            // TrimEnd removes trailing whitespace from the built warning before it is returned
            // with the success result.
            return new EmitirNotaResultado(true, advertencia.ToString().TrimEnd());
        }
    }
}
