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
        /// Starts the background wait for a Point card-terminal payment and shows a non-modal
        /// progress window so the cashier can keep selling. The caller hands over ownership of
        /// `retention` and `terminalOwnership`. Both are released exactly once: inside the
        /// dispatcher block when the background task runs, or in the else branch at the end when
        /// `TryStart` refuses to start it.
        /// </summary>
        private void IniciarPointBackground(
            PointCheckoutDbRow row,
            PointSaleDraft draft,
            IDatabaseHelper database,
            IDisposable retention,
            IDisposable terminalOwnership,
            PointCheckoutCoordinator coordinator,
            UiReadContext identity,
            CloudCartStockState originalStock,
            Ventas.PointVentaPorRetomar? porRetomar = null)
        {
            // The window gets an owner so it stays above the sales window. `Show` is non-modal,
            // which keeps the cart usable while the payment is pending.
            var aviso = new PointEsperaWindow { Owner = Window.GetWindow(this) };
            var amount = "$ " + row.Amount.ToString("N2", CultureInfo.GetCultureInfo("es-AR"));
            aviso.Actualizar(amount, "Esperando el pago. Podés continuar con otra venta.",
                "Terminal: " + row.TerminalId);
            // Answering Yes, or closing the prompt, keeps waiting. Any other answer only closes
            // this window after a short pause. The handler never touches the coordinator or the
            // background task, so the payment wait itself keeps running.
            aviso.CancelarSolicitado += async (_, _) =>
            {
                var decision = WinMessageBox.Show(
                    "El cobro seguirá disponible para retomarlo más tarde.\nLa carga ya guardada no necesita repetirse.\n\n¿Seguir esperando el pago?",
                    "Pago pendiente",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);
                if (decision == MessageBoxResult.Yes) return;
                await Task.Delay(500);
                aviso.CerrarPorDecisionUsuario();
            };
            aviso.Show();

            // Starting is keyed by `OperationId`. A false return means no task was started for
            // this call, and the else branch then undoes the window and both ownership handles
            // itself.
            if (!PointBackgroundRunner.TryStart(row.OperationId, async () =>
            {
                // Entra desde fuera del UI thread pero pasa por la misma compuerta que la
                // sonda manual: el segundo llamador se queda fuera, sin un tercero.
                var outcome = await coordinator.AwaitVoluntaryAsync(row.OperationId)
                    .ConfigureAwait(false);
                // These defaults describe "nothing charged". When the phase is not `Captured`,
                // `ventaConfirmada` stays null and the dispatcher block falls through to the
                // not-detected or cancelled branches.
                bool cobrado = false;
                bool gmvOk = false;
                string? ventaConfirmada = null;
                string? aviso_error = null;
                // The gate collects what the sale commit produces: confirmed ticket, saved sale id
                // and fiscal ids. It is filled through the post-commit callback, so its values are
                // present only when `CompletePendingSaleAsync` reached that callback.
                var compuerta = new Ventas.PointPersistenceCheckpointGate();
                // Only a captured payment records the sale. Every other phase skips persistence
                // entirely.
                if (outcome.Phase == PointCheckoutPhase.Captured)
                    (cobrado, ventaConfirmada, gmvOk, aviso_error) = await RentaAppSyncService
                        .CompletePendingSaleAsync(
                            database,
                            row,
                            true,
                            false,
                            identity,
                            async (operationId, hash) =>
                            {
                                // Mismo barrera post-commit del camino sincrónico. Ninguna
                                // mutación de carga se comparte con el cobro visible.
                                compuerta.Release(draft);
                                // The callback has no async work of its own. The awaited completed
                                // task only satisfies the async delegate signature.
                                await Task.CompletedTask;
                            })
                        .ConfigureAwait(false);

                // Everything below touches UI state and the cart, so it runs on the dispatcher.
                // The ownership handles are released first, before the early return for a
                // continuing reading, so they are never held past this point.
                await Dispatcher.InvokeAsync(() =>
                {
                    retention.Dispose();
                    terminalOwnership.Dispose();
                    bool locallyRestored = false;
                    // A ticket number confirmed by the server replaces the locally drafted one,
                    // both in the draft and in the resumable record. The receipt, points and
                    // remito steps below therefore all use the server's number.
                    if (porRetomar != null && !string.IsNullOrWhiteSpace(compuerta.ConfirmedTicket))
                    {
                        draft.NumeroInterno = compuerta.ConfirmedTicket;
                        porRetomar.NumeroInterno = compuerta.ConfirmedTicket;
                        porRetomar.ConfirmadoPorServidor = true;
                    }
                    // Stock is reconciled only when a deferred sale is being resumed and the draft
                    // changed cart stock. A mutated snapshot is restored to its baseline;
                    // otherwise the code only checks that the active baseline still matches.
                    // Either result feeds `locallyRestored`.
                    if (porRetomar != null && draft.HasCartStateMutation && originalStock != null)
                    {
                        if (originalStock.HasSnapshotBeenMutated)
                            locallyRestored = RestoreRetainedCartStockBaseline(originalStock, porRetomar);
                        else
                            locallyRestored = ActiveRetainedCartStockHasCompatibleBaseline(originalStock, porRetomar);
                    }
                    // Si el mismo resultado deja otra lectura activa, el coordinador pidió
                    // seguir. No cerrar esa ventana de progreso ni mostrar un final parcial.
                    if (outcome.ReadingContinues)
                        return;
                    // Reached only when no further reading continues, so the window closes just
                    // once, on the final outcome.
                    aviso.CerrarAlFinalizar();

                    // A non-empty confirmed sale id is the only success signal here. `cobrado` and
                    // `gmvOk` refine the later steps, but they do not decide this branch.
                    if (!string.IsNullOrWhiteSpace(ventaConfirmada))
                    {
                        // The resumable record is marked charged before the follow-up steps, so a
                        // failure in points, stock or remito below does not leave it looking
                        // unpaid.
                        porRetomar?.MarcarCobradaYCerrada(locallyRestored);
                        // The receipt is queued before the points, stock and remito steps, so a
                        // failure in any of them never blocks the printed proof of a payment that
                        // was already captured.
                        QueuePointReceiptFromDraft(
                            draft,
                            compuerta.SavedSaleId,
                            (compuerta.ConfirmedAfipInternalId,
                             compuerta.ConfirmedAfipNumero ?? string.Empty,
                             compuerta.ConfirmedNumeroFiscal));

                        bool puntosOk = true;
                        bool puntosConsumidos = false;
                        // Sales on hold and sales without a customer skip points.
                        // `puntosConsumidos` stays false for them, which also skips the local
                        // preview and the resume mutation further down.
                        if (draft.MetodoPago != MetodoPago.EN_ESPERA && draft.ClienteId.HasValue)
                        {
                            try
                            {
                                // The ticket reference falls back to the confirmed sale id when
                                // the draft has no internal number.
                                var (_, pOk, adv) = RewardsCoordinator.Finalizar(
                                    database,
                                    draft.ClienteId.Value,
                                    draft.DiscountRedeem,
                                    draft.TotalFinal,
                                    draft.NumeroInterno ?? ventaConfirmada,
                                    draft.FechaVenta,
                                    draft.OperationId,
                                    finalizarRemito: true,
                                    minimoCanje: ReadTarjetaMinimoCanje());
                                puntosOk = pOk;
                                puntosConsumidos = true;
                                // Warnings from each step are appended with a single space, so
                                // several independent failures are all shown together at the end.
                                draft.WarningMensaje = string.IsNullOrWhiteSpace(draft.WarningMensaje)
                                    ? RewardsCoordinator.BuildFinalizationWarning(pOk, adv)
                                    : draft.WarningMensaje + " " + RewardsCoordinator.BuildFinalizationWarning(pOk, adv);
                            }
                            catch (Exception rewardEx)
                            {
                                // Points failure is logged and reported, but the sale stays
                                // recorded. `puntosConsumidos` stays false, so the preview and
                                // resume steps below are skipped.
                                LogError("Cobro Point confirmado/GMV actualizado, pero falló la finalización posterior de puntos/remito.",
                                    rewardEx, "ventas_point_post_venta");
                                puntosOk = false;
                                draft.WarningMensaje = "El cobro Point quedó registrado y el GMV del vendedor fue actualizado, pero falló la finalización posterior de puntos/remito. Revisá el historial de puntos del cliente.";
                            }
                        }

                        // The stock reservation is finalized with "MANUAL" as the authorization
                        // when the draft carries none. A failure only adds a warning.
                        if (draft.MetodoPago != MetodoPago.EN_ESPERA && draft.ReservationId.HasValue)
                        {
                            var (stockOk, stockError) = RewardsCoordinator.FinalizarReservaStockPointConfirmado(
                                database,
                                draft.ReservationId.Value,
                                draft.AutorizacionPuntosBalanza ?? "MANUAL",
                                draft.OperationId);
                            if (!stockOk)
                            {
                                draft.WarningMensaje = string.IsNullOrWhiteSpace(draft.WarningMensaje)
                                    ? $"El cobro Point quedó registrado, pero no se pudo confirmar la reserva de stock: {stockError}"
                                    : draft.WarningMensaje + " " +
                                      $"El cobro Point quedó registrado, pero no se pudo confirmar la reserva de stock: {stockError}";
                            }
                        }

                        // El remito es el comprobante efectivo de una cuenta corriente. Si Point confirmó
                        // el cobro total, debita el saldo y retira la pendiente antes de habilitar el ticket.
                        if (draft.RemitoId.HasValue
                            && draft.PagoPuntosReembolsar <= 0m
                            && draft.ClienteId.HasValue
                            && draft.MetodoPago != MetodoPago.EN_ESPERA)
                        {
                            // The current-account debit uses its own operation id, derived from
                            // the sale's operation id, so it is tracked apart from the sale
                            // itself.
                            var saldoCuentaCorrienteOperationId = RemitoCoordinator.FinalizarSaldoCuentaCorrienteOperationId(draft.OperationId);
                            try
                            {
                                // This blocks the UI thread until the remito update finishes. An
                                // exception is turned into a warning and logged; the recorded sale
                                // is never rolled back here.
                                database.FinalizarRemitoCuentaCorrienteAsync(
                                    draft.ClienteId.Value,
                                    draft.RemitoId.Value,
                                    draft.TotalFinal,
                                    draft.EmitirFactura ? "Factura" : "Ticket",
                                    draft.NumeroInterno ?? ventaConfirmada,
                                    MetodoPago.CUENTA_CORRIENTE,
                                    saldoCuentaCorrienteOperationId).GetAwaiter().GetResult();
                            }
                            catch (Exception remitoEx)
                            {
                                RemitoCoordinator.RegistrarExcepcionDurante(ventaConfirmada, "ventas_point_finalizar_remito", remitoEx);
                                var fallo = "El cobro Point quedó registrado, pero falló la conversión del remito/saldo de cuenta corriente: " + remitoEx.Message;
                                draft.WarningMensaje = string.IsNullOrWhiteSpace(draft.WarningMensaje)
                                    ? fallo
                                    : draft.WarningMensaje + " " + fallo;
                                LogError("Cobro Point confirmado, pero falló la conversión del remito/saldo de cuenta corriente.", remitoEx, "ventas_point_finalizar_remito");
                            }
                        }

                        // Cliente y Venta siempre quedan en el payload y en OperationUi.
                        // Así, este flujo no depende de una lectura nueva del carrito visible.
                        //
                        // Primero queda el punto de checkpoint puro. Si aborta, la retención
                        // cloud termina siendo confirmada por el motor y nunca queda un marcador
                        // cliente de pendiente de aceptar.
                        compuerta.Throw(Ventas.PointPersistenceCheckpoint.FixPreviewLocal);

                        if (puntosConsumidos)
                        {
                            compuerta.Pass(Ventas.PointPersistenceCheckpoint
                                .FixPreviewLocal);
                            // The checkpoint is passed once before and once after the preview,
                            // bracketing the local commit preview. It runs only when points were
                            // consumed.
                            CompletePointLocalCommitPreview(
                                draft,
                                ventaConfirmada,
                                compuerta.SavedSaleId,
                                cobrado,
                                draft.DiscountRedeem);
                            compuerta.Pass(Ventas.PointPersistenceCheckpoint
                                .FixPreviewLocal);
                        }

                        // El marcador íntimo es la única autoridad para fallar cerrado si este
                        // mismo momento se interrumpe entre asentado y aceptado.
                        compuerta.Throw(Ventas.PointPersistenceCheckpoint.BeforeResumeRecord);
                        // En diferida el íntimo espera aceptado y el global espera confirmado:
                        // sin ambos permisos no queda parado un cobro ya asentado.
                        var habilitaMutacionContinuar = puntosConsumidos
                            && (compuerta.Pass(Ventas.PointPersistenceCheckpoint.BeforeResumeRecord), true).Item2;
                        if (habilitaMutacionContinuar)
                        {
                            if (porRetomar != null)
                            {
                                // The GMV is added only when `ShouldPointDiferidoMutateGmv` allows
                                // it for this charge and GMV state, and only while a cash-register
                                // session is open.
                                bool agregarAGmv = ShouldPointDiferidoMutateGmv(cobrado, gmvOk);
                                // The deferred entry is removed from the in-memory list before
                                // persistence, so the visible count drops even if the writes below
                                // fail.
                                AppState.DiferidosPendientes.Eliminar(porRetomar);
                                var gestion = CapturarGestionOpenParaOperacion();
                                if (gestion.GestionOpenId.HasValue && agregarAGmv)
                                {
                                    try
                                    {
                                        // A failure here only warns. The payment and sale stay
                                        // recorded, and the cashier is pointed to reconcile the
                                        // open register.
                                        DatabaseAgent.ActualizarVentasYGmvVendedor(
                                            database,
                                            gestion.GestionOpenId.Value,
                                            draft.TotalFinal,
                                            draft.VendedorId,
                                            database.GetNombreVendedor(draft.VendedorId),
                                            gestion.GestionUsuarioId,
                                            gestion.GestionUsuarioNombre,
                                            gestion.GestionCajaNumero);
                                        InvalidarCacheCaja();
                                        GestionTurnosPage.NotificarTurnoActualizado();
                                    }
                                    catch (Exception gmvEx)
                                    {
                                        LogError("No se pudieron asociar el GMV del cobro Point diferido a la caja open.", gmvEx, "ventas_point_diferido_gmv");
                                        draft.WarningMensaje = string.IsNullOrWhiteSpace(draft.WarningMensaje)
                                            ? "El cobro se registró, pero la caja open no pudo actualizarse: " + gmvEx.Message
                                            : draft.WarningMensaje + " La caja open no pudo actualizarse: " + gmvEx.Message;
                                    }
                                }

                                // The data access comes from the provider first. The current
                                // database is used as a fallback only when local deliveries are
                                // pending.
                                var diferidosDao = DatabaseProvider.Instance as IVentasDiferidosDataAccess;
                                if (habilitaMutacionContinuar
                                    && diferidosDao == null
                                    && porRetomar.GetEntregasLocales(false).Count > 0)
                                {
                                    diferidosDao = AppState.CurrentDatabase as IVentasDiferidosDataAccess;
                                }
                                // Without a data access that can persist deferred state, the
                                // original load can no longer be restored. The flag is cleared,
                                // and the cart-mutation marker follows whatever was actually
                                // restored locally.
                                if (habilitaMutacionContinuar
                                    && diferidosDao == null
                                    && porRetomar.RestaurarCargaOriginal)
                                {
                                    porRetomar.RestaurarCargaOriginal = false;
                                    draft.HasCartStateMutation = locallyRestored;
                                }
                                // The payload is built after the flag changes above, so it
                                // reflects the final restore decision.
                                var payload = porRetomar.ToResumePayload(stockOriginalRestaurado: locallyRestored);
                                if (habilitaMutacionContinuar)
                                {
                                    // Crash-safe: si el app muere entre estas dos escrituras,
                                    // o no quedó nada o el diferido completo ya fue confirmado.
                                    if (diferidosDao != null)
                                        diferidosDao.PersistirPendienteEntregaLocal(porRetomar.TicketRef, porRetomar.ClienteId, payload);
                                    // The pending-delivery write comes before the charged mark, in
                                    // that order. Nothing is written at all when no data access
                                    // was found.
                                    diferidosDao?.MarcarDiferidoCobrado(porRetomar.TicketRef, porRetomar.ClienteId, payload);
                                }
                            }

                            // Per-operation state and the suspended-customer marker are cleared
                            // for both new and resumed sales, once the resume mutation was
                            // allowed.
                            DatabaseProvider.ClearState(draft.OperationId);
                            AppState.ClienteEnVentaSuspendida = null;
                            AppState.DatosModificadosUsuario = true;
                            ViewModelLink.UpdateDiferidosCount();
                            PreviewOverlay.Close();
                        }

                        // The success snackbar requires both a clean completion and successful
                        // points. Anything else becomes a partial-result warning instead, which is
                        // shown together with the earlier warnings.
                        if (string.IsNullOrWhiteSpace(aviso_error) && puntosOk)
                        {
                            string msjFinal = draft.IsPointPending ? "¡Cobro Point completado!" : "¡Cobro Point confirmado!";
                            EnqueueSnackbar($"{msjFinal} Ticket: {draft.NumeroInterno}");
                        }
                        else
                        {
                            string parcial = "La venta quedó registrada, pero no se pudo completar asociarla a la caja. Revisá Gestionar Caja / Arqueos.";
                            draft.WarningMensaje = string.IsNullOrWhiteSpace(draft.WarningMensaje)
                                ? parcial
                                : draft.WarningMensaje + " " + parcial;
                        }

                        if (!string.IsNullOrWhiteSpace(draft.WarningMensaje))
                            SetWarning(draft.WarningMensaje);
                    }
                    else if (outcome.Phase == PointCheckoutPhase.NotDetected
                        || outcome.Phase == PointCheckoutPhase.FinalNotCaptured)
                    {
                        // The resumable copy is kept so the charge can be retried, rerouted or
                        // voided. The grid is refreshed only if local stock was actually restored.
                        porRetomar?.ConservarRespaldoDesdeCarga(locallyRestored);
                        if (locallyRestored)
                            RefreshDataGridAfterLocalStockCancellation();
                        ShowImportantInfo("Pago Point",
                            $"No se detectó el pago Point.\nEl cobro sigue activo hasta {draft.NumeroInterno}, con {draft.ItemsCount} ítem(s) y total {draft.TotalFinal.ToString("$ #,0.00", CultureInfo.GetCultureInfo("es-AR"))}.\n" +
                            (porRetomar != null
                                ? "Podés reintentar el cobro Point, cambiar el medio de pago, retomarlo desde Diferidos/En espera o anularlo."
                                : "Podés reintentar el cobro Point o acomodar el carrito antes del checkout."));
                    }
                    else
                    {
                        // Cancelled on the terminal, or any other non-captured phase. The charge
                        // is kept resumable and only a snackbar is shown.
                        porRetomar?.ConservarRespaldoDesdeCarga(locallyRestored);
                        string mensajeNoCobrado = outcome.Phase == PointCheckoutPhase.EquipmentCancelled
                            ? "Operación cancelada en el equipo Point."
                            : "El cobro quedó tan activo como antes en el monitoreo de ventas. Podés repintar la venta o preparar la reserva de stock antes de reintentar Point.";
                        EnqueueSnackbar(mensajeNoCobrado);
                    }

                    // The sales monitor is refreshed on every outcome path except a continuing
                    // reading.
                    ActualizarPointMonitorVentas();
                });
            }))
            {
                // Reached when the background task was not started. The window is closed and the
                // handed-over ownership is released here, because nothing else will do it.
                aviso.CerrarAlFinalizar();
                retention.Dispose();
                terminalOwnership.Dispose();
            }
        }

        /// <summary>
        /// Queues receipt PDF generation for a confirmed Point sale. It does nothing when the draft
        /// has no receipt. An invoice is queued only once the tax-authority internal id exists;
        /// otherwise the cashier is told to finish it from the history screen.
        /// </summary>
        private void QueuePointReceiptFromDraft(PointSaleDraft draft, long ventaId, (long? afipInternalId, string afipNumeroDoc, long? numeroFiscal) fiscal)
        {
            if (draft.Receipt == null) return;
            if (draft.EmitirFactura && !fiscal.afipInternalId.HasValue)
            {
                // `BeginInvoke` is used because this method can be called off the UI thread.
                Dispatcher.BeginInvoke(() =>
                {
                    EnqueueSnackbar("La venta Point quedó registrada. La factura sigue pendiente de revisión; la impresión fiscal debe completarse desde Historial.");
                });
                return;
            }

            var destino = sistemaStock.Helpers.FileHelpers.ResolveDestinoPdf(draft.EmitirFactura);
            if (!destino.Success || string.IsNullOrWhiteSpace(destino.Path))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    EnqueueSnackbar("La venta Point quedó registrada, pero no se pudo preparar el comprobante. Regeneralo desde Historial.");
                });
                return;
            }

            // This `with` expression makes a copy of the receipt carrying the final ticket number,
            // which may have been replaced by the server-confirmed one.
            var receipt = draft.Receipt with { NumeroInterno = draft.NumeroInterno };
            // "58" and "80" select the narrow ticket formats. Any other value, including null,
            // produces A4.
            var formato = draft.FormatoTicket switch
            {
                "58" => PdfHelper.TicketFormato.T58,
                "80" => PdfHelper.TicketFormato.T80,
                _ => PdfHelper.TicketFormato.A4
            };
            // The file name comes from the ticket number. For example, ticket 123 becomes
            // "ticket-123.pdf" in the destination folder.
            var pathPdf = Path.Combine(destino.Path, $"ticket-{draft.NumeroInterno}.pdf");

            if (draft.EmitirFactura)
            {
                // The document field is read as a yyyyMMdd date, so "20240105" becomes Jan 5. Any
                // other content leaves the invoice date null.
                DateTime? fechaAfip = DateTime.TryParseExact(fiscal.afipNumeroDoc, "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedFecha)
                    ? parsedFecha
                    : null;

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
        /// Builds the tax-invoice request from the draft alone. The zero and null arguments are
        /// left for the issuing step to fill in.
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
        /// Records the Point sale from the draft and returns the new sale id. A draft converted
        /// from a remito uses the fiscal-data insert tied to that remito; every other draft uses
        /// the plain item insert.
        /// </summary>
        private async Task<long> InsertarVentaPointDesdeBorradorAsync(
            IDatabaseHelper database,
            string operationId,
            PointSaleDraft borrador,
            (long? afipInternalId, string afipNumeroDoc, long? numeroFiscal) fiscal,
            string draftHashEconomico)
        {
            // The credit-note scope covers the whole insert and is disposed when the method
            // returns, on both branches.
            using var notaCredito = SaleCreditNoteScope.Begin(borrador.NotaCreditoId);
            // Fiscal number, ids, net and VAT are stored only when the tax authority returned an
            // id or a fiscal number. Otherwise those columns stay null even for an invoice.
            bool comprobanteGenerado = fiscal.afipInternalId.HasValue || fiscal.numeroFiscal.HasValue;
            // The database may finalize a different ticket number. This callback writes it back
            // into the draft, and blank values are ignored.
            Action<string> reconciliarTicket = nuevoTicket =>
            {
                if (!string.IsNullOrWhiteSpace(nuevoTicket))
                    borrador.NumeroInterno = nuevoTicket;
            };

            // Only a conversion with a positive remito id takes this branch. A null or zero id
            // falls through to the plain insert.
            if (borrador.EsConversionRemito && borrador.RemitoId is > 0)
            {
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
        /// example, 21 → 5, 10.5 → 4, 27 → 6, 5 → 8, 2.5 → 9. Any unmatched rate returns 0, the
        /// same code as 0%.
        /// </summary>
        private static int MapearAlicuotaPorcentajeACodigoAfip(decimal alicuotaPct)
        {
            if (Math.Abs(alicuotaPct - 21m) < 0.01m) return 5;
            if (Math.Abs(alicuotaPct - 10.5m) < 0.01m) return 4;
            if (Math.Abs(alicuotaPct - 27m) < 0.01m) return 6;
            if (Math.Abs(alicuotaPct - 5m) < 0.01m) return 8;
            if (Math.Abs(alicuotaPct - 2.5m) < 0.01m) return 9;
            if (Math.Abs(alicuotaPct - 0m) < 0.01m) return 0;
            return 0;
        }

        public string DescuentoText
        {
            get
            {
                // A zero discount shows as empty text rather than "$ 0".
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
        /// Conversion is active either for a remito being converted here or for the shared cart
        /// flag.
        /// </summary>
        private bool ConversionRemitoDirectaActiva
            => _remitoEnConversion != null || _sharedCarritoConversionRemito;

        /// <summary>
        /// Quotes and direct remito conversions do not reserve stock.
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
        /// Returns true when a cart change must be refused. An active checkout refuses silently;
        /// only a conversion shows the message, and only when asked.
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
        /// Every property and command that depends on the conversion lock is refreshed together, so
        /// buttons re-evaluate immediately.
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
        /// Charging needs items, no checkout in progress, and no sale or conversion whose result is
        /// still uncertain.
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
                // Conversion overrides the quote and remito modes, because a remito being
                // converted is charged as a sale.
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
                var tipo = ModoPresupuestoActivo ? "Presupuesto" : ModoRemitoActivo ? "Remito" : "Venta";
                // The "on hold" title appears only while the visible cart is empty.
                return HayVentaEnEspera && !HayProductosEnCarrito ? $"{tipo} en espera" : $"{tipo} actual";
            }
        }
        public sistemaStock.Models.ListaPrecio? ListaPrecioSeleccionada
        {
            get => _listaPrecioSeleccionada;
            set
            {
                // Null and re-selecting the same list id are ignored.
                if (value == null || _listaPrecioSeleccionada?.Id == value.Id)
                    return;

                // During conversion, only the list-loading path may change the selection, so the
                // prices of a remito being converted stay fixed.
                if (ConversionRemitoDirectaActiva && !_cargandoListasPrecios)
                    return;

                _listaPrecioSeleccionada = value;
                OnPropertyChanged(nameof(ListaPrecioSeleccionada));
                OnPropertyChanged(nameof(ListaPrecioSeleccionadaId));

                // While lists are loading, the selection is stored without repricing.
                if (_cargandoListasPrecios)
                    return;

                ActualizarHeaderPrecioVenta();

                // The re-entry guard stops applying to all items from triggering itself again.
                if (AplicarListaPrecioATodos && !_aplicandoListaPrecioATodos)
                    AplicarListaPrecioSeleccionadaATodos(_listaPrecioSeleccionada!.Id);
            }
        }

        /// <summary>
        /// Falls back to list id 1 when nothing is selected.
        /// </summary>
        public int ListaPrecioSeleccionadaId => _listaPrecioSeleccionada?.Id ?? 1;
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

        public bool HasPendingIngresoMultipleOpen => _abrirIngresoMultipleCts != null;

        public bool AplicarListaPrecioATodos
        {
            get => _aplicarListaPrecioATodos;
            set
            {
                if (_aplicarListaPrecioATodos == value)
                    return;

                // Same conversion lock as the list selection. Turning the option on reprices every
                // item at once.
                if (ConversionRemitoDirectaActiva && !_cargandoListasPrecios)
                    return;

                _aplicarListaPrecioATodos = value;
                OnPropertyChanged(nameof(AplicarListaPrecioATodos));

                if (value && !_cargandoListasPrecios && !_aplicandoListaPrecioATodos)
                    AplicarListaPrecioSeleccionadaATodos(ListaPrecioSeleccionadaId);

            }
        }
        #endregion
        #region Run
        /// <summary>
        /// Scans add at least 1 unit, even when the multiplier is 0 or negative.
        /// </summary>
        private decimal CantidadEscaneoPorDefecto
            => Math.Max(1m, _cantidadEscaneoMultiplicador);

        public bool MostrarIndicadorCantidadEscaneo
            => _cantidadEscaneoMultiplicador > 1;

        public string IndicadorCantidadEscaneoTexto
            => ScanQuantityShortcut.TextoIndicador(_cantidadEscaneoMultiplicador);
        #endregion
        #region Public Methods
        public bool ModoVentasActivo => !ModoPresupuestoActivo && !ModoRemitoActivo;

        // Orden canónico de los modos de carga. Recorre desde el siguiente al actual y
        // sólo entran los modos extra que estén habilitados.
        internal static EntryMode NextEntryMode(EntryMode current, bool budgetAllowed, bool deliveryAllowed)
        {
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

            return EntryMode.Sale;
        }

        public bool ModoRemitoActivo
        {
            get => _sharedCarritoModoRemito;
            private set
            {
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
                if (_autoBalanzaEstadoTexto == value) return;
                _autoBalanzaEstadoTexto = value;
                OnPropertyChanged(nameof(AutoBalanzaEstadoTexto));
            }
        }
        #endregion
        #region Ajustes Precios
        /// <summary>
        /// Converts to the sale currency at `SaleRate`, rounded to 2 decimals.
        /// </summary>
        private decimal Conv(decimal v) => CurrencyHelper.ConvertAmount(v, SaleCurrency, SaleRate, 2);

        public ICommand ChangeCurrencyCommand { get; }
        public ICommand EditarPrecioCommand { get; }
        public string SaleCurrency { get; private set; }   // "ARS" (base) | "USD" | "EUR" | "BRL"
        public decimal SaleRate { get; private set; }   // ARS por 1 unidad de SaleCurrency
        #endregion
    }
}
