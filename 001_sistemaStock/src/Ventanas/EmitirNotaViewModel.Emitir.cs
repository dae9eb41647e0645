/*
 * Holds the state the last step of the note wizard binds to (note type, reason, totals, debit
 * payments and messages) and runs the issuing of the note. Each setter changes its field only when
 * the value differs, then raises change notifications for the computed properties that depend on
 * it, so flags such as PuedeEmitir refresh in the view. EmitirAsync validates step 2 and tracks
 * the running issue task. The inner flow checks the cash session and builds the request with its
 * internal number. It then either issues a non-fiscal note or asks the AFIP service, sending
 * connection failures to a fallback handler and returning plain rejections as failures. On
 * authorization it records the CAE, builds the PDF, saves the note, marks the journal, applies
 * account and stock effects, raises the emitted event, prints and emails. Static helpers at the
 * end classify exceptions and response texts as communication failures.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Changing the type resets dependent state. Any type other than Debito releases reservations
    /// and clears NuevosItems before the new value is stored. Every display and gating property
    /// tied to the type is then re-notified, and totals are recalculated.
    /// </summary>
    public AfipNotaTipo TipoNota
    {
        get => _tipoNota;
        private set
        {
            if (_tipoNota != value)
            {
                // Al cambiar de tipo de nota (p.ej. de Débito a Crédito),
                // liberar las reservas no confirmadas y limpiar la lista.
                if (value != AfipNotaTipo.Debito)
                {
                    // The returned task is discarded, so the setter goes on without waiting for
                    // the release to finish, and an exception from it is not seen here.
                    _ = LiberarReservasNoConfirmadasAsync();
                    if (NuevosItems.Count > 0)
                    {
                        NuevosItems.Clear();
                    }
                }

                _tipoNota = value;
                ActualizarNotaLetra();
                OnPropertyChanged(nameof(TipoNota));
                OnPropertyChanged(nameof(EsCreditoSeleccionado));
                OnPropertyChanged(nameof(EsDebitoSeleccionado));

                OnPropertyChanged(nameof(ResumenDescuentoLabel));
                OnPropertyChanged(nameof(ResumenRecargoLabel));
                OnPropertyChanged(nameof(NotaDescripcion));
                OnPropertyChanged(nameof(PermiteReingresoStock));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(PuedeAccionPrincipal));
                OnPropertyChanged(nameof(EsCreditoSaldoAFavorSeleccionado));
                OnPropertyChanged(nameof(EsCreditoReintegroSeleccionado));
                OnPropertyChanged(nameof(PuedeAplicarACuentaCorriente));
                OnPropertyChanged(nameof(EsCreditoCuentaCorrienteSeleccionado));
                OnPropertyChanged(nameof(MostrarSelectorClienteCuentaCorriente));
                OnPropertyChanged(nameof(NotaCreditoImpactaCaja));
                OnPropertyChanged(nameof(RequierePagosNota));
                OnPropertyChanged(nameof(TituloPagosNota));
                OnPropertyChanged(nameof(ResumenModalidadCredito));
                OnPropertyChanged(nameof(MostrarPagosDebito));

                // Totals are recalculated after the field holds the new type. For debit, the
                // payment rows are first made to exist and then synced to the total; for other
                // types only their bindings are refreshed.
                RecalcularTotales();
                if (_tipoNota == AfipNotaTipo.Debito)
                {
                    EnsurePagosDebitoInicializados();
                    ActualizarPagosDebito();
                }
                else
                {
                    NotifyPagosDebitoChanged();
                }
            }
        }
    }

    /// <summary>
    /// NotaDescripcion is built from the letter, so it is re-notified together with NotaLetra.
    /// </summary>
    public string NotaLetra
    {
        get => _notaLetra;
        private set
        {
            if (_notaLetra != value)
            {
                _notaLetra = value;
                OnPropertyChanged(nameof(NotaLetra));
                OnPropertyChanged(nameof(NotaDescripcion));
            }
        }
    }

    /// <summary>
    /// The reason feeds the step gating, so PuedeAvanzar, PuedeEmitir and PuedeAccionPrincipal are
    /// re-notified whenever it changes.
    /// </summary>
    public string? Motivo
    {
        get => _motivo;
        set
        {
            if (_motivo != value)
            {
                _motivo = value;
                OnPropertyChanged(nameof(Motivo));
                OnPropertyChanged(nameof(PuedeAvanzar));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(PuedeAccionPrincipal));
            }
        }
    }

    public string Observaciones
    {
        get => _observaciones;
        set
        {
            if (_observaciones != value)
            {
                _observaciones = value;
                OnPropertyChanged(nameof(Observaciones));
            }
        }
    }

    /// <summary>
    /// Gives null for debit notes, so a credit modality is only carried along when credit is
    /// selected.
    /// </summary>
    private string? ModalidadCreditoParaPersistir =>
        EsCreditoSeleccionado ? ModalidadCredito : null;

    /// <summary>
    /// A new total changes the gating flags. When payments are required it also resyncs the payment
    /// rows to the new amount; otherwise it only refreshes their bindings.
    /// </summary>
    public decimal TotalSeleccionado
    {
        get => _totalSeleccionado;
        private set
        {
            if (_totalSeleccionado != value)
            {
                _totalSeleccionado = value;
                OnPropertyChanged(nameof(TotalSeleccionado));
                OnPropertyChanged(nameof(TotalSeleccionadoTexto));
                OnPropertyChanged(nameof(PuedeAvanzar));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(PuedeAccionPrincipal));
                if (RequierePagosNota)
                {
                    ActualizarPagosDebito();
                }
                else
                {
                    NotifyPagosDebitoChanged();
                }
            }
        }
    }

    public string TotalSeleccionadoTexto => CurrencyFormatter.Format(TotalSeleccionado, _monedaFacturaDisplay);
    public string TotalVentaOriginalTexto => CurrencyFormatter.Format(_totalFactura, _monedaFacturaDisplay);

    public decimal TotalNuevosItems
    {
        get => _totalNuevosItems;
        private set
        {
            if (_totalNuevosItems != value)
            {
                _totalNuevosItems = value;
                OnPropertyChanged(nameof(TotalNuevosItems));
                OnPropertyChanged(nameof(TotalNuevosItemsTexto));
                // TotalNuevosItemsEnArs has no setter and is computed from TotalNuevosItems, so it
                // must be notified here to stay current.
                OnPropertyChanged(nameof(TotalNuevosItemsEnArs));
            }
        }
    }

    public string TotalNuevosItemsTexto => CurrencyFormatter.Format(TotalNuevosItems, _monedaFacturaDisplay);

    public decimal TotalNuevosItemsEnArs => ConvertirNotaAArs(TotalNuevosItems);

    /// <summary>
    /// Returns the invoice display currency only when items are in the target currency and that
    /// currency is not local; in every other case the items are treated as ARS.
    /// </summary>
    public string MonedaActualItems =>
        _itemsEnMonedaDestino && !CurrencyFormatter.IsLocalCurrency(_monedaFacturaDisplay)
            ? _monedaFacturaDisplay
            : "ARS";

    /// <summary>
    /// Uses the same condition as MonedaActualItems, and falls back to 1 when the conversion factor
    /// is zero or negative. For example, a factor of 0 gives a rate of 1, never 0.
    /// </summary>
    public decimal CotizacionMonedaActual =>
        _itemsEnMonedaDestino && !CurrencyFormatter.IsLocalCurrency(_monedaFacturaDisplay)
            ? _conversionImportesFactor > 0m
                ? _conversionImportesFactor
                : 1m
            : 1m;

    public bool MostrarPagosDebito => RequierePagosNota;
    public bool TienePagosDebito => PagosDebito.Count > 0;

    /// <summary>
    /// There are three outcomes: no rows (or payments not required), a row whose method is still
    /// unselected, or a join of each method with its amount clamped at zero. For example, rows A
    /// 1000 and B 500 read "A 1000 + B 500", with each amount formatted by CurrencyFormatter.
    /// </summary>
    public string MetodoPagoResumen
    {
        get
        {
            if (!RequierePagosNota || PagosDebito.Count == 0)
                return "Sin métodos de pago registrados.";

            if (PagosDebito.Any(p => MetodoPagoSeleccionPendiente(p.Metodo)))
                return "Seleccioná el método de pago o devolución de la nota.";

            return string.Join(
                " + ",
                PagosDebito.Select(p => $"{p.Metodo} {CurrencyFormatter.Format(Math.Max(0, p.Monto), _monedaFacturaDisplay)}"));
        }
    }

    /// <summary>
    /// Serializes the rows to a JSON array of objects with metodo and monto. Each amount is clamped
    /// at zero and rounded to two decimals away from zero, so -3 becomes 0 and 10.005 becomes
    /// 10.01. It gives null when payments are not required or there are no rows.
    /// </summary>
    public string? MetodoPagoDb
    {
        get
        {
            if (!RequierePagosNota || PagosDebito.Count == 0)
                return null;

            return JsonSerializer.Serialize(
                PagosDebito.Select(p => new
                {
                    metodo = p.Metodo,
                    monto = Math.Round(Math.Max(0, p.Monto), 2, MidpointRounding.AwayFromZero)
                }));
        }
    }

    /// <summary>
    /// Negative row amounts add nothing. The sum is rounded once at the end, not per row.
    /// </summary>
    public decimal MontoPagadoDebito =>
        Math.Round(PagosDebito.Sum(p => Math.Max(0, p.Monto)), 2, MidpointRounding.AwayFromZero);

    public string MontoPagadoDebitoTexto =>
        CurrencyFormatter.Format(MontoPagadoDebito, _monedaFacturaDisplay);

    /// <summary>
    /// A positive value means the payments fall short of the total, and a negative one means they
    /// exceed it. For example, a total of 1000 with 999.97 paid gives 0.03.
    /// </summary>
    public decimal DiferenciaPagosDebito =>
        Math.Round(TotalSeleccionado - MontoPagadoDebito, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The absolute value is shown, so the text alone does not tell shortfall from excess.
    /// </summary>
    public string DiferenciaPagosDebitoTexto =>
        CurrencyFormatter.Format(Math.Abs(DiferenciaPagosDebito), _monedaFacturaDisplay);

    /// <summary>
    /// Differences up to 0.05 are hidden as rounding noise. The 0.03 example is not shown, while
    /// 0.06 would be.
    /// </summary>
    public bool MostrarDiferenciaPagosDebito =>
        RequierePagosNota && Math.Abs(DiferenciaPagosDebito) > 0.05m;

    public decimal NetoGravado
    {
        get => _netoGravado;
        private set
        {
            if (_netoGravado != value)
            {
                _netoGravado = value;
                OnPropertyChanged(nameof(NetoGravado));
                OnPropertyChanged(nameof(NetoGravadoTexto));
            }
        }
    }

    public string NetoGravadoTexto => CurrencyFormatter.Format(NetoGravado, _monedaFacturaDisplay);

    public decimal Iva
    {
        get => _iva;
        private set
        {
            if (_iva != value)
            {
                _iva = value;
                OnPropertyChanged(nameof(Iva));
                OnPropertyChanged(nameof(IvaTexto));
            }
        }
    }

    public string IvaTexto => CurrencyFormatter.Format(Iva, _monedaFacturaDisplay);

    public decimal Exento
    {
        get => _exento;
        private set
        {
            if (_exento != value)
            {
                _exento = value;
                OnPropertyChanged(nameof(Exento));
                OnPropertyChanged(nameof(ExentoTexto));
            }
        }
    }

    public string ExentoTexto => CurrencyFormatter.Format(Exento, _monedaFacturaDisplay);

    /// <summary>
    /// This value has no formatted companion, so only the value itself is notified.
    /// </summary>
    public decimal ImpTotConc
    {
        get => _impTotConc;
        private set
        {
            if (_impTotConc != value)
            {
                _impTotConc = value;
                OnPropertyChanged(nameof(ImpTotConc));
            }
        }
    }

    public decimal DescuentoAplicadoSeleccion
    {
        get => _descuentoAplicadoSeleccion;
        private set
        {
            if (_descuentoAplicadoSeleccion != value)
            {
                _descuentoAplicadoSeleccion = value;
                OnPropertyChanged(nameof(DescuentoAplicadoSeleccion));
                OnPropertyChanged(nameof(DescuentoAplicadoSeleccionTexto));
                OnPropertyChanged(nameof(MostrarDescuentoAplicado));
            }
        }
    }

    public string DescuentoAplicadoSeleccionTexto => CurrencyFormatter.Format(DescuentoAplicadoSeleccion, _monedaFacturaDisplay);
    public bool MostrarDescuentoAplicado => DescuentoAplicadoSeleccion > 0m;

    public decimal RecargoAplicadoSeleccion
    {
        get => _recargoAplicadoSeleccion;
        private set
        {
            if (_recargoAplicadoSeleccion != value)
            {
                _recargoAplicadoSeleccion = value;
                OnPropertyChanged(nameof(RecargoAplicadoSeleccion));
                OnPropertyChanged(nameof(RecargoAplicadoSeleccionTexto));
                OnPropertyChanged(nameof(MostrarRecargoAplicado));
            }
        }
    }

    public string RecargoAplicadoSeleccionTexto => CurrencyFormatter.Format(RecargoAplicadoSeleccion, _monedaFacturaDisplay);
    public bool MostrarRecargoAplicado => RecargoAplicadoSeleccion > 0m;

    /// <summary>
    /// The labels differ because a credit note spreads the adjustment proportionally, while a debit
    /// note applies it to the newly added products.
    /// </summary>
    public string ResumenDescuentoLabel => !EsDebitoSeleccionado ? "Descuento proporcional:" : "Descuento en productos nuevos:";
    public string ResumenRecargoLabel => !EsDebitoSeleccionado ? "Recargo proporcional:" : "Recargo en productos nuevos:";

    /// <summary>
    /// The comparison is ordinal, so a change that differs only in letter case still raises a
    /// notification.
    /// </summary>
    public string? AjusteGlobalMensaje
    {
        get => _ajusteGlobalMensaje;
        private set
        {
            if (!string.Equals(_ajusteGlobalMensaje, value, StringComparison.Ordinal))
            {
                _ajusteGlobalMensaje = value;
                OnPropertyChanged(nameof(AjusteGlobalMensaje));
                OnPropertyChanged(nameof(MostrarAjusteGlobalMensaje));
            }
        }
    }

    public bool MostrarAjusteGlobalMensaje => !string.IsNullOrWhiteSpace(AjusteGlobalMensaje);

    public string? AjusteVentaOriginalMensaje
    {
        get => _ajusteVentaOriginalMensaje;
        private set
        {
            if (!string.Equals(_ajusteVentaOriginalMensaje, value, StringComparison.Ordinal))
            {
                _ajusteVentaOriginalMensaje = value;
                OnPropertyChanged(nameof(AjusteVentaOriginalMensaje));
                OnPropertyChanged(nameof(MostrarAjusteVentaOriginalMensaje));
            }
        }
    }

    public bool MostrarAjusteVentaOriginalMensaje => !string.IsNullOrWhiteSpace(AjusteVentaOriginalMensaje);

    /// <summary>
    /// Busy state blocks navigation and issuing, so every gating flag is re-notified when it flips.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(PuedeAvanzar));
                OnPropertyChanged(nameof(PuedeRetroceder));
                OnPropertyChanged(nameof(PuedeEmitir));
                OnPropertyChanged(nameof(PuedeAccionPrincipal));
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
            }
        }
    }

    public bool PuedeRetroceder => !IsBusy && CurrentStep > 0;
    public bool PuedeAvanzar => !IsBusy && CurrentStep < 2;
    /// <summary>
    /// Runs the step-2 validation each time the binding reads it. It passes different flags than
    /// the validation EmitirAsync runs before issuing.
    /// </summary>
    public bool PuedeEmitir => !IsBusy && CurrentStep == 2 && ValidarPaso(2, false, true, true);

    /// <summary>
    /// Does nothing while busy or on the first step, and clears any error shown for the step being
    /// left.
    /// </summary>
    public void Retroceder()
    {
        if (!PuedeRetroceder) return;
        CurrentStep--;
        ErrorMessage = null;
    }

    /// <summary>
    /// Checks the same bounds as PuedeAvanzar directly: step 2 is the last step, and nothing
    /// advances while busy.
    /// </summary>
    public void Avanzar()
    {
        if (CurrentStep >= 2 || IsBusy) return;
        CurrentStep++;
        ErrorMessage = null;
    }

    /// <summary>
    /// A failed validation is logged and returned without contacting any service. The issue task is
    /// stored in _emisionEnCursoTask while it runs. The finally block clears it only if it still
    /// points to this task, so a later issue is never untracked by an earlier one finishing.
    /// </summary>
    public async Task<EmitirNotaResultado> EmitirAsync()
    {
        if (!ValidarPaso(2, true, false, false))
        {
            AppLog.Advertencia("Notas", "ValidarEmision", "Faltan datos obligatorios para emitir la nota.", "FALLA", extra: new Dictionary<string, string>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                ["TipoNota"] = _tipoNota.ToString()
            });
            return new EmitirNotaResultado(false, ErrorMessage ?? "Falta completar datos obligatorios.");
        }

        AppLog.Info("Notas", "EmitirNota", "Se inicia la emision de la nota.", "OK", extra: new Dictionary<string, string>
        {
            ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
            ["TipoNota"] = _tipoNota.ToString(),
            ["EsFiscal"] = EmitirComoNoFiscal ? "No" : "Si"
        });

        // An async method runs synchronously up to its first incomplete await, so IsBusy and the
        // resets in EmitirInternoAsync already apply by the time the task is stored.
        var emisionTask = EmitirInternoAsync();
        _emisionEnCursoTask = emisionTask;
        try
        {
            return await emisionTask;
        }
        finally
        {
            if (ReferenceEquals(_emisionEnCursoTask, emisionTask))
                _emisionEnCursoTask = null;
        }
    }

    /// <summary>
    /// Any exception not handled inside becomes a failure result with a readable message. The
    /// finally block resets IsBusy on every exit, early returns included.
    /// </summary>
    private async Task<EmitirNotaResultado> EmitirInternoAsync()
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;
            // Per-attempt state is reset so a retry does not carry over observations, the last
            // snapshot or the cash session id from a previous attempt.
            ObservacionesAfip.Clear();
            _ultimoSnapshotGenerado = null;
            _cajaLiquidacionNotaId = null;

            // The session lookup uses the current user id (0 when there is no user) along with the
            // current branch and terminal.
            var cajaActiva = await _dbHelper.GetCajaSesionActivaAsync(
                App.CurrentUser?.Id ?? 0,
                SucursalContextHelper.GetCurrentSucursalId(),
                SucursalContextHelper.GetCurrentTerminalId());
            // A missing cash session only blocks notes that take payments; in other cases
            // _cajaLiquidacionNotaId is simply left null.
            if (RequierePagosNota && cajaActiva == null)
                return new EmitirNotaResultado(false, "Abrí una caja antes de cobrar o reintegrar una nota.");
            _cajaLiquidacionNotaId = cajaActiva?.Id;

            // The request is built first, then copied with the internal number through a with
            // expression. This happens only when the number is not blank, and it is trimmed.
            var request = ConstruirRequest(out var asociadosParsed);
            try
            {
                await ObtenerNumeroInternoNotaAsync();
                var numeroInterno = ObtenerNumeroInternoActual();
                if (!string.IsNullOrWhiteSpace(numeroInterno))
                {
                    request = request with { NotaNumeroInterno = numeroInterno.Trim() };
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                AppLog.Error("Notas", "EmitirNota", "Error al obtener numero interno de nota.", ex, "FALLA", extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
                });
                return new EmitirNotaResultado(false, ErrorMessage);
            }

            // The non-fiscal path is taken when the user chose it or when AFIP is unavailable.
            // forzada is true only when AFIP was available and the user still chose non-fiscal;
            // with AFIP down and no choice made it is false.
            if (EmitirComoNoFiscal || !AfipDisponible())
            {
                var forzada = _afipDisponible && EmitirComoNoFiscal;
                AppLog.Info("Notas", "EmitirNotaNoFiscal", "Se emite nota como no fiscal.", "OK", extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["Forzada"] = forzada ? "Si" : "No"
                });
                return await EmitirNotaNoFiscalAsync(request, asociadosParsed, forzada);
            }

            AfipFacturaResponse respuesta;

            try
            {
                // Credit goes to the credit call, and every other type goes to the debit call.
                respuesta = TipoNota == AfipNotaTipo.Credito
                    ? await _afipService.EmitirNotaCreditoAsync(request)
                    : await _afipService.EmitirNotaDebitoAsync(request);
            }
            catch (Exception ex) when (EsExcepcionDeConexion(ex))
            {
                return await ManejarFallaConexionAfipAsync(request, asociadosParsed, ex.Message, null, resultadoIncierto: true, numeroIntentado: 0);
            }

            if (!respuesta.Ok)
            {
                // The result is uncertain only if the request was sent and a number came back. For
                // example, with NoEnviado false and number 15, it is passed as uncertain with 15.
                // With NoEnviado true it is not uncertain, with number 0.
                if (respuesta.NoEnviado || EsErrorDeComunicacion(respuesta))
                    return await ManejarFallaConexionAfipAsync(request, asociadosParsed, respuesta.ErrorMsg, respuesta.Observaciones, !respuesta.NoEnviado && respuesta.NumeroCbteGenerado > 0, respuesta.NoEnviado ? 0 : respuesta.NumeroCbteGenerado);

                // Any other rejection keeps the AFIP observations for display, logs the detail and
                // returns a failure, and nothing is saved.
                if (respuesta.Observaciones is not null)
                {
                    foreach (var obs in respuesta.Observaciones)
                    {
                        ObservacionesAfip.Add(obs);
                    }
                }

                ErrorMessage = respuesta.ErrorMsg ?? "ARCA rechazó la nota.";
                AppLog.Advertencia("Notas", "EmitirNota", "AFIP rechazo la nota.", "FALLA", extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["Detalle"] = ErrorMessage ?? "Sin detalle"
                });
                return new EmitirNotaResultado(false, ErrorMessage ?? "ARCA rechazó la nota.");
            }

            // The authorization is recorded right after AFIP accepts, before the PDF or the
            // database save, which may still fail.
            Ventas.RegistrarCaeAutorizado("Nota", ObtenerNumeroInternoActual(), request.TipoComprobanteAfip, respuesta, TotalSeleccionado);

            if (respuesta.Observaciones is not null)
            {
                foreach (var obs in respuesta.Observaciones)
                {
                    ObservacionesAfip.Add(obs);
                }
            }

            // A PDF failure does not stop the issue: pdfPath stays null and the error is added to
            // the observations.
            string? pdfPath = null;
            try
            {
                pdfPath = await GenerarPdfNotaAsync(request, respuesta, asociadosParsed);
            }
            catch (Exception exPdf)
            {
                ObservacionesAfip.Add("PDF: " + exPdf.Message);
                AppLog.Advertencia("Notas", "GenerarPdfNota", "No se pudo generar el PDF de la nota.", "FALLA", extra: new Dictionary<string, string>
                {
                    ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                    ["Detalle"] = exPdf.Message
                });
            }

            // If no internal number exists at this point, the exception goes to the outer catch
            // and becomes a failure result.
            var numeroInternoActual = ObtenerNumeroInternoActual()
                ?? throw new InvalidOperationException("No se pudo determinar el número de venta generado.");

            // The journal entry is marked persisted only after GuardarNotaAsync returns, so if the
            // save throws, that entry stays unmarked.
            var notaId = await GuardarNotaAsync(respuesta, request, asociadosParsed, pdfPath, numeroInternoActual);
            AfipEmisionJournal.Default.MarcarPersistida(Settings.Default.CuitEmisor, Settings.Default.AfipModoProduccion, request.TipoComprobanteAfip, request.PuntoVenta, respuesta.NumeroCbteGenerado);
            // The account warning and the stock message are appended to the success text. The
            // stock message also goes into observations, but only when the reingress failed.
            var cuentaCorrienteAdvertencia = await RegistrarMovimientoCuentaCorrienteSiCorrespondeAsync(notaId, request, numeroInternoActual);
            var reingresoStockResultado = await ProcesarReingresoStockAsync();
            NotasEventHub.RaiseNotaEmitida(notaId);
            var mensaje = GenerarMensajeExito(respuesta);
            if (!string.IsNullOrWhiteSpace(cuentaCorrienteAdvertencia))
            {
                ObservacionesAfip.Add(cuentaCorrienteAdvertencia);
                mensaje = mensaje + "\n" + cuentaCorrienteAdvertencia;
            }

            if (!string.IsNullOrWhiteSpace(reingresoStockResultado.Mensaje))
            {
                mensaje = mensaje + "\n" + reingresoStockResultado.Mensaje;
                if (!reingresoStockResultado.Exitoso)
                    ObservacionesAfip.Add(reingresoStockResultado.Mensaje);
            }

            // Printing and email run last and receive pdfPath, which is null when PDF generation
            // failed.
            ImprimirNotaSiCorresponde(pdfPath);
            await EnviarNotaPorEmailSiCorrespondeAsync(pdfPath, numeroInternoActual, notaId);

            AppLog.Info("Notas", "EmitirNota", "Nota emitida correctamente.", "OK", extra: new Dictionary<string, string>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                ["NotaId"] = notaId.ToString(CultureInfo.InvariantCulture),
                ["NumeroInterno"] = numeroInternoActual
            });

            // La venta y la nota quedaron cerradas de forma consistente.
            _reservasConfirmadas = true;

            return new EmitirNotaResultado(true, mensaje);
        }
        catch (Exception ex)
        {
            // Mostrar un mensaje entendible con detalle técnico cuando está disponible.
            var errorDetalle = ObtenerMensajeErrorUsuario(ex);
            ErrorMessage = errorDetalle;
            AppLog.Error("Notas", "EmitirNota", "Error inesperado al emitir la nota.", ex, "FALLA", extra: new Dictionary<string, string>
            {
                ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
            });
            return new EmitirNotaResultado(false, errorDetalle);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Two known MySQL messages map to fixed texts. Otherwise it recurses into the inner exception
    /// while that one has a non-blank message, so the innermost such message is used. For example,
    /// a wrapper around a MySQL exception containing "Connect Timeout" yields the network text, not
    /// the wrapper's message.
    /// </summary>
    private static string ObtenerMensajeErrorUsuario(Exception ex)
    {
        if (ex is MySqlConnector.MySqlException mySqlEx)
        {
            if (mySqlEx.Message.Contains("Incorrect datetime value", StringComparison.OrdinalIgnoreCase))
            {
                return "La base de datos rechazó la fecha y hora guardada para la nota. Volvé a intentar y, si continúa, revisá la configuración regional del servidor.";
            }

            if (mySqlEx.Message.Contains("Connect Timeout", StringComparison.OrdinalIgnoreCase))
            {
                return "La conexión con la base de datos se interrumpió. Verificá tu red e intentá nuevamente.";
            }
        }

        if (!string.IsNullOrWhiteSpace(ex.InnerException?.Message))
        {
            return ObtenerMensajeErrorUsuario(ex.InnerException!);
        }

        if (!string.IsNullOrWhiteSpace(ex.Message))
        {
            return "No pudimos completar la emisión de la nota: " + ex.Message;
        }

        return "Ocurrió un error inesperado al emitir la nota.";
    }

    /// <summary>
    /// The exception types are matched by pattern, and the same check repeats down the
    /// inner-exception chain. TaskCanceledException also counts, so canceled or timed-out requests
    /// are treated as connection failures.
    /// </summary>
    private static bool EsExcepcionDeConexion(Exception ex) =>
        ex is System.ServiceModel.CommunicationException
            or System.Net.Http.HttpRequestException
            or System.Net.Sockets.SocketException
            or System.Threading.Tasks.TaskCanceledException
            or TimeoutException
            || (ex.InnerException is not null && EsExcepcionDeConexion(ex.InnerException));

    /// <summary>
    /// Blank input is never a communication error. Otherwise the trimmed text is checked against
    /// each pattern, ignoring case.
    /// </summary>
    private static bool EsMensajeDeComunicacion(string? mensaje)
    {
        if (string.IsNullOrWhiteSpace(mensaje))
            return false;

        var texto = mensaje.Trim();
        string[] patrones =
        {
            "error de comunicación",
            "no se pudo comunicar",
            "sin conexión",
            "timeout",
            "could not create ssl/tls secure channel",
            "connect failure",
            "host not found",
            "connection was closed",
            "no había ningún punto de conexión escuchando",
            "no endpoint was listening"
        };

        foreach (var patron in patrones)
        {
            if (ContainsInvariant(texto, patron))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A direct case-insensitive search runs first. Only if it fails are both strings passed
    /// through RemoveDiacritics and searched again, giving text and patterns that differ only in
    /// accents a second chance to match.
    /// </summary>
    private static bool ContainsInvariant(string source, string value)
    {
        if (source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        var sourceNoDiacritics = RemoveDiacritics(source);
        var valueNoDiacritics = RemoveDiacritics(value);
        return sourceNoDiacritics.IndexOf(valueNoDiacritics, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The response counts as a communication failure if its error message or any single
    /// observation matches a pattern.
    /// </summary>
    private static bool EsErrorDeComunicacion(AfipFacturaResponse respuesta)
    {
        if (EsMensajeDeComunicacion(respuesta.ErrorMsg))
            return true;

        if (respuesta.Observaciones is not null)
        {
            foreach (var obs in respuesta.Observaciones)
            {
                if (EsMensajeDeComunicacion(obs))
                    return true;
            }
        }

        return false;
    }
}
