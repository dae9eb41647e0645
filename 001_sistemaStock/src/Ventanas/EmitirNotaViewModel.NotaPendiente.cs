/*
 * Builds, saves and sends credit and debit notes for one sale. Detail rows are built either from
 * the sale lines the user ticked or from newly entered lines. A fiscal note waiting for
 * authorization is saved as "Pendiente", reusing a matching pending record and merging its
 * observations. A non-fiscal note is issued in a fixed order: it gets a number, writes a PDF and
 * snapshot, is saved, then posts the account movement and the stock return, raises an event,
 * prints and may send an email. Messages from every step go into ObservacionesAfip, including
 * those from the background email task, which are passed back to the UI dispatcher.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Windows;
using System.Windows.Threading;

namespace sistemaStock.Ventanas;

internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// When EsCreditoSeleccionado is true, rows come from the original sale lines the user ticked
    /// with a positive quantity. Otherwise they come from the NuevosItems entries whose EsValido
    /// holds. An unticked line, or a ticked line with quantity 0, is left out, so a credit note
    /// with nothing selected yields an empty list.
    /// </summary>
    private List<NotaItemDetalle> CrearDetallesNotaParaPersistir()
    {
        if (EsCreditoSeleccionado)
        {
            return Items
                .Where(i => i.EstaSeleccionado && i.CantidadSeleccionada > 0)
                .Select(i =>
                {
                    // A ProductoId of 0 or less becomes null, so free-text lines carry no product
                    // reference. Importe takes the prorated subtotal from _prorrateoSeleccionado
                    // when the item has an entry there and falls back to TotalLinea otherwise. For
                    // example, a line with TotalLinea 1000 whose prorated subtotal is 900 is
                    // stored with Importe 900.
                    var detalle = new NotaItemDetalle
                    {
                        ProductoId = i.ProductoId > 0 ? i.ProductoId : null,
                        Articulo = i.Descripcion,
                        Cantidad = i.CantidadSeleccionada,
                        PrecioUnitario = i.PrecioUnitario,
                        Importe = _prorrateoSeleccionado.TryGetValue(i, out var pl) ? pl.Subtotal : i.TotalLinea,
                        AlicuotaIva = i.AlicuotaIva,
                        CostoUnitario = i.CostoUnitario,
                        ReingresarAlStock = i.ReingresarAlStock,
                        VentaPorPeso = i.VentaPorPeso,
                        UnidadMedida = i.UnidadMedida
                    };

                    return detalle;
                })
                .ToList();
        }

        // Newly entered lines were never part of the original sale, so ReingresarAlStock is fixed
        // to false and their Importe is the plain TotalLinea with no proration.
        return NuevosItems
            .Where(i => i.EsValido)
            .Select(i => new NotaItemDetalle
            {
                ProductoId = i.ProductoId,
                Articulo = i.Descripcion,
                Cantidad = i.Cantidad,
                PrecioUnitario = i.PrecioUnitario,
                Importe = i.TotalLinea,
                AlicuotaIva = i.AlicuotaIva,
                CostoUnitario = i.CostoUnitario,
                ReingresarAlStock = false,
                VentaPorPeso = i.VentaPorPeso,
                UnidadMedida = i.UnidadMedida
            })
            .ToList();
    }

    /// <summary>
    /// Every failure is turned into a NotaPendienteRegistroResultado with false, id 0 and a message
    /// instead of an exception. On success the result carries the saved id and the trimmed internal
    /// number, so callers only need to check the flag.
    /// </summary>
    private async Task<NotaPendienteRegistroResultado> GuardarNotaPendienteAsync(
        AfipFacturaRequest request,
        List<AsociadoParsed> asociadosParsed,
        string? detalleTecnico,
        IEnumerable<string>? observacionesAdicionales)
    {
        try
        {
            var comprobantes = CrearComprobantesParaGuardar(asociadosParsed, request);
            var observaciones = new List<string>();
            var tracker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            NotaAfip? existente = null;
            // Looking up an earlier pending note is best effort. If the query throws, a warning is
            // logged, existente stays null and a fresh pending record is built with Id 0.
            try
            {
                var notasPrevias = await _dbHelper.GetNotasAfipPorVentaAsync(_ventaId);
                // The lookup key is the request's internal number. When the request has none, the
                // key is the number ObtenerNumeroInternoActual reports. When both are blank, no
                // lookup is done.
                var numeroInternoBuscado = string.IsNullOrWhiteSpace(request.NotaNumeroInterno)
                    ? ObtenerNumeroInternoActual()
                    : request.NotaNumeroInterno;

                if (!string.IsNullOrWhiteSpace(numeroInternoBuscado))
                {
                    numeroInternoBuscado = numeroInternoBuscado.Trim();
                    // A record counts as the same pending note only if all of these hold: it is
                    // fiscal, has the same Credito/Debito type, has state Pendiente, has the same
                    // comprobante type and point of sale, and has a matching trimmed internal
                    // number (case-insensitive). It must also have no AFIP number yet (null or 0).
                    // The first such record wins.
                    existente = notasPrevias.FirstOrDefault(n =>
                        n.EsFiscal &&
                        string.Equals(n.TipoNota, _tipoNota == AfipNotaTipo.Credito ? "Credito" : "Debito", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(n.Estado, "Pendiente", StringComparison.OrdinalIgnoreCase) &&
                        n.TipoCbte == request.TipoComprobanteAfip &&
                        n.PuntoVenta == request.PuntoVenta &&
                        string.Equals(n.NumeroInterno?.Trim(), numeroInternoBuscado, StringComparison.OrdinalIgnoreCase) &&
                        (!n.NumeroComprobante.HasValue || n.NumeroComprobante.Value == 0));
                }
            }
            catch (Exception exNotas)
            {
                AppLog.Advertencia("Notas", "GuardarNotaPendiente", "No se pudo validar nota pendiente existente.", "FALLA", extra: new Dictionary<string, string?>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["Detalle"] = exNotas.Message
                });
            }

            // Observations are gathered in a fixed order: the earlier note's entries, then
            // _observaciones, then the extra ones, then ObservacionesAfip, then the connection
            // detail. Every call shares the same case-insensitive tracker set. The earlier note's
            // entries are recovered by splitting on '|', because they are stored joined with " | "
            // further down.
            if (existente is not null && !string.IsNullOrWhiteSpace(existente.Observaciones))
            {
                foreach (var item in existente.Observaciones.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    TryAddObservacion(observaciones, tracker, item);
                }
            }

            TryAddObservacion(observaciones, tracker, _observaciones);

            if (observacionesAdicionales is not null)
            {
                foreach (var obs in observacionesAdicionales)
                {
                    TryAddObservacion(observaciones, tracker, obs);
                }
            }

            foreach (var obs in ObservacionesAfip)
            {
                TryAddObservacion(observaciones, tracker, obs);
            }

            if (!string.IsNullOrWhiteSpace(detalleTecnico))
            {
                TryAddObservacion(observaciones, tracker, $"Detalle conexión: {detalleTecnico.Trim()}");
            }

            // The internal number comes from the existing pending record first, then from the
            // request. Only when both are blank is a new one requested, and a failure there
            // returns a failed result before anything is written.
            var numeroInterno = string.IsNullOrWhiteSpace(existente?.NumeroInterno)
                ? request.NotaNumeroInterno
                : existente.NumeroInterno;

            if (string.IsNullOrWhiteSpace(numeroInterno))
            {
                try
                {
                    numeroInterno = await ObtenerNumeroInternoNotaAsync();
                }
                catch (Exception exNumero)
                {
                    var msg = exNumero.Message;
                    return new NotaPendienteRegistroResultado(false, 0, msg);
                }
            }

            // The existing record's Id, FechaEmision, PdfPath and CreatedUtc are reused, so the
            // pending note keeps its identity and original dates. A new note gets Id 0 and the
            // current Argentina local time. The AFIP number, CAE and CAE expiry stay null because
            // the note is not authorized yet. An empty observation list falls back to the earlier
            // record's raw text, and a blank currency defaults to "PES".
            var notaPendiente = new NotaAfip
            {
                Id = existente?.Id ?? 0,
                VentaId = _ventaId,
                FacturaOrigenId = _factura.VentaId,
                FacturaOrigenNumero = _numeroFiscal,
                TipoNota = _tipoNota == AfipNotaTipo.Credito ? "Credito" : "Debito",
                Letra = NotaLetra,
                TipoCbte = request.TipoComprobanteAfip,
                PuntoVenta = request.PuntoVenta,
                NumeroComprobante = null,
                NumeroInterno = string.IsNullOrWhiteSpace(numeroInterno) ? null : numeroInterno.Trim(),
                Cae = null,
                VencimientoCae = null,
                FechaEmision = string.IsNullOrWhiteSpace(existente?.FechaEmision)
                    ? ArgentinaTimeHelper.NowIsoLocalString()
                    : existente.FechaEmision,
                Motivo = string.IsNullOrWhiteSpace(_motivo) ? null : _motivo.Trim(),
                Observaciones = observaciones.Count > 0 ? string.Join(" | ", observaciones) : existente?.Observaciones,
                EsFiscal = true,
                Total = TotalSeleccionado,
                MonedaId = string.IsNullOrWhiteSpace(request.MonedaId) ? "PES" : request.MonedaId,
                MonedaCotizacion = SaleAmountsHelper.HistoricalRate(request.MonedaId, request.CotizacionMoneda),
                Estado = "Pendiente",
                PdfPath = existente?.PdfPath,
                DocTipoReceptor = _factura.DocTipoReceptor,
                DocNroReceptor = _factura.DocNroReceptor,
                NombreReceptor = _factura.NombreReceptor,
                CondicionIvaReceptor = _factura.CondicionIVAReceptor,
                DomicilioReceptor = _factura.DomicilioReceptor,
                MetodoPago = RequierePagosNota ? MetodoPagoDb : null,
                ModalidadCredito = ModalidadCreditoParaPersistir,
                CajaSesionId = _cajaLiquidacionNotaId,
                CreadaPorUsuario = App.CurrentUser?.Username?.Trim(),
                CreatedUtc = existente?.CreatedUtc,
                UpdatedUtc = DateTime.UtcNow
            };

            // The detail rows are built at save time from the current selection. The returned id
            // is then used to key the stored snapshot, so the snapshot can only be written after
            // the save.
            var notaId = await _dbHelper.SaveNotaAfipAsync(notaPendiente, comprobantes, CrearDetallesNotaParaPersistir());
            await PersistirSnapshotAsync(notaId);
            AppLog.Info("Notas", "GuardarNotaPendiente", "Nota pendiente registrada en historial.", "OK", extra: new Dictionary<string, string?>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture)
            });
            return new NotaPendienteRegistroResultado(true, notaId, null, notaPendiente.NumeroInterno);
        }
        catch (Exception exPend)
        {
            AppLog.Error("Notas", "GuardarNotaPendiente", "Error al guardar nota pendiente.", exPend, "FALLA", extra: new Dictionary<string, string?>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
            });
            var errorGuardadoPendiente = $"No se pudo registrar la nota pendiente en el historial: {exPend.Message}";
            return new NotaPendienteRegistroResultado(false, 0, errorGuardadoPendiente);
        }
    }

    /// <summary>
    /// Issues the note without AFIP. Checks for items, the output folder and the internal number
    /// come first, and any of them failing returns an unsuccessful EmitirNotaResultado with
    /// ErrorMessage set. After that point a PDF failure does not stop the note from being saved,
    /// posted and reported as issued.
    /// </summary>
    private async Task<EmitirNotaResultado> EmitirNotaNoFiscalAsync(
            AfipFacturaRequest request,
            List<AsociadoParsed> asociadosParsed,
            bool forzadaPorUsuario)
    {
        var items = CrearItemsParaPdf();
        // With no printable items, the method stops before resolving a folder or requesting a
        // number.
        if (items.Count == 0)
        {
            ErrorMessage = "La nota no posee ítems seleccionados.";
            AppLog.Advertencia("Notas", "EmitirNotaNoFiscal", "No hay items seleccionados para la nota.", "FALLA", extra: new Dictionary<string, string?>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
            });
            return new EmitirNotaResultado(false, ErrorMessage);
        }

        var destino = FileHelpers.ResolveDestinoPdf(false, true, true);
        if (!destino.Success)
        {
            ErrorMessage = destino.WarningMessage ?? "No se pudo preparar la carpeta para guardar la nota.";
            AppLog.Advertencia("Notas", "EmitirNotaNoFiscal", "No se pudo preparar la carpeta de PDF.", "FALLA", extra: new Dictionary<string, string?>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                ["Detalle"] = destino.WarningMessage
            });
            return new EmitirNotaResultado(false, ErrorMessage);
        }
        // A fallback folder is still usable, so its warning is only added to the observations
        // rather than treated as a failure.
        if (destino.UsedFallback && !string.IsNullOrWhiteSpace(destino.WarningMessage))
        {
            ObservacionesAfip.Add(destino.WarningMessage);
        }

        if (forzadaPorUsuario)
        {
            ObservacionesAfip.Add("Emisión no fiscal solicitada manualmente con ARCA disponible.");
        }

        string numeroInterno;
        try
        {
            // The number is requested only after the item and folder checks pass. If it fails, the
            // method returns before any PDF or record is made.
            numeroInterno = await ObtenerNumeroInternoNotaAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AppLog.Error("Notas", "EmitirNotaNoFiscal", "No se pudo obtener numero interno para nota no fiscal.", ex, "FALLA", extra: new Dictionary<string, string?>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
            });
            return new EmitirNotaResultado(false, ErrorMessage);
        }

        // The file name is the type prefix plus the sanitized number, with a width suffix for
        // tickets. For example, a credit note in T80 gives "NC-<number>-80mm.pdf", while A4 and
        // any other format give "NC-<number>.pdf".
        var prefijo = _tipoNota == AfipNotaTipo.Credito ? "NC" : "ND";
        var destinoFormato = FormatoSeleccionado.Formato;
        var numeroComprobante = SanitizarParaArchivo(numeroInterno);
        var baseNombre = $"{prefijo}-{numeroComprobante}";
        var nombreArchivoSalida = destinoFormato switch
        {
            PdfHelper.TicketFormato.T58 => $"{baseNombre}-58mm.pdf",
            PdfHelper.TicketFormato.T80 => $"{baseNombre}-80mm.pdf",
            _ => $"{baseNombre}.pdf"
        };

        var rutaPdf = Path.Combine(destino.Path, nombreArchivoSalida);
        string? pdfPath = null;

        var comprobantesReferencia = CrearReferenciasPdf(asociadosParsed, request);
        var metadata = ConstruirNotaMetadata(null, request, comprobantesReferencia, numeroInterno);
        // The letter printed on the stub comes from the metadata first, then from NotaLetra, then
        // an empty string.
        var stub = CrearStubNota(metadata.Letra ?? NotaLetra ?? string.Empty, request, numeroInterno);
        // The date is captured once so the PDF and the snapshot carry the same issue time.
        var fechaEmision = DateTime.Now;
        var descuentoNota = DescuentoAplicadoSeleccion;
        var recargoNota = RecargoAplicadoSeleccion;

        try
        {
            var cotizacion = SaleAmountsHelper.HistoricalRate(request.MonedaId, request.CotizacionMoneda);
            // Only A4 honours the copy count, limited to between 1 and 3: a request for 5 prints
            // 3, and 0 prints 1. Ticket formats always print one copy.
            var copiasParaPdf = destinoFormato == PdfHelper.TicketFormato.A4 ? Math.Clamp(CantidadCopias, 1, 3) : 1;
            if (destinoFormato == PdfHelper.TicketFormato.A4)
            {
                // A4 rendering runs on the thread pool through Task.Run. Ticket rendering below
                // runs synchronously on the calling thread.
                await Task.Run(() => HtmlInvoiceHelper.GenerarNoFiscalA4Pdf(items, stub, TotalSeleccionado, rutaPdf, descuentoNota, recargoNota, request.MonedaId, cotizacion, fechaEmision, numeroInterno, copiasParaPdf, metadata, _itemsEnMonedaDestino));
            }
            else
            {
                PdfHelper.GenerarNoFiscal(
                    items,
                    stub,
                    TotalSeleccionado,
                    rutaPdf,
                    destinoFormato,
                    numeroInterno,
                    request.MonedaId,
                    cotizacion,
                    descuentoNota,
                    recargoNota,
                    copiasParaPdf,
                    false,
                    fechaEmision,
                    notaMetadata: metadata,
                    itemsEnMonedaDestino: _itemsEnMonedaDestino);
            }

            // pdfPath is set only once rendering has returned. If generation throws, it stays null
            // and the note is saved without a file. If only the snapshot step throws, the path is
            // kept but _ultimoSnapshotGenerado is not updated.
            pdfPath = rutaPdf;

            var snapshot = NotaPdfStorageHelper.CreateNoFiscalSnapshot(
                items,
                metadata,
                request,
                numeroInterno,
                _factura.NombreReceptor,
                _factura.DocTipoReceptor,
                _factura.DocNroReceptor,
                _factura.CondicionIVAReceptor,
                _factura.DomicilioReceptor,
                fechaEmision,
                TotalSeleccionado,
                _itemsEnMonedaDestino,
                MetodoPagoDb,
                descuentoNota,
                recargoNota,
                stub);
            await NotaPdfStorageHelper.SaveSnapshotAsync(rutaPdf, snapshot);
            _ultimoSnapshotGenerado = snapshot;
        }
        catch (Exception ex)
        {
            // A PDF or snapshot failure is recorded as an observation and logged, and then the
            // method continues to save the note.
            ObservacionesAfip.Add($"PDF: {ex.Message}");
            AppLog.Advertencia("Notas", "EmitirNotaNoFiscal", "No se pudo generar el PDF no fiscal.", "FALLA", extra: new Dictionary<string, string?>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                ["Detalle"] = ex.Message
            });
        }

        // The note is saved first because its id is needed by the current-account movement and by
        // the event. The stock return runs after both, and its result is only reported, never
        // rolled back.
        var notaId = await GuardarNotaNoFiscalAsync(request, asociadosParsed, numeroInterno, pdfPath, forzadaPorUsuario);
        var cuentaCorrienteAdvertencia = await RegistrarMovimientoCuentaCorrienteSiCorrespondeAsync(notaId, request, numeroInterno);
        var reingresoStock = await ProcesarReingresoStockAsync();
        NotasEventHub.RaiseNotaEmitida(notaId);

        ObservacionesAfip.Add($"Nota emitida como comprobante no fiscal ({numeroInterno}).");
        if (!string.IsNullOrWhiteSpace(cuentaCorrienteAdvertencia))
        {
            ObservacionesAfip.Add(cuentaCorrienteAdvertencia);
        }
        if (!reingresoStock.Exitoso && !string.IsNullOrWhiteSpace(reingresoStock.Mensaje))
        {
            ObservacionesAfip.Add(reingresoStock.Mensaje!);
        }

        // The success message always names the number. It then appends the account warning and any
        // stock message, each on its own line.
        var mensaje = GenerarMensajeExitoNoFiscal(numeroInterno, pdfPath);
        if (!string.IsNullOrWhiteSpace(cuentaCorrienteAdvertencia))
        {
            mensaje = $"{mensaje}\n{cuentaCorrienteAdvertencia}";
        }
        if (!string.IsNullOrWhiteSpace(reingresoStock.Mensaje))
        {
            mensaje = $"{mensaje}\n{reingresoStock.Mensaje}";
        }

        // Printing and email are attempted even when pdfPath is null after a PDF failure.
        ImprimirNotaSiCorresponde(pdfPath);
        await EnviarNotaPorEmailSiCorrespondeAsync(pdfPath, numeroInterno, notaId);

        AppLog.Info("Notas", "EmitirNotaNoFiscal", "Nota no fiscal emitida correctamente.", "OK", extra: new Dictionary<string, string?>
        {
            ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
            ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture),
            ["NumeroInterno"] = numeroInterno
        });
        // Reservations are marked as confirmed only on this path, where the note was saved and
        // every later step has returned.
        _reservasConfirmadas = true;

        return new EmitirNotaResultado(true, mensaje);
    }

    /// <summary>
    /// Compone el mensaje de éxito en base a lo que vino en la respuesta de AFIP
    /// (CAE / vencimiento).
    /// </summary>
    private string GenerarMensajeExito(AfipFacturaResponse respuesta)
    {
        // The message is built from its parts joined with " - ", and parts missing from the
        // response are left out. When neither the CAE nor its expiry came back, only the first
        // sentence remains; the expiry is shown as dd/MM/yyyy.
        var mensaje = new List<string> { "Nota emitida correctamente." };

        if (respuesta.Cae.HasValue)
        {
            mensaje.Add($"CAE {respuesta.Cae.Value}");
        }

        if (respuesta.VtoCae.HasValue)
        {
            mensaje.Add($"Vence {respuesta.VtoCae.Value:dd/MM/yyyy}");
        }

        return string.Join(" - ", mensaje);
    }

    /// <summary>
    /// Compone el mensaje de éxito para una nota no fiscal.
    /// </summary>
    private static string GenerarMensajeExitoNoFiscal(string numeroInterno, string? pdfPath)
    {
        // Only the file name is shown, not the folder. When there is no path, the message is just
        // the first sentence.
        var mensaje = new List<string> { $"Nota no fiscal generada ({numeroInterno})." };
        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            mensaje.Add($"Archivo: {Path.GetFileName(pdfPath)}");
        }

        return string.Join(" - ", mensaje);
    }

    /// <summary>
    /// Sends nothing unless the user asked for email and the plan allows it. Every reason for not
    /// sending is recorded in ObservacionesAfip rather than thrown, so the issue result is never
    /// affected.
    /// </summary>
    private async Task EnviarNotaPorEmailSiCorrespondeAsync(string pdfPath, string numero, long? notaId = null)
    {
        if (!EnviarNotaPorEmail || !PlanGatingHelper.PuedeEnviarFacturasEmail())
        {
            return;
        }

        var email = (EmailDestinatario ?? string.Empty).Trim();
        // Validation is minimal: the address only needs to contain '@' and '.'. For example, "a@b"
        // is rejected because it has no dot.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || !email.Contains('.'))
        {
            ObservacionesAfip.Add("Email: no se ingresó un correo válido; no se envió la nota.");
            return;
        }

        // The attachment may be a separately regenerated A4 file rather than the issued one, and
        // it must exist on disk.
        var pdfAdjunto = await ResolverPdfA4ParaEmailAsync(pdfPath, notaId);
        if (string.IsNullOrWhiteSpace(pdfAdjunto) || !File.Exists(pdfAdjunto))
        {
            ObservacionesAfip.Add("Email: no se generó un PDF A4 para enviar la nota.");
            return;
        }

        // Saving the address to the client happens only when the receptor has a positive id and
        // the user asked for it. The client is rewritten only when the stored email differs
        // ignoring case, and any error is swallowed.
        if (_clienteIdReceptor is > 0)
        {
            try
            {
                var cliente = await _dbHelper.GetClienteByIdAsync(_clienteIdReceptor.Value);
                if (GuardarEmailEnCliente && cliente is not null)
                {
                    if (!string.Equals(cliente.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase))
                    {
                        cliente.Email = email;
                        await _dbHelper.SaveClienteAsync(cliente, isUpdate: true);
                    }
                }
            }
            catch (Exception)
            {
                // No bloquea el envío si el cliente no se pudo actualizar.
            }
        }

        var tipoDoc = _tipoNota == AfipNotaTipo.Credito ? "nota de crédito" : "nota de débito";
        var datos = new FacturaEmailDatos
        {
            NombreComercio = Settings.Default.BusinessName,
            NombreCliente = _nombreClienteReceptor,
            NumeroComprobante = numero,
            Fecha = ArgentinaTimeHelper.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
            TotalTexto = TotalSeleccionadoTexto
        };

        ObservacionesAfip.Add($"Email: envío en segundo plano iniciado para {email}.");
        // The send is not awaited, so this method returns before delivery. The only observation
        // added here is that the send started.
        IniciarEnvioNotaEmailEnSegundoPlano(email, datos, pdfAdjunto, pdfPath, tipoDoc);
    }

    /// <summary>
    /// Envía el email de la nota en un Task.Run sin bloquear el hilo UI y, al terminar,
    /// elimina el PDF adjunto si es distinto del original.
    /// </summary>
    private void IniciarEnvioNotaEmailEnSegundoPlano(string email, FacturaEmailDatos datos, string pdfAdjunto, string pdfOriginal, string tipoDoc)
    {
        // The task is discarded, so every exception must be caught inside it. Results are reported
        // through AgregarObservacionEmail because this code runs on a thread-pool thread.
        _ = Task.Run(async () =>
        {
            var enviado = false;
            try
            {
                enviado = await FacturaEmailService.EnviarFacturaAsync(email, datos, pdfAdjunto, null, tipoDoc);
                AgregarObservacionEmail(enviado
                    ? $"Email: {tipoDoc} enviada a {email}."
                    : "Email: no se pudo enviar la nota por correo.");
            }
            catch (Exception ex)
            {
                AppLog.Error("Email", "NotaEnvio", "Error enviando la nota por email en segundo plano.", ex, "FALLA");
                AgregarObservacionEmail("Email: no se pudo enviar la nota por correo.");
            }
            finally
            {
                try
                {
                    // The attachment is deleted only when its path differs from the issued PDF
                    // (compared ignoring case), which means it is a regenerated A4 copy. The
                    // issued file itself is never removed here.
                    if (!string.IsNullOrWhiteSpace(pdfAdjunto)
                        && !string.Equals(pdfAdjunto, pdfOriginal, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(pdfAdjunto))
                    {
                        File.Delete(pdfAdjunto);
                    }
                }
                catch (Exception)
                {
                    // Limpieza best-effort; no afecta el resultado de la emisión.
                }
            }
        });
    }

    private void AgregarObservacionEmail(string mensaje)
    {
        // When no dispatcher exists or the caller is already on its thread, the message is added
        // directly. Otherwise it is queued at Background priority without waiting, so it shows up
        // after the current UI work.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            ObservacionesAfip.Add(mensaje);
            return;
        }
        _ = dispatcher.BeginInvoke(new Action(() => ObservacionesAfip.Add(mensaje)), DispatcherPriority.Background);
    }

    private async Task<string?> ResolverPdfA4ParaEmailAsync(string? pdfPath, long? notaId)
    {
        // An issued PDF whose format is inferred as A4 is sent as it is. When the inference
        // throws, the method falls through to regenerating from the saved note.
        if (!string.IsNullOrWhiteSpace(pdfPath) && File.Exists(pdfPath))
        {
            try
            {
                if (NotaPdfFileHelper.InferFormatFromPath(pdfPath) == PdfHelper.TicketFormato.A4)
                {
                    return pdfPath;
                }
            }
            catch (Exception)
            {
                // Si no se puede inferir, regeneramos desde la nota persistida para evitar enviar un ticket.
            }
        }

        // Without a positive note id nothing can be regenerated, so the original path is returned,
        // even if it is a ticket or null. The caller then checks File.Exists.
        if (notaId is null || notaId <= 0)
        {
            return pdfPath;
        }

        try
        {
            var nota = await _dbHelper.GetNotaAfipByIdAsync(notaId.Value);
            if (nota is null)
            {
                return pdfPath;
            }

            // forceRegenerate forces a fresh A4 file even if one already exists at the target
            // path.
            var ensure = await NotaPdfRegenerator.EnsurePdfAsync(nota, PdfHelper.TicketFormato.A4, forceRegenerate: true, database: _dbHelper);
            // A successful regeneration returns the new A4 path. If it reports failure, the note
            // is missing or anything throws, the method falls back to the original path.
            return ensure.Success ? ensure.PdfPath : pdfPath;
        }
        catch (Exception)
        {
            return pdfPath;
        }
    }
}
