/*
 * Saves credit and debit notes issued against a sale, and handles what follows from issuing one.
 * GuardarNotaAsync (fiscal, built from the authorization response) and GuardarNotaNoFiscalAsync
 * (internal number, no CAE) both build a NotaAfip from the view-model state. They save it with its
 * associated vouchers and detail lines in one _dbHelper call, then store the last generated
 * snapshot under the new id. For credit notes, a current-account movement and a stock return can
 * follow; both turn database failures into user messages instead of throwing. The remaining
 * helpers build PDF metadata, the voucher stub and the PDF items, merge observations without
 * duplicates, and track stock reservations for new items.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        private const decimal AjusteDiferenciaTolerance = 0.05m;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call
        /// OnPropertyChanged() with no argument. The null-conditional invoke makes the call a no-op
        /// when nothing is subscribed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Records a negative movement on the customer's current account for a credit note. Returns
        /// null when nothing needs to be said: not applicable, zero amount, or success. Otherwise
        /// it returns a warning for the user. Every exception is caught, so a note that was already
        /// issued is never rolled back by this step.
        /// </summary>
        private async Task<string?> RegistrarMovimientoCuentaCorrienteSiCorrespondeAsync(
            long notaId,
            AfipFacturaRequest request,
            string numeroReferencia)
        {
            // A non-positive id means the note was not saved. Debit notes and credit notes without
            // the current-account option never touch the account.
            if (notaId <= 0 || _tipoNota != AfipNotaTipo.Credito || !EsCreditoCuentaCorrienteSeleccionado)
            {
                return null;
            }

            try
            {
                // Uses the cached sale header when present and loads it otherwise; the result can
                // still be null.
                var context = _ventaCabecera ?? await _dbHelper.GetVentaCabeceraAsync(_ventaId);
                // The receptor client picked in the form wins over the sale's client. With
                // neither, the id is 0 and the user is warned instead.
                var clienteId = _clienteIdReceptor ?? context?.ClienteId ?? 0;
                if (clienteId <= 0)
                {
                    return "La nota se emitió, pero el importe no se acreditó en ninguna cuenta corriente porque no hay un cliente seleccionado.";
                }

                // A negative selected total is clamped to 0, then rounded to cents with halves
                // away from zero, e.g. 10.005 becomes 10.01.
                var importeBase = Math.Round(
                    Math.Max(0m, TotalSeleccionado),
                    2,
                    MidpointRounding.AwayFromZero);
                // A non-positive exchange rate is treated as 1, so the conversion can never zero
                // out or flip the amount.
                var cotizacion = request.CotizacionMoneda > 0 ? request.CotizacionMoneda : 1m;
                // Foreign-currency notes are converted to local currency, e.g. 100.00 at a rate of
                // 950.5 gives 95050.00. The unconverted amount is kept as ImporteOriginal.
                var importe = CurrencyFormatter.IsLocalCurrency(request.MonedaId)
                    ? importeBase
                    : Math.Round(importeBase * cotizacion, 2, MidpointRounding.AwayFromZero);
                // An amount that ends at zero records nothing and returns no warning.
                if (importe <= 0)
                {
                    return null;
                }

                // Falls back to branch 1 when there is no header or its branch id is not positive.
                var sucursalId = context != null && context.SucursalId > 0 ? context.SucursalId : 1;
                var moneda = string.IsNullOrWhiteSpace(request.MonedaId) ? "PES" : request.MonedaId;
                // Importe is negated because the credit lowers the customer's balance. The
                // idempotency key depends only on the note id, so every attempt for the same note
                // carries the same key.
                var movimiento = new MovimientoCuentaCorriente
                {
                    SucursalId = sucursalId,
                    ClienteId = clienteId,
                    Fecha = DateTime.Now,
                    TipoMovimiento = TipoMovimientoCuenta.NotaCredito,
                    Importe = -importe,
                    ReferenciaId = notaId,
                    Descripcion = $"Nota de Crédito {numeroReferencia} aplicada a cuenta corriente",
                    IdempotencyKey = $"NOTA-{notaId}",
                    MonedaId = moneda,
                    Cotizacion = cotizacion,
                    ImporteOriginal = importeBase
                };
                await _dbHelper.RegistrarMovimientoCuentaCorrienteAsync(movimiento);

                AppLog.Info(
                    "Notas",
                    "AplicarCuentaCorriente",
                    "Crédito de nota aplicado a cuenta corriente.",
                    "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["ClienteId"] = clienteId.ToString(CultureInfo.InvariantCulture),
                        ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture),
                        ["Importe"] = movimiento.Importe.ToString("F2", CultureInfo.InvariantCulture)
                    });
                // Success returns null just like the not-applicable cases, so callers only show
                // something when the result is non-null.
                return null;
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Notas",
                    "AplicarCuentaCorriente",
                    "No se pudo aplicar el crédito de la nota a la cuenta corriente.",
                    ex,
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                        ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture)
                    });
                // The message tells the user to check the account before re-issuing, since the
                // note itself already exists.
                return "La nota se emitió, pero no se pudo aplicar el importe a la cuenta corriente. Revisá el estado de cuenta antes de volver a emitirla.";
            }
        }

        /// <summary>
        /// Guarda la nota fiscal con sus asociados.
        /// </summary>
        private async Task<long> GuardarNotaAsync(
            AfipFacturaResponse respuesta,
            AfipFacturaRequest request,
            List<AsociadoParsed> asociadosParsed,
            string? pdfPath,
            string? numeroInterno)
        {
            // The list keeps first-seen order and the case-insensitive set filters duplicates. The
            // user's own observation goes first, followed by those returned in the response.
            var observacionesLista = new List<string>();
            var observacionesTracker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            TryAddObservacion(observacionesLista, observacionesTracker, _observaciones);

            if (respuesta.Observaciones != null)
            {
                foreach (var observacion in respuesta.Observaciones)
                {
                    TryAddObservacion(observacionesLista, observacionesTracker, observacion);
                }
            }

            // A blank internal number is stored as null; any other value is trimmed.
            var numeroInternoNormalizado = string.IsNullOrWhiteSpace(numeroInterno) ? null : numeroInterno.Trim();

            // The origin invoice fields are filled only when the original invoice was fiscal.
            // Estado is "Pendiente" when the response is not Ok. The CAE expiry is stored as
            // yyyyMMdd text. The emission date is formatted from the authorized date together with
            // the current Argentina time. MetodoPago is set only when the note requires payments.
            var nota = new NotaAfip
            {
                VentaId = _ventaId,
                FacturaOrigenId = _facturaEsFiscal ? _factura.VentaId : null,
                FacturaOrigenNumero = _facturaEsFiscal ? _numeroFiscal : null,
                TipoNota = _tipoNota == AfipNotaTipo.Credito ? "Credito" : "Debito",
                Letra = NotaLetra,
                TipoCbte = request.TipoComprobanteAfip,
                PuntoVenta = request.PuntoVenta,
                NumeroComprobante = respuesta.NumeroCbteGenerado,
                NumeroInterno = numeroInternoNormalizado,
                Cae = respuesta.Cae,
                VencimientoCae = respuesta.VtoCae?.ToString("yyyyMMdd"),
                FechaEmision = AfipNotaHelper.FormatearFechaEmisionIso(
                    respuesta.FechaCbteAutorizada,
                    ArgentinaTimeHelper.Now),
                Motivo = string.IsNullOrWhiteSpace(_motivo) ? null : _motivo.Trim(),
                Observaciones = observacionesLista.Count == 0 ? null : string.Join(" | ", observacionesLista),
                EsFiscal = true,
                Total = TotalSeleccionado,
                MonedaId = request.MonedaId,
                MonedaCotizacion = request.CotizacionMoneda,
                Estado = respuesta.Ok ? "Emitida" : "Pendiente",
                DocTipoReceptor = _factura.DocTipoReceptor,
                DocNroReceptor = _factura.DocNroReceptor,
                NombreReceptor = _factura.NombreReceptor,
                CondicionIvaReceptor = _factura.CondicionIVAReceptor,
                DomicilioReceptor = _factura.DomicilioReceptor,
                MetodoPago = RequierePagosNota ? MetodoPagoDb : null,
                ModalidadCredito = ModalidadCreditoParaPersistir,
                CajaSesionId = _cajaLiquidacionNotaId,
                CreadaPorUsuario = App.CurrentUser?.Username?.Trim(),
                PdfPath = pdfPath,
                CreatedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow
            };

            // Preparar comprobantes asociados
            var comprobantes = CrearComprobantesParaGuardar(asociadosParsed, request);

            var detalles = CrearDetallesNotaParaPersistir();

            // Saves the note, its vouchers and its details in a single call. The returned id feeds
            // the snapshot and the log entry.
            var notaIdGuardada = await _dbHelper.SaveNotaAfipAsync(nota, comprobantes, detalles);

            // The snapshot must be saved after the note because it is keyed by the new id. A
            // failure there is only logged.
            await PersistirSnapshotAsync(notaIdGuardada);

            AppLog.Info(
                "Notas",
                "GuardarNota",
                "Nota fiscal guardada en historial.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["NotaId"] = notaIdGuardada.ToString(CultureInfo.InvariantCulture),
                    ["NumeroInterno"] = numeroInternoNormalizado
                });

            return notaIdGuardada;
        }

        /// <summary>
        /// Guarda una nota interna sin validación ARCA (comprobante no fiscal).
        /// </summary>
        private async Task<long> GuardarNotaNoFiscalAsync(
            AfipFacturaRequest request,
            List<AsociadoParsed> asociadosParsed,
            string numeroInterno,
            string? pdfPath,
            bool forzadaPorUsuario)
        {
            // Observations are added in this order: the user's text, the manual-forcing notice,
            // the non-fiscal marker with the internal number, then the service observations
            // collected earlier. Repeats are dropped.
            var observacionesLista = new List<string>();
            var observacionesTracker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            TryAddObservacion(observacionesLista, observacionesTracker, _observaciones);

            if (forzadaPorUsuario)
            {
                // Added only when the user chose non-fiscal emission while the service was
                // reachable.
                TryAddObservacion(observacionesLista, observacionesTracker, "Emisión no fiscal solicitada manualmente con ARCA disponible.");
            }

            TryAddObservacion(observacionesLista, observacionesTracker,
                $"Nota emitida como comprobante no fiscal ({numeroInterno}).");

            foreach (var observacion in ObservacionesAfip)
            {
                TryAddObservacion(observacionesLista, observacionesTracker, observacion);
            }

            // Holds no CAE and no fiscal number, and the emission date is the current Argentina
            // time. The currency defaults to "PES" when blank. The rate comes from
            // SaleAmountsHelper.HistoricalRate, with zero as its third argument. Estado is always
            // "Emitida".
            var nota = new NotaAfip
            {
                VentaId = _ventaId,
                FacturaOrigenId = _facturaEsFiscal ? _factura.VentaId : null,
                FacturaOrigenNumero = _facturaEsFiscal ? _numeroFiscal : null,
                TipoNota = _tipoNota == AfipNotaTipo.Credito ? "Credito" : "Debito",
                Letra = NotaLetra,
                TipoCbte = request.TipoComprobanteAfip,
                PuntoVenta = request.PuntoVenta,
                NumeroComprobante = null,
                NumeroInterno = numeroInterno,
                Cae = null,
                VencimientoCae = null,
                FechaEmision = ArgentinaTimeHelper.NowIsoLocalString(),
                Motivo = string.IsNullOrWhiteSpace(_motivo) ? null : _motivo.Trim(),
                Observaciones = observacionesLista.Count == 0 ? null : string.Join(" | ", observacionesLista),
                EsFiscal = false,
                Total = TotalSeleccionado,
                MonedaId = string.IsNullOrWhiteSpace(request.MonedaId) ? "PES" : request.MonedaId,
                MonedaCotizacion = SaleAmountsHelper.HistoricalRate(
                    request.MonedaId,
                    request.CotizacionMoneda,
                    decimal.Zero),
                Estado = "Emitida",
                DocTipoReceptor = _factura.DocTipoReceptor,
                DocNroReceptor = _factura.DocNroReceptor,
                NombreReceptor = _factura.NombreReceptor,
                CondicionIvaReceptor = _factura.CondicionIVAReceptor,
                DomicilioReceptor = _factura.DomicilioReceptor,
                MetodoPago = RequierePagosNota ? MetodoPagoDb : null,
                ModalidadCredito = ModalidadCreditoParaPersistir,
                CajaSesionId = _cajaLiquidacionNotaId,
                CreadaPorUsuario = App.CurrentUser?.Username?.Trim(),
                PdfPath = pdfPath,
                CreatedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow
            };

            var comprobantes = CrearComprobantesParaGuardar(asociadosParsed, request);

            var detalles = CrearDetallesNotaParaPersistir();

            // Goes through the same persistence path as fiscal notes, so the history lists both
            // kinds together.
            var notaIdGuardada = await _dbHelper.SaveNotaAfipAsync(nota, comprobantes, detalles);

            await PersistirSnapshotAsync(notaIdGuardada);

            AppLog.Info(
                "Notas",
                "GuardarNotaNoFiscal",
                "Nota no fiscal guardada en historial.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["NotaId"] = notaIdGuardada.ToString(CultureInfo.InvariantCulture),
                    ["NumeroInterno"] = numeroInterno
                });

            return notaIdGuardada;
        }

        /// <summary>
        /// Stores the last generated snapshot under the note id. It is skipped when the id is not
        /// positive or no snapshot was generated. Exceptions are logged as a warning with only
        /// their message, so saving a note never fails because of the snapshot.
        /// </summary>
        private async Task PersistirSnapshotAsync(long notaId)
        {
            if (notaId <= 0 || _ultimoSnapshotGenerado == null)
            {
                return;
            }

            try
            {
                await _dbHelper.SaveNotaSnapshotAsync(notaId, _ultimoSnapshotGenerado);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia(
                    "Notas",
                    "GuardarSnapshotNota",
                    "No se pudo guardar el snapshot de la nota.",
                    "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture),
                        ["Detalle"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Returns stock to inventory for credit-note items marked for it. With nothing to do,
        /// including every debit note, it returns (false, true, null). When items qualified, the
        /// first flag is true. The second flag is false when no update could be applied or the
        /// update threw. The message joins the outcome with any warnings.
        /// </summary>
        private async Task<ReingresoStockResultado> ProcesarReingresoStockAsync()
        {
            if (_tipoNota != AfipNotaTipo.Credito)
            {
                return new ReingresoStockResultado(false, true, null);
            }

            // An item qualifies only if it is selected, has a positive quantity and is flagged to
            // go back to stock.
            var itemsSeleccionados = Items
                .Where(i => i.EstaSeleccionado && i.CantidadSeleccionada > 0 && i.ReingresarAlStock)
                .ToList();

            if (itemsSeleccionados.Count == 0)
            {
                return new ReingresoStockResultado(false, true, null);
            }

            var advertencias = new List<string>();
            var actualizaciones = new List<(int productoId, decimal cantidad)>();

            foreach (var item in itemsSeleccionados)
            {
                // Items whose product no longer exists are skipped with a warning instead of
                // failing the whole batch.
                if (!item.PuedeReingresarAlStock)
                {
                    advertencias.Add($"No se reingresó el stock de \"{item.Descripcion}\" porque el producto ya no existe en el inventario.");
                    continue;
                }

                actualizaciones.Add((item.ProductoId, item.CantidadSeleccionada));
            }

            // When every qualifying item was skipped, the result reports failure with the joined
            // warnings, or a generic text if there were none.
            if (actualizaciones.Count == 0)
            {
                var mensajeBase = advertencias.Count > 0
                    ? string.Join(" ", advertencias)
                    : "No hay productos disponibles para reingresar al stock.";
                return new ReingresoStockResultado(true, false, mensajeBase);
            }

            try
            {
                // All updates go in one call. The stock-changed event is raised only after that
                // call succeeds, so other views refresh only on real changes.
                await _dbHelper.UpdateStocksAsync(actualizaciones);
                App.RaiseStockLevelsChanged();
                // The message uses the number of items actually updated, e.g. three updates read
                // "Se reingresó el stock de 3 ítems seleccionados.", followed by any skip
                // warnings.
                var mensaje = actualizaciones.Count == 1
                    ? "Se reingresó el stock del ítem seleccionado."
                    : $"Se reingresó el stock de {actualizaciones.Count} ítems seleccionados.";
                if (advertencias.Count > 0)
                {
                    mensaje += " " + string.Join(" ", advertencias);
                }
                return new ReingresoStockResultado(true, true, mensaje);
            }
            catch (Exception exStock)
            {
                // The failure message carries the exception text plus the skip warnings, so the
                // user sees both problems at once.
                var mensajeError = $"No fue posible reingresar el stock: {exStock.Message}";
                if (advertencias.Count > 0)
                {
                    mensajeError += " " + string.Join(" ", advertencias);
                }
                return new ReingresoStockResultado(true, false, mensajeError);
            }
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '-', e.g. "0001/0002"
        /// becomes "0001-0002". A null or blank value gives "nota".
        /// </summary>
        private static string SanitizarParaArchivo(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "nota";
            }

            var invalidos = Path.GetInvalidFileNameChars();
            var limpio = new System.Text.StringBuilder(valor.Length);

            foreach (var ch in valor)
            {
                limpio.Append(invalidos.Contains(ch) ? '-' : ch);
            }

            return limpio.ToString();
        }

        /// <summary>
        /// Tries several parses in order and returns the first that succeeds. First comes the
        /// invariant culture with whitespace allowed, then an offset-aware roundtrip parse. After
        /// that come the current culture and finally three exact formats. Returns null when every
        /// attempt fails or the input is blank.
        /// </summary>
        private static DateTime? ParseFecha(string? fecha)
        {
            if (string.IsNullOrWhiteSpace(fecha))
            {
                return null;
            }

            var texto = fecha.Trim();

            if (DateTime.TryParse(texto, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                out var parsed))
            {
                // Marks the result as Local so later conversions treat it as wall-clock time.
                return DateTime.SpecifyKind(parsed, DateTimeKind.Local);
            }

            if (DateTimeOffset.TryParse(
                texto,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsedOffset))
            {
                // Going through UtcDateTime applies the parsed offset before converting to
                // Argentina time, so a value with an explicit offset lands on the right local
                // hour.
                return ArgentinaTimeHelper.ToArgentinaTime(parsedOffset.UtcDateTime);
            }

            if (DateTime.TryParse(texto, CultureInfo.CurrentCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Local);
            }

            var formatos = new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyyMMdd" };
            // The exact formats cover the ISO-like forms and compact yyyyMMdd text, as used for
            // the CAE expiry.
            if (DateTime.TryParseExact(texto, formatos, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                return DateTime.SpecifyKind(parsed, DateTimeKind.Local);
            }

            return null;
        }

        /// <summary>
        /// Builds the metadata the PDF needs. Observations are merged with the same de-duplication
        /// as when saving, but the response may be null here. The non-fiscal legend comes from
        /// settings, trimmed, or null when blank. A blank internal number is passed as null,
        /// otherwise untrimmed.
        /// </summary>
        private NotaPdfMetadata ConstruirNotaMetadata(AfipFacturaResponse respuesta, AfipFacturaRequest request, IReadOnlyList<NotaPdfComprobanteReferencia> referencias, string? numeroInterno = null)
        {
            var observacionesLista = new List<string>();
            var observacionesTracker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            TryAddObservacion(observacionesLista, observacionesTracker, _observaciones);

            if (respuesta?.Observaciones is { Count: > 0 })
            {
                foreach (var observacion in respuesta.Observaciones)
                {
                    TryAddObservacion(observacionesLista, observacionesTracker, observacion);
                }
            }

            var observacionesAfipTexto = observacionesLista.Count > 0
                ? string.Join(" | ", observacionesLista)
                : null;

            var leyendaNoFiscal = string.IsNullOrWhiteSpace(Settings.Default.NotasNoFiscalesLeyenda)
                ? null
                : Settings.Default.NotasNoFiscalesLeyenda.Trim();

            return new NotaPdfMetadata(
                _tipoNota,
                NotaLetra,
                referencias,
                string.IsNullOrWhiteSpace(_motivo) ? null : _motivo.Trim(),
                observacionesAfipTexto,
                string.IsNullOrWhiteSpace(numeroInterno) ? null : numeroInterno,
                leyendaNoFiscal,
                request.ComprobantesAsociadosMontos,
                request.MonedaId);
        }

        /// <summary>
        /// Adds the trimmed text only when it is not blank and not already present, ignoring case.
        /// For example, "Sin stock " after "sin stock" is dropped. The shared set must be the one
        /// paired with the list for this check to hold.
        /// </summary>
        private static void TryAddObservacion(List<string> observaciones, HashSet<string> tracker, string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;

            var normalizada = texto.Trim();
            if (normalizada.Length == 0) return;

            if (tracker.Add(normalizada))
            {
                observaciones.Add(normalizada);
            }
        }

        /// <summary>
        /// Maps document type codes to labels for the voucher. Unknown or null codes give
        /// "Documento".
        /// </summary>
        private static string MapearTipoDocDescripcion(int? codigo) => codigo switch
        {
            80 => "CUIT",
            86 => "CUIL",
            96 => "DNI",
            99 => "Cons. Final",
            _ => "Documento"
        };

        /// <summary>
        /// Maps VAT condition codes to labels. Unknown or null codes fall back to "Consumidor
        /// Final", the same label as code 5.
        /// </summary>
        private static string MapearCondicionIvaDescripcion(int? codigo) => codigo switch
        {
            1 => "IVA Responsable Inscripto",
            4 => "IVA Sujeto Exento",
            5 => "Consumidor Final",
            6 => "Monotributo",
            7 => "Cliente del Exterior",
            8 => "Proveedor del exterior",
            9 => "Cliente del exterior",
            10 => "IVA liberado- Ley N°19.640",
            _ => "Consumidor Final"
        };

        /// <summary>
        /// Builds the voucher stub used to render the note. The payment label is "Nota" unless
        /// payments are required; then it is the stored method, or the summary when that is blank.
        /// A null document number shows as "0". The letter is derived from the voucher code when
        /// the letter argument is blank.
        /// </summary>
        private MappingExtensions.ConfirmarVentaStub CrearStubNota(string letra, AfipFacturaRequest request, string? numeroInternoOverride = null)
        {
            var tipoDocDescripcion = MapearTipoDocDescripcion(_factura.DocTipoReceptor);
            var condicionIvaDesc = MapearCondicionIvaDescripcion(_factura.CondicionIVAReceptor);

            var tipoPago = "Nota";
            if (RequierePagosNota)
            {
                tipoPago = !string.IsNullOrWhiteSpace(MetodoPagoDb)
                    ? MetodoPagoDb
                    : MetodoPagoResumen;
            }

            // The internal number resolves in order: the trimmed override, then the current
            // internal number, then the fiscal number.
            var numeroInternoStub = string.IsNullOrWhiteSpace(numeroInternoOverride)
                ? null
                : numeroInternoOverride!.Trim();

            if (numeroInternoStub == null)
            {
                numeroInternoStub = ObtenerNumeroInternoActual() ?? _numeroFiscal;
            }

            var stub = new MappingExtensions.ConfirmarVentaStub(
                tipoCbteLetra: string.IsNullOrWhiteSpace(letra)
                    ? AfipNotaHelper.ObtenerLetraDesdeCodigo(request.TipoComprobanteAfip)
                    : letra,
                tipoCbteCodigoAfip: request.TipoComprobanteAfip,
                razonSocial: _factura.NombreReceptor,
                tipoDocDesc: tipoDocDescripcion,
                nroDoc: (_factura.DocNroReceptor ?? 0).ToString(),
                metodoPagoRaw: tipoPago,
                domicilioReceptor: _factura.DomicilioReceptor ?? string.Empty,
                condicionIvaReceptor: condicionIvaDesc)
            {
                PuntoVentaAfip = request.PuntoVenta,
                NumeroInterno = numeroInternoStub,
                VendedorNombre = App.CurrentUser?.Username?.Trim() ?? string.Empty,
                MostrarVendedorEnComprobante = UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role)
            };

            // Issuer fields are copied only when the sale header is cached. Otherwise they stay as
            // the constructor leaves them.
            var data = _ventaCabecera?.ToConfirmarVentaStub();
            if (data != null)
            {
                // Copiar todos los datos del emisor
                stub.EmisorRazonSocial = data.EmisorRazonSocial;
                stub.EmisorDomicilio = data.EmisorDomicilio;
                stub.EmisorCondicionIva = data.EmisorCondicionIva;
                stub.EmisorBusinessName = data.EmisorBusinessName;
                stub.EmisorBusinessAddress = data.EmisorBusinessAddress;
                stub.EmisorIngresosBrutos = data.EmisorIngresosBrutos;
                stub.EmisorProvincia = data.EmisorProvincia;
                stub.EmisorCuit = data.EmisorCuit;
                stub.EmisorFechaInicioActividades = data.EmisorFechaInicioActividades;
            }

            return stub;
        }

        /// <summary>
        /// Builds the lines printed on the PDF. Debit notes print the valid new items, leaving out
        /// adjustment lines, with product id 0 and "Producto" as defaults. Credit notes print the
        /// selected original lines with a positive quantity.
        /// </summary>
        private List<VentaItem> CrearItemsParaPdf()
        {
            var items = new List<VentaItem>();

            // Para débito, usar items nuevos
            if (_tipoNota == AfipNotaTipo.Debito)
            {
                foreach (var itemNuevo in NuevosItems)
                {
                    if (itemNuevo.EsValido && !itemNuevo.EsAjuste)
                    {
                        var descripcion = string.IsNullOrWhiteSpace(itemNuevo.Descripcion)
                            ? "Producto"
                            : itemNuevo.Descripcion;

                        var ventaItem = new VentaItem(
                            productoId: itemNuevo.ProductoId ?? 0,
                            articulo: descripcion,
                            marca: string.Empty,
                            categoria: string.Empty,
                            precioVentaUnitario: itemNuevo.PrecioUnitario,
                            cantidadInicial: itemNuevo.Cantidad,
                            ventaPorPeso: itemNuevo.VentaPorPeso,
                            unidadMedida: null);
                        ventaItem.AlicuotaIva = itemNuevo.AlicuotaIva;

                        items.Add(ventaItem);
                    }
                }

                return items;
            }

            foreach (var linea in Items.Where(i => i.EstaSeleccionado && i.CantidadSeleccionada > 0))
            {
                var ventaItem = new VentaItem
                {
                    Articulo = linea.Descripcion,
                    Cantidad = linea.CantidadSeleccionada,
                    AlicuotaIva = linea.AlicuotaIva
                };

                // The default subtotal is quantity × price rounded to cents, e.g. 3 × 1.255 =
                // 3.765 becomes 3.77. A prorated subtotal for the line replaces it when one
                // exists.
                var subtotalLinea = Math.Round(linea.CantidadSeleccionada * linea.PrecioUnitario, 2, MidpointRounding.AwayFromZero);
                if (_prorrateoSeleccionado.TryGetValue(linea, out var datos))
                {
                    subtotalLinea = datos.Subtotal;
                }

                ventaItem.PrecioVenta = linea.PrecioUnitario;
                ventaItem.Importe = subtotalLinea;

                // Only the shown unit price is clamped at 0; Importe keeps the computed subtotal.
                if (ventaItem.PrecioVenta < 0)
                {
                    ventaItem.PrecioVenta = 0;
                }

                items.Add(ventaItem);
            }

            return items;
        }

        /// <summary>
        /// Holds the stock reservations made against one base product for a new note item.
        /// TotalReservado sums them and passes the sum through PesoHelper.AjustarAPeso.
        /// ClonarReservas and RestaurarReservas let callers take a copy and later put it back.
        /// </summary>
        private sealed class NotaNuevoItemTracking
        {
            public NotaNuevoItemTracking(Producto productoBase)
            {
                // A null product throws at once, so ProductoBase is never null afterwards.
                ProductoBase = productoBase ?? throw new ArgumentNullException(nameof(productoBase));
            }

            public List<StockReservaDetalle> Reservas { get; } = new List<StockReservaDetalle>();

            public Producto ProductoBase { get; }

            public decimal TotalReservado => PesoHelper.AjustarAPeso(Reservas.Sum(r => r.Cantidad));

            /// <summary>
            /// Each reservation is cloned, so later edits to Reservas do not change the returned
            /// copy.
            /// </summary>
            public List<StockReservaDetalle> ClonarReservas()
            {
                return Reservas.Select(r => r.Clone()).ToList();
            }

            /// <summary>
            /// Restoring clones again, so the same copy can be restored more than once.
            /// </summary>
            public void RestaurarReservas(List<StockReservaDetalle> snapshot)
            {
                Reservas.Clear();
                foreach (var reserva in snapshot)
                {
                    Reservas.Add(reserva.Clone());
                }
            }
        }

        private sealed partial class StockReservaDetalle
        {
            /// <summary>
            /// The quantity goes through PesoHelper.AjustarAPeso only here; assigning Cantidad
            /// later stores the value as given.
            /// </summary>
            public StockReservaDetalle(int productoId, decimal cantidad)
            {
                ProductoId = productoId;
                Cantidad = PesoHelper.AjustarAPeso(cantidad);
            }

            public int ProductoId { get; }

            public decimal Cantidad { get; set; }
        }
    }
}
