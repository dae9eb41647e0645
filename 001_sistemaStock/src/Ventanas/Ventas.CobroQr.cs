/*
 * Runs QR payment collection for a sale and tracks unpaid QR payments afterwards.
 * EjecutarCobroQrAsync reads the durable checkout state from the shared coordinator. It then
 * starts, resumes or switches a reader order to QR under the same OperationId, copies every new
 * state into the local database, and shows the QR window. It returns a PointCobroResultado that
 * tells the caller whether to continue, whether the sale was approved, or whether the outcome is
 * uncertain or still running in the background. Unpaid QR payments appear as chips in the static
 * QrChips collection, which a one-second dispatcher timer refreshes and VentasQrChips displays. A
 * background observer registers the sale on approval and releases held stock, and clicking a chip
 * reopens the QR or lets the cashier regenerate or discard it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using MaterialDesignThemes.Wpf;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        // Ejecuta el cobro QR sobre la fila ya preparada. Ante retry con el mismo OperationId,
        // consulta el estado durable sin crear otra orden.
        private async Task<PointCobroResultado> EjecutarCobroQrAsync(
            PointCobroSolicitud solicitud,
            Func<CancellationToken, Task> reemplazarFilaPoint)
        {
            // Any ArgumentException becomes a plain failure message; every other exception is
            // logged and reported as uncertain, because the service may have acted before the
            // failure.
            try
            {
                PointCheckoutCoordinator coordinator = PointIntegrationFactory.Coordinator;
                // DraftHash prefers the hash already persisted with the row, so a retry keeps the
                // stored hash. The current DraftHash is used only when the persisted one is null
                // or whitespace.
                PointCheckoutRequest request = new PointCheckoutRequest
                {
                    OperationId = solicitud.OperationId,
                    Amount = solicitud.Importe,
                    Currency = solicitud.Moneda,
                    TerminalId = solicitud.TerminalId,
                    DraftHash = !string.IsNullOrWhiteSpace(solicitud.DraftHashPersistido) ? solicitud.DraftHashPersistido! : solicitud.DraftHash!,
                };

                // The durable state is read first, so that a retry with the same OperationId
                // follows the existing attempt instead of creating a second order.
                PointCheckoutState? existing = await coordinator.GetStateAsync(solicitud.OperationId);
                // A local row exists but the service has no record of it. A QR may already have
                // been issued, so the method stops as uncertain rather than starting a new
                // attempt.
                if (existing == null && solicitud.FilaYaExistia)
                    return new PointCobroResultado
                    {
                        Continuar = false,
                        Incierto = true,
                        Mensaje = "Hay un cobro con QR registrado en esta base pero falta su registro durable en el servicio; "
                                  + "no se generará otro QR.",
                    };

                // Indica si el intento se inició DENTRO de esta llamada. Un resultado Terminal
                // negativo vuelve a llamar a StartAsync UNA vez solo si el intento NO se inició acá.
                bool intentoIniciadoEnEstaLlamada = false;

                // A durable state whose TerminalId is not a QR target belongs to a reader payment.
                // The switch is done under the same request, and reemplazarFilaPoint is passed as
                // the beforeCreate callback.
                if (existing != null && !MpQrCheckoutRules.IsQrTarget(existing.TerminalId))
                {
                    // Vino de un cobro con Point (otro TerminalId en la fila durable): se cancela la
                    // orden del lector y se crea la de QR bajo el MISMO OperationId. Point ya aprobado → no abrir
                    // QR (evita cobro duplicado); Point pendiente de revisión → no abrir QR y decirlo.
                    QrSwitchResult sw = await coordinator.SwitchPointToQrAsync(request, beforeCreate: reemplazarFilaPoint).ConfigureAwait(true);
                    // The three named outcomes all stop with Incierto set, so the caller treats
                    // them as unresolved instead of as a plain rejection.
                    switch (sw.Outcome)
                    {
                        case QrSwitchOutcome.PointApproved:
                            return new PointCobroResultado
                            {
                                Continuar = false,
                                Incierto = true,
                                Mensaje = "El cliente ya pagó con el lector Point. No se generó el QR: elegí de nuevo Mercado Pago Point para completar la venta; no se vuelve a cobrar.",
                            };
                        case QrSwitchOutcome.PointStillPending:
                            return new PointCobroResultado
                            {
                                Continuar = false,
                                Incierto = true,
                                Mensaje = "Mercado Pago todavía no confirmó la cancelación del cobro con Point (si la tarjeta ya se está procesando, hay que esperar su resultado). "
                                          + "No se generó el QR para que el cliente no pueda pagar dos veces.",
                            };
                        case QrSwitchOutcome.ContextChanged:
                            return new PointCobroResultado
                            {
                                Continuar = false,
                                Incierto = true,
                                Mensaje = "El cobro con Point pertenece a otro contexto de datos (otra base o instalación). No se generó el QR: resolvelo desde la instalación original.",
                            };
                        // Every other switch outcome replaces the state with sw.State, which is
                        // assumed non-null. It counts as an attempt started here, so a negative
                        // terminal result is not retried again below.
                        default:
                            existing = sw.State!;
                            intentoIniciadoEnEstaLlamada = true;
                            break;
                    }
                }
                else if (existing == null)
                {
                    // With no durable state, a fresh attempt starts; the flag marks it as started
                    // here.
                    existing = await coordinator.StartAsync(request);
                    intentoIniciadoEnEstaLlamada = true;
                }
                else if (existing.Phase == PointCheckoutPhase.Prepared)
                {
                    // A Prepared state is resumed rather than restarted. Any other phase keeps the
                    // state as read, with the flag still false.
                    existing = await coordinator.ResumeAsync(solicitud.OperationId);
                    intentoIniciadoEnEstaLlamada = true;
                }

                // The phase is mirrored before any decision, so the local row holds the latest
                // phase even when one of the early returns below is taken.
                await EspejarPointEnDbAsync(solicitud.OperationId, existing);
                // The phase is turned into text because the classification helpers and
                // PointEstadoDesconocido work on strings.
                string fase = existing.Phase.ToString();
                // ContextChanged is checked before approval, so an approval that belongs to
                // another data context is never applied in this database.
                if (existing.ContextChanged)
                    return new PointCobroResultado { Continuar = false, Incierto = true, Mensaje = "El cobro con QR pertenece a otro contexto de datos (otra base o instalación) y no se aplicará en esta. No vuelvas a cobrar: resolvelo desde la instalación original." };
                if (EsPointEstadoAprobadoFamilia(fase))
                    return new PointCobroResultado { Continuar = true, Aprobado = true };

                // A negative terminal phase is handled in one of two ways, depending on whether
                // this call made the attempt.
                if (EsPointEstadoNegativoTerminal(fase))
                {
                    // The server's own reason comes first. Otherwise a Rejected state with a blank
                    // OrderId is described with DescribirPointNegativo, and every other case with
                    // DescribirQrNegativo and no state.
                    if (intentoIniciadoEnEstaLlamada)
                    {
                        // El intento ya se hizo en esta llamada y dio Terminal negativo: no
                        // reintentar. Primero la causa informada por el servidor; si no la hay,
                        // el mapeo genérico.
                        return new PointCobroResultado
                        {
                            Continuar = false,
                            Mensaje = DescribirRechazoDelServidor(existing)
                                      ?? ((existing.Phase == PointCheckoutPhase.Rejected && string.IsNullOrWhiteSpace(existing.OrderId))
                                          ? DescribirPointNegativo(fase, existing)
                                          : DescribirQrNegativo(fase, null)),
                        };
                    }

                    // Terminal negativo de un intento anterior: UNA sola vuelta más con StartAsync.
                    existing = await coordinator.StartAsync(request);
                    // The second attempt's result is mirrored too. A phase that is neither
                    // approved nor negative falls through to the unknown check and then to the QR
                    // window.
                    await EspejarPointEnDbAsync(solicitud.OperationId, existing);
                    fase = existing.Phase.ToString();
                    if (EsPointEstadoAprobadoFamilia(fase))
                        return new PointCobroResultado { Continuar = true, Aprobado = true };
                    if (EsPointEstadoNegativoTerminal(fase))
                        return new PointCobroResultado { Continuar = false, Mensaje = DescribirQrNegativo(fase, existing) };
                }

                // The unknown phase is matched case-insensitively against the
                // PointEstadoDesconocido constant.
                if (string.Equals(fase, PointEstadoDesconocido, StringComparison.OrdinalIgnoreCase))
                {
                    // Antes de rendirse: UNA sola consulta extra para reconciliar el estado.
                    PointCheckoutState? reconciliado = await IntentarReconciliarPointAsync(solicitud.OperationId);
                    // A null result from reconciliation leaves the state as it was, so the check
                    // below still reports the phase as unknown.
                    if (reconciliado != null)
                    {
                        // The reconciled state replaces the current one for the checks below.
                        existing = reconciliado;
                        fase = existing.Phase.ToString();
                        if (EsPointEstadoAprobadoFamilia(fase)) return new PointCobroResultado { Continuar = true, Aprobado = true };
                        if (EsPointEstadoNegativoTerminal(fase)) return new PointCobroResultado { Continuar = false, Mensaje = DescribirQrNegativo(fase, existing) };
                    }
                    // If reconciliation returned a non-final phase, such as one still pending,
                    // execution continues to the QR window; only a phase still unknown ends here
                    // as uncertain.
                    if (string.Equals(fase, PointEstadoDesconocido, StringComparison.OrdinalIgnoreCase))
                        return new PointCobroResultado { Continuar = false, Incierto = true, Mensaje = "No se pudo confirmar el resultado del cobro con el QR de Mercado Pago." };
                }

                // The return value is ignored; when no order has been observed, orden stays null
                // and the snapshot is built from the state alone.
                coordinator.TryGetObservedOrder(solicitud.OperationId, out PointOrderDto? orden);
                // permitirSegundoPlano lets the cashier close the window while the payment keeps
                // running, which leads to the background result below.
                MpQrCobroWindowOptions qrOpciones = CrearOpcionesVentanaQr(coordinator, _dbHelper, request, permitirSegundoPlano: true);
                // The window call blocks until the cashier or the payment closes it, and its
                // outcome chooses between the three branches below.
                MpQrCobroOutcome qrResultado = MostrarVentanaQr(qrOpciones, MpQrCobroSnapshot.From(existing, orden));
                // Approval reported by the window is not trusted until the durable state confirms
                // it.
                if (qrResultado == MpQrCobroOutcome.Approved)
                {
                    // Re-leer antes de declarar: si el estado durable todavía no refleja la
                    // aprobación, el cobro sigue en segundo plano.
                    PointCheckoutState? final = await coordinator.GetStateAsync(solicitud.OperationId);
                    // Only a confirmed approval is mirrored and returned as approved; a missing or
                    // lagging state is reported as still waiting.
                    if (final != null && EsPointEstadoAprobadoFamilia(final.Phase.ToString()))
                    {
                        await EspejarPointEnDbAsync(solicitud.OperationId, final);
                        return new PointCobroResultado { Continuar = true, Aprobado = true };
                    }

                    // A result with only EsperandoEnSegundoPlano set tells the caller the payment
                    // continues in the background.
                    return new PointCobroResultado { EsperandoEnSegundoPlano = true };
                }

                // OtherMethod returns an empty message, so the caller can switch payment methods
                // without showing an error.
                if (qrResultado == MpQrCobroOutcome.OtherMethod)
                {
                    return new PointCobroResultado { Continuar = false, Mensaje = string.Empty };
                }

                // Every other window outcome leaves the payment running in the background.
                return new PointCobroResultado { EsperandoEnSegundoPlano = true };
            }
            catch (ArgumentException argumentException)
            {
                // The exception message is shown as it is and the result is not marked uncertain.
                return new PointCobroResultado { Continuar = false, Mensaje = argumentException.Message };
            }
            catch (Exception exception)
            {
                // Cualquier falla de comunicación queda registrada en el log con el
                // OperationId y se informa con un mensaje breve.
                AppLog.Error("Ventas", "QrCobro", "No se pudo completar el cobro con el QR de Mercado Pago.", exception, "FALLA",
                    extra: MpDiagnostics.BuildExtra(solicitud.Moneda, ex: exception,
                        more: new Dictionary<string, string> { ["OperationId"] = solicitud.OperationId }));
                // The message includes the innermost exception's text, taken from
                // GetBaseException.
                return new PointCobroResultado
                {
                    Continuar = false,
                    Incierto = true,
                    Mensaje = "No se pudo comunicar con el servicio de Mercado Pago (" + exception.GetBaseException().Message + ").",
                };
            }
        }

        // -------------------------------------------------------------------
        // Indicador de cobros QR pendientes (segundo plano)
        //
        // Si el cliente se fue sin pagar, el cobro sigue vivo y su stock sigue reservado. El chip
        // da un indicador y un camino para generar otro QR, descartar el cobro o aplicar el
        // cobro pendiente.
        // -------------------------------------------------------------------

        private static void AsegurarTemporizadorChipsQr()
        {
            // The timer is static and shared by every Ventas instance; if it exists but has
            // stopped, it is restarted instead of being replaced.
            if (_qrChipTimer != null)
            {
                if (!_qrChipTimer.IsEnabled) _qrChipTimer.Start();
                return;
            }

            // Background priority on the application dispatcher makes the ticks run on the UI
            // thread, the same thread that changes QrChips.
            _qrChipTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _qrChipTimer.Tick += (_, _) =>
            {
                // One timestamp is taken per tick, so all chips refresh against the same instant.
                DateTimeOffset ahora = DateTimeOffset.UtcNow;
                foreach (MpQrChipViewModel chip in QrChips) chip.Refresh(ahora);
                // The timer stops itself once no chips remain; the next AgregarChipQr starts it
                // again through the branch above.
                if (QrChips.Count == 0) _qrChipTimer?.Stop();
            };
            _qrChipTimer.Start();
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher, so the collection only changes on the UI thread
        /// and the caller gets back a chip it can use at once.
        /// </summary>
        private static MpQrChipViewModel AgregarChipQr(string operationId, decimal importe, DateTimeOffset? vence)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // Reintento con el mismo OperationId: reutilizar el chip ya existente (sin duplicar).
                MpQrChipViewModel? existente = System.Linq.Enumerable.FirstOrDefault(QrChips,
                    c => c.OperationId == operationId);
                // A chip is matched only by OperationId, so retries update one chip instead of
                // adding duplicates.
                if (existente != null)
                    return existente;

                MpQrChipViewModel chip = new(operationId, importe, vence);
                QrChips.Add(chip);
                // A new chip ensures the timer is running, since it may have stopped while the
                // collection was empty.
                AsegurarTemporizadorChipsQr();
                return chip;
            });
        }

        /// <summary>
        /// Removal happens later on the UI thread; if no chip has that OperationId, nothing
        /// changes.
        /// </summary>
        private static void QuitarChipQr(string operationId)
        {
            // BeginInvoke fire-and-forget: el llamador puede estar fuera del hilo de la UI.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Chips are matched by OperationId only, the same key that AgregarChipQr uses to
                // avoid duplicates.
                MpQrChipViewModel? chip = System.Linq.Enumerable.FirstOrDefault(QrChips,
                    c => c.OperationId == operationId);
                if (chip != null) QrChips.Remove(chip);
            });
        }

        /// <summary>
        /// The snapshot is built on the calling thread; only the chip update is sent to the UI
        /// dispatcher.
        /// </summary>
        private static void ActualizarChipQr(PointCheckoutCoordinator coordinator, MpQrChipViewModel chip, PointCheckoutState state)
        {
            // The observed order may be missing, in which case orden is null and the snapshot
            // relies on the state.
            coordinator.TryGetObservedOrder(chip.OperationId, out PointOrderDto? orden);
            MpQrCobroSnapshot snapshot = MpQrCobroSnapshot.From(state, orden);
            // Fire-and-forget: ver el mismo razonamiento en QuitarChipQr.
            Application.Current.Dispatcher.BeginInvoke(() => chip.Update(snapshot.WindowState, snapshot.ExpiresAt, DateTimeOffset.UtcNow));
        }
        /// <summary>
        /// Binds the visible chip list to the shared collection and keeps its visibility in step
        /// with the number of chips.
        /// </summary>
        private void ConectarChipsQr()
        {
            // Nothing happens if the chip control has not been created yet.
            if (VentasQrChips == null) return;
            // Enlace VIVO con la colección de la aplicación: los chips que aparecen después se ven sin volver a entrar.
            VentasQrChips.ItemsSource = QrChips;
            // Visibility is set once here for the current count; later changes are handled by the
            // subscription below.
            VentasQrChips.Visibility = QrChips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Any earlier handler is removed first, so repeated calls never stack handlers on the
            // static collection.
            if (_qrChipsCambio != null) QrChips.CollectionChanged -= _qrChipsCambio;
            // The visibility update is queued on this control's dispatcher each time the
            // collection changes.
            _qrChipsCambio = (_, _) => Dispatcher.BeginInvoke(() =>
                VentasQrChips.Visibility = QrChips.Count > 0 ? Visibility.Visible : Visibility.Collapsed);
            QrChips.CollectionChanged += _qrChipsCambio;
        }

        /// <summary>
        /// Unsubscribing is needed because the static collection would otherwise keep this control
        /// reachable through the handler it captured.
        /// </summary>
        private void DesconectarChipsQr()
        {
            if (_qrChipsCambio != null) QrChips.CollectionChanged -= _qrChipsCambio;
            _qrChipsCambio = null;
        }

        /// <summary>
        /// Hands a prepared QR payment to a background observer; ownership of retention and
        /// operationOwnership passes to that observer.
        /// </summary>
        private void IniciarQrBackground(PointCheckoutDbRow row, PointSaleDraft draft,
            IDatabaseHelper database, IDisposable retention, PointCheckoutCoordinator coordinator, UiReadContext identity,
            CloudCartStockState? originalStock, IDisposable? operationOwnership = null)
        {
            // Stock that is passed in is recorded under the OperationId. When none is passed, as
            // from AsegurarObservadorQr, stock recorded by an earlier call is looked up instead.
            if (originalStock != null)
                lock (QrStockRetenido) { QrStockRetenido[row.OperationId] = originalStock; }
            else
                lock (QrStockRetenido) { QrStockRetenido.TryGetValue(row.OperationId, out originalStock); }
            coordinator.TryGetObservedOrder(row.OperationId, out PointOrderDto? orden);
            // The chip's expiry comes from the observed order and is null when no order has been
            // observed.
            MpQrChipViewModel chip = AgregarChipQr(row.OperationId, row.Amount, orden?.ExpiresAt);
            // The background work runs with the cart database session and stock checkout scope
            // suppressed. It disposes both handles when it ends, whether it finishes normally or
            // throws.
            if (!PointBackgroundRunner.TryStart(row.OperationId, async () =>
                {
                    // The using blocks dispose the handles in reverse order once the observer
                    // completes.
                    using (retention)
                    using (operationOwnership)
                    using (CartDatabaseSession.Suppress())
                    using (CartStockCheckoutScope.Suppress())
                    {
                        try
                        {
                            string mensaje = await ObservarQrEnSegundoPlanoAsync(row, draft, database, coordinator, identity, chip).ConfigureAwait(true);
                            // The observer's final message is shown as a snackbar on the UI
                            // dispatcher.
                            await Dispatcher.InvokeAsync(() => EnqueueSnackbar(mensaje));
                        }
                        catch (Exception exception)
                        {
                            // A failure, including a session change, is logged with the
                            // OperationId, and the payment stays pending rather than being
                            // discarded.
                            AppLog.Error("Ventas", "QrBackground", "El cobro con QR se conserva pendiente para revisión.",
                                exception, "PENDIENTE", extra: MpDiagnostics.BuildExtra(row.Currency, ex: exception,
                                    more: new Dictionary<string, string> { ["OperationId"] = row.OperationId }));
                            await Dispatcher.InvokeAsync(() =>
                                EnqueueSnackbar("El QR quedó pendiente de registro. No vuelvas a cobrar. " + exception.GetBaseException().Message));
                        }
                    }
                }))
            {
                // The runner refused to start, so the lambda never runs; the handles it would have
                // disposed are disposed here instead.
                retention.Dispose();
                operationOwnership?.Dispose();
            }
        }
        /// <summary>
        /// Loops until the payment reaches a verdict, the session changes or the waiting time runs
        /// out, and returns the message to show.
        /// </summary>
        private async Task<string> ObservarQrEnSegundoPlanoAsync(
            PointCheckoutDbRow row,
            PointSaleDraft draft,
            IDatabaseHelper database,
            PointCheckoutCoordinator coordinator,
            UiReadContext identity,
            MpQrChipViewModel chip)
        {
            string importe = MpQrCheckoutRules.FormatAmount(row.Amount);
            // The deadline is fixed once at the start, so the loop length does not depend on how
            // many rounds ran.
            DateTimeOffset limite = DateTimeOffset.UtcNow + QrEsperaFondoMaxima;
            while (true)
            {
                // Identity is checked before and after each wait; a session change throws, which
                // the caller logs and reports as still pending.
                if (!identity.IsCurrent)
                    throw new InvalidOperationException("Cambió la sesión. El cobro con QR quedó pendiente de registro en su contexto original.");
                // Each round waits at most 20 seconds for completion.
                PointCheckoutState state = await coordinator.WaitForCompletionAsync(
                    row.OperationId,
                    TimeSpan.FromSeconds(20));
                if (!identity.IsCurrent)
                    throw new InvalidOperationException("Cambió la sesión. El cobro con QR quedó pendiente de registro en su contexto original.");

                // Espejar la fase ANTES del veredicto: sin esto la fila durable se quedaba en la
                // fase de la ÚLTIMA espera en primer plano.
                await EspejarPointEnDbAsync(row.OperationId, state, database);
                // The chip is refreshed every round, so its state and expiry follow the durable
                // state.
                ActualizarChipQr(coordinator, chip, state);
                if (state.ContextChanged)
                    return "Cambió el contexto del cobro con QR. Sigue pendiente para resolver en su instalación original; no vuelvas a cobrar.";
                // Any approved phase, including one still awaiting persistence, leads to sale
                // registration, with the cash register check passed as a callback.
                if (state.Phase is PointCheckoutPhase.Approved or PointCheckoutPhase.ApprovedPendingPersistence or PointCheckoutPhase.Persisted)
                {
                    (bool registrada, string notaRegistro) = await CompletarRegistroPointPendienteAsync(
                        row, database, coordinator,
                        () => ValidarCajaPointAsync(database, draft, identity));
                    // If registration fails, its note is returned while the stock stays held and
                    // the chip stays visible.
                    if (!registrada)
                        return notaRegistro;
                    // Retained stock is removed under the same lock as every other access to it,
                    // then disposed once the sale is registered.
                    lock (QrStockRetenido)
                    {
                        if (QrStockRetenido.Remove(row.OperationId, out CloudCartStockState? retenido))
                            retenido.Dispose();
                    }

                    // The chip is removed only after a successful registration.
                    QuitarChipQr(row.OperationId);
                    return "Se cobró el QR de " + importe + "; venta registrada.";
                }

                // A failed, cancelled or expired QR keeps both the chip and the reserved stock, so
                // the cashier can regenerate it or discard it from the chip.
                if (state.Phase is PointCheckoutPhase.Rejected or PointCheckoutPhase.Canceled or PointCheckoutPhase.Expired)
                    return "El QR de " + importe + " terminó sin pago. Tocá el aviso en Ventas para generar uno nuevo o descartar el cobro; el stock sigue reservado.";

                // Past the deadline, the loop stops observing without releasing stock.
                if (DateTimeOffset.UtcNow >= limite)
                    // Conservar el stock hasta un veredicto.
                    return "El QR de " + importe + " sigue pendiente de confirmación. El stock continúa reservado; consultá Operaciones de Mercado Pago. No vuelvas a cobrar.";

                // Two-second pause between rounds.
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }
        /// <summary>
        /// Restarts observation for a stored row; with no readable draft it does nothing.
        /// </summary>
        private void AsegurarObservadorQr(PointCheckoutDbRow row)
        {
            PointSaleDraft? draft = DeserializarPointSaleDraft(row.SaleDraftJson);
            if (draft == null) return;
            PointCheckoutCoordinator coordinator = PointIntegrationFactory.Coordinator;
            (IDatabaseHelper database, IDisposable retention) = CartDatabaseSession.Retain(_dbHelper);
            // If IniciarQrBackground throws before taking ownership, the retention is disposed
            // here and the exception is rethrown.
            try { IniciarQrBackground(row, draft, database, retention, coordinator, UiReadContext.Capture(), null); }
            catch { retention.Dispose(); throw; }
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here instead of reaching the
        /// dispatcher.
        /// </summary>
        private async void VentasQrChip_Click(object sender, RoutedEventArgs e)
        {
            // The chip is taken from the clicked element's DataContext; any other sender is
            // ignored.
            if (sender is not FrameworkElement fe || fe.DataContext is not MpQrChipViewModel chip) return;
            try
            {
                await AbrirQrPendienteAsync(chip);
            }
            catch (Exception exception)
            {
                AppLog.Error("Ventas", "QrChip", "No se pudo abrir el QR del cobro pendiente.", exception, "FALLA");
                EnqueueSnackbar("No se pudo abrir el QR. Revisá la conexión e intentá de nuevo.");
            }
        }

        private async Task AbrirQrPendienteAsync(MpQrChipViewModel chip)
        {
            PointCheckoutCoordinator coordinator = PointIntegrationFactory.Coordinator;
            PointCheckoutDbRow? fila = await _dbHelper.GetPointCheckoutAsync(chip.OperationId);
            // A chip without a stored row cannot be resolved, so it is simply removed.
            if (fila == null)
            {
                QuitarChipQr(chip.OperationId);
                return;
            }

            PointCheckoutState? estado = await coordinator.GetStateAsync(chip.OperationId);
            // Only a negative terminal state offers the regenerate or discard choice; other states
            // open the QR window directly.
            if (estado != null && EsPointEstadoNegativoTerminal(estado.Phase.ToString()))
            {
                // Ofrecer generar uno nuevo (con el MISMO OperationId) o descartar el cobro.
                int opcion = CustomMessageBox.ShowStackedOptions(
                    "El QR de " + MpQrCheckoutRules.FormatAmount(fila.Amount) + " terminó sin pago. "
                    + "La venta no se registró y el stock sigue reservado.\n\n¿Qué querés hacer?",
                    "QR de Mercado Pago",
                    240,
                    "Generar QR nuevo",
                    "Descartar el cobro",
                    "Cerrar");
                // The code treats 1 as discard and 0 as generate; any other value closes without
                // action.
                if (opcion == 1)
                {
                    await DescartarCobroQrAsync(fila);
                    return;
                }
                if (opcion != 0) return;

                // The request is rebuilt from the stored row, with a null TerminalId or DraftHash
                // becoming an empty string.
                PointCheckoutRequest request = new PointCheckoutRequest
                {
                    OperationId = fila.OperationId,
                    Amount = fila.Amount,
                    Currency = fila.Currency,
                    TerminalId = fila.TerminalId ?? string.Empty,
                    DraftHash = fila.DraftHash ?? string.Empty,
                };
                // The new attempt reuses the same OperationId and is mirrored before the chip is
                // updated.
                estado = await coordinator.StartAsync(request);
                await EspejarPointEnDbAsync(fila.OperationId, estado);
                // The chip's expiry is cleared here; the observer started below refreshes it from
                // the new order.
                chip.Update(MpQrCheckoutRules.MapWindowState(estado.Phase), null, DateTimeOffset.UtcNow);
            }

            // With no durable state there is nothing to show.
            if (estado == null) return;
            coordinator.TryGetObservedOrder(fila.OperationId, out PointOrderDto? orden);
            PointCheckoutRequest chequeo = new PointCheckoutRequest
            {
                OperationId = fila.OperationId,
                Amount = fila.Amount,
                Currency = fila.Currency,
                TerminalId = fila.TerminalId ?? string.Empty,
                DraftHash = fila.DraftHash ?? string.Empty,
            };
            MpQrCobroWindowOptions qrOpciones = CrearOpcionesVentanaQr(coordinator, _dbHelper, chequeo, permitirSegundoPlano: true);
            // Unless the cashier chose another method, the row is re-read and observation
            // restarts; AgregarChipQr reuses the existing chip.
            if (MostrarVentanaQr(qrOpciones, MpQrCobroSnapshot.From(estado, orden)) != MpQrCobroOutcome.OtherMethod)
            {
                // Volver a observarlo en esta sesión; se relee la fila por si cambió.
                PointCheckoutDbRow? fresca = await _dbHelper.GetPointCheckoutAsync(fila.OperationId);
                if (fresca != null) AsegurarObservadorQr(fresca);
            }
        }

        /// <summary>
        /// Releases the held stock and removes the chip for a QR payment that ended without
        /// payment.
        /// </summary>
        private async Task DescartarCobroQrAsync(PointCheckoutDbRow fila)
        {
            // Re-leer el estado antes de descartar: el cobro pudo haberse aprobado mientras el aviso
            // seguía visible.
            PointCheckoutState fresco = await PointIntegrationFactory.Coordinator.ResumeAsync(fila.OperationId);
            // A state that changed context or is no longer negative terminal aborts the discard
            // without touching stock.
            if (fresco.ContextChanged || !EsPointEstadoNegativoTerminal(fresco.Phase.ToString()))
            {
                Msg("El cobro con QR ya no está cerrado (puede haberse pagado). No se descartó "
                    + "nada: abrí el QR para ver el estado.", "QR de Mercado Pago", MessageBoxImage.Warning);
                return;
            }

            CloudCartStockState? retenido;
            // The retained stock is taken out under the lock, so an observer cannot dispose it at
            // the same time.
            lock (QrStockRetenido) { QrStockRetenido.Remove(fila.OperationId, out retenido); }
            PointSaleDraft? draft = DeserializarPointSaleDraft(fila.SaleDraftJson);
            // Retained stock is released directly. Without it, a sale that is not a remito
            // conversion releases its reservation by OriginId, or by OperationId when OriginId is
            // null; a remito conversion releases nothing here.
            if (retenido != null)
            {
                await retenido.ReleaseAsync(_dbHelper);
            }
            else if (draft != null && !draft.EsConversionRemito)
            {
                await _dbHelper.ReleaseVentaStockOperationAsync(fila.OriginId ?? fila.OperationId);
            }
            // The chip and snackbar follow whichever release path ran.
            QuitarChipQr(fila.OperationId);
            EnqueueSnackbar("Se descartó el cobro con QR y se liberó el stock reservado.");
        }

        // Arma el borrador de la venta que se persiste junto al cobro.
        private Ventas.PointSaleDraft ConstruirPointSaleDraft(
            string operationId,
            ConfirmarVenta dlg,
            bool esConversionRemito,
            long? remitoId,
            string metodoPago,
            decimal descuentoGlobal,
            string? ticketId,
            string? formatoElegido,
            decimal saldoAFavor,
            int? clienteVentaId,
            long cajaSesionId,
            int sucursalId,
            decimal impTotal,
            decimal impNeto,
            decimal impIva,
            decimal impExento,
            decimal impOtrosTributos,
            decimal impTotConc,
            IReadOnlyList<AlicIva> itemsIva,
            int? tipoDocDb,
            long? nroDocDb,
            string razonSocialDb,
            string condIvaDb,
            string domicilio,
            int tipoDocRec,
            long nroDocRec,
            string razonSocial,
            int condIvaRecCodigo)
        {
            // Captures a snapshot of the sale at the moment of the call: FechaVenta is local time,
            // SaleCurrency and SaleRate are read now, and VendedorId is null when no user is
            // logged in. FiscalEstado starts as NoIniciada only when an invoice will be issued.
            // Text settings for the issuer are trimmed, with null becoming empty. A
            // start-of-activity date equal to DateTime.MinValue becomes empty; any other date is
            // written as yyyy-MM-dd.
            return new Ventas.PointSaleDraft
            {
                OperationId = operationId,
                EsConversionRemito = esConversionRemito,
                RemitoId = remitoId,
                MetodoPago = metodoPago,
                Descuento = Conv(descuentoGlobal),
                TotalFinal = impTotal,

                NumeroInterno = ticketId,
                FormatoTicket = formatoElegido,
                MonedaId = SaleCurrency,
                MonedaCotizacion = SaleRate,
                MontoPagado = dlg.MontoPagado,
                Vuelto = dlg.Vuelto,
                SaldoFavor = saldoAFavor,
                ClienteId = clienteVentaId,
                CajaSesionId = cajaSesionId,
                SucursalId = sucursalId,
                VendedorId = App.CurrentUser?.Id,
                FechaVenta = DateTime.Now,
                ListaPrecioId = ObtenerListaPrecioCabeceraVenta(),
                EmitirFactura = dlg.EmitirFactura,
                TipoComprobanteAfip = dlg.TipoComprobanteAfipCodigo,
                PuntoVentaAfip = Settings.Default.PuntoVentaAfip,
                TipoDocDb = tipoDocDb,
                NroDocDb = nroDocDb,
                RazonSocialDb = razonSocialDb,
                CondIvaDb = condIvaDb,
                Domicilio = domicilio,
                TipoDocReceptorAfip = tipoDocRec,
                NroDocReceptorAfip = nroDocRec,
                RazonSocialReceptorAfip = razonSocial,
                CondIvaReceptorCodigo = condIvaRecCodigo,
                ImpTotal = impTotal,
                ImpNeto = impNeto,
                ImpIva = impIva,
                ImpExento = impExento,
                ImpOtrosTributos = impOtrosTributos,
                ImpTotConc = impTotConc,
                // Lista ItemsIva PROPIA del draft - una copia, nunca la referencia
                // del panel de la UI
                ItemsIva = itemsIva.Select(iva => new PointSaleDraftIva
                {
                    Codigo = iva.Id,
                    BaseImp = iva.BaseImp,
                    Importe = iva.Importe,
                }).ToList(),
                FiscalEstado = dlg.EmitirFactura ? "NoIniciada" : "NoAplica",
                EmisorRazonSocial = (Settings.Default.RazonSocialEmisor ?? string.Empty).Trim(),
                EmisorDomicilio = (Settings.Default.DomicilioComercial ?? string.Empty).Trim(),
                EmisorCondicionIva = IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor),
                EmisorBusinessName = (Settings.Default.BusinessName ?? string.Empty).Trim(),
                EmisorBusinessAddress = (Settings.Default.BusinessAddress ?? string.Empty).Trim(),
                // Numéricos → string (vacío si faltan).
                EmisorIngresosBrutos = Settings.Default.IngresosBrutos > 0 ? Settings.Default.IngresosBrutos.ToString() : string.Empty,
                EmisorProvincia = (Settings.Default.ProvinciaFacturacion ?? string.Empty).Trim(),
                EmisorCuit = Settings.Default.CuitEmisor > 0 ? Settings.Default.CuitEmisor.ToString() : string.Empty,
                EmisorInicioActividades = Settings.Default.FechaInicioActividades > DateTime.MinValue ? Settings.Default.FechaInicioActividades.ToString("yyyy-MM-dd") : string.Empty,
            };
        }

    }
}
