/*
 * Follows a pending Point terminal charge on a thread-pool task so the sale window stays free for
 * other sales. The retention and terminal-ownership handles stay open until the whole follow-up
 * ends. PointBackgroundRunner.ObserveAsync gets three callbacks: one waits for the coordinator and
 * mirrors the state to the database, one completes the sale registration, and one releases the
 * stock reservation after a confirmed negative result. It also gets two time spans and a progress
 * callback that updates the waiting window. The outcome either requeues the sale for resumption or
 * shows a snackbar, and failures are logged with a warning not to charge again. EnqueueSnackbar
 * replaces the visible message and uses a sequence counter so that only the latest request is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Ventas
    {
        /// <summary>Sigue en segundo plano un cobro Point pendiente: registra su resultado y libera o conserva la reserva.</summary>
        private void SeguirCobroPointEnSegundoPlano(
            PointCheckoutDbRow row,
            IDatabaseHelper database,
            PointCheckoutCoordinator coordinator,
            PointSaleDraft draft,
            UiReadContext identity,
            CloudCartStockState? originalStock,
            IDisposable retention,
            IDisposable terminalOwnership,
            PointEsperaWindow aviso,
            string amount,
            PointVentaPorRetomar? porRetomar)
        {
            // The task is discarded, so nothing observes its exceptions; every failure must be
            // caught inside. Because the body runs off the UI thread, all window access goes
            // through the Dispatcher.
            _ = Task.Run(async () =>
            {
                // These handles are disposed in reverse order only after the finally block has
                // closed the waiting window. Ownership of the terminal and of the reservation
                // therefore lasts until the window is gone.
                using (retention)
                using (terminalOwnership)
                using (CartDatabaseSession.Suppress())
                using (CartStockCheckoutScope.Suppress())
                {
                    try
                    {
                        try
                        {
                            // Only the release callback sets this, and only after the stock was
                            // actually released. It decides between requeueing the sale and
                            // showing the message.
                            bool liberada = false;
                            string message = await PointBackgroundRunner.ObserveAsync(
                                async () =>
                                {
                                    // The session is checked before and after the wait of up to 20
                                    // seconds. If it changed, the state is not mirrored into a
                                    // database that belongs to another session.
                                    if (!identity.IsCurrent)
                                        throw new InvalidOperationException("Cambió la sesión. El cobro Point quedó pendiente de registro en su contexto original.");
                                    var estado = await coordinator.WaitForCompletionAsync(row.OperationId, TimeSpan.FromSeconds(20), default);
                                    if (!identity.IsCurrent)
                                        throw new InvalidOperationException("Cambió la sesión. El cobro Point quedó pendiente de registro en su contexto original.");
                                    await EspejarPointEnDbAsync(row.OperationId, estado, database);
                                    return estado;
                                },
                                async () =>
                                {
                                    var (registrado, mensaje) = await CompletarRegistroPointPendienteAsync(
                                        row, database, coordinator,
                                        () => ValidarCajaPointAsync(database, draft, identity));
                                    // The original stock state is disposed only once the sale is
                                    // registered; otherwise its reservation is kept.
                                    if (registrado)
                                        originalStock?.Dispose();
                                    return mensaje;
                                },
                                async () =>
                                {
                                    // The release runs inside the financial gate keyed by this
                                    // operation id, not directly.
                                    await PointFinancialOperationGate.RunAsync<bool>(row.OperationId, async () =>
                                    {
                                        if (!identity.IsCurrent)
                                            throw new InvalidOperationException("Cambió la sesión del cobro Point.");
                                        var estado = await coordinator.ResumeAsync(row.OperationId, default);
                                        // Stock is released only if the resumed state has the same
                                        // context and a terminal negative phase. Any other outcome
                                        // throws, which keeps the reservation.
                                        if (estado.ContextChanged || !EsPointEstadoNegativoTerminal(estado.Phase.ToString()))
                                            throw new InvalidOperationException("El resultado de Point cambió. Se conservó la reserva para revisión.");
                                        await EspejarPointEnDbAsync(row.OperationId, estado, database);
                                        // If the captured stock state exists, it releases itself.
                                        // Otherwise the reservation is released by OriginId, or by
                                        // OperationId when OriginId is null. A remito conversion
                                        // releases nothing here.
                                        if (originalStock != null)
                                            await originalStock.ReleaseAsync(database, default);
                                        else if (!draft.EsConversionRemito)
                                            await database.ReleaseVentaStockOperationAsync(row.OriginId ?? row.OperationId, default);
                                        liberada = true;
                                        return true;
                                    });
                                },
                                TimeSpan.FromMinutes(30),
                                TimeSpan.FromSeconds(2),
                                state => Dispatcher.BeginInvoke(new Action(() =>
                                    aviso.Actualizar(
                                        amount,
                                        state.Phase == PointCheckoutPhase.Unknown
                                            ? "Esperando confirmación. El stock sigue reservado."
                                            : "Esperando el pago. Podés continuar con otra venta.",
                                        "Terminal: " + row.TerminalId))));

                            if (liberada && porRetomar != null)
                                await Dispatcher.InvokeAsync(() => EncolarVentaPointPorRetomar(porRetomar));
                            else
                                await Dispatcher.InvokeAsync(() => EnqueueSnackbar(message));
                        }
                        catch (Exception ex)
                        {
                            // This also catches the session-change exceptions, so the charge is
                            // logged as pending together with its operation id.
                            AppLog.Error("Ventas", "PointBackground", "El cobro se conserva pendiente para revisión.", ex, "PENDIENTE",
                                null, null, null, null,
                                MpDiagnostics.BuildExtra(row.Currency, ex,
                                    new Dictionary<string, string> { ["OperationId"] = row.OperationId }));
                            await Dispatcher.InvokeAsync(() =>
                                EnqueueSnackbar("Point quedó pendiente de registro. No vuelvas a cobrar. " + ex.GetBaseException().Message));
                        }
                    }
                    finally
                    {
                        // This runs on success and on failure, so the waiting window always
                        // closes.
                        await Dispatcher.InvokeAsync(new Action(aviso.CerrarAlFinalizar));
                    }
                }
            });
        }

        /// <summary>Muestra el mensaje en el snackbar, reemplazando el que esté visible.</summary>
        private void EnqueueSnackbar(string texto)
        {
            // Queued to the Dispatcher so that it can be called from background threads.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded) return;
                string mensaje = texto.Trim();
                // If the same text is already visible, the call is ignored and the hide timer is
                // not restarted.
                if (ShowSnackbar && string.Equals(SnackbarMessage, mensaje, StringComparison.Ordinal))
                    return;
                // Each call takes a new number. If calls 1 and 2 arrive close together, call 1's
                // deferred show sees 1 != 2 and returns, so only the second message appears.
                int sequence = ++_snackbarSequence;
                _snackbarHideTimer.Stop();
                // Showing a message also clears any receipt-generation indicator.
                EstaGenerandoComprobante = false;
                MensajeGeneracionComprobante = string.Empty;
                ShowSnackbar = false;
                SnackbarMessage = mensaje;
                // The snackbar is hidden here and reshown in a later Background-priority turn, so
                // setting it to false and then to true happen in separate dispatcher operations.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsLoaded || sequence != _snackbarSequence) return;
                    ShowSnackbar = true;
                    _snackbarHideTimer.Start();
                }), DispatcherPriority.Background);
            }));
        }
    }
}
