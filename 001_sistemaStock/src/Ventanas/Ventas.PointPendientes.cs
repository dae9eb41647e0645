/*
 * Recovers Point card-reader and QR checkouts that were left pending, and re-offers sales whose
 * payment ended without money. On entering sales, local draft rows are reconciled with the
 * coordinator and still-waiting QR sales are resumed in the background. A modal pending-operations
 * window opens only if other rows remain or the service reports pending items. That window gets a
 * merged list of database rows and journal entries, plus callbacks to resume registration, resolve
 * status and delete orphan drafts. Re-offering a sale rebuilds the cart after reserving stock,
 * then runs checkout with a prefill.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Marks the checkout in the local database, then acknowledges the sale to the coordinator.
        /// Each step has its own try/catch, so a database failure does not stop the
        /// acknowledgement, and neither failure reaches the caller; both are only logged. A null
        /// database or coordinator falls back to the form's helper or the factory coordinator.
        /// </summary>
        private async Task MarcarPointPersistidoSeguroAsync(
            string operationId,
            long ventaId,
            IDatabaseHelper? database = null,
            PointCheckoutCoordinator? coordinator = null)
        {
            try
            {
                await (database ?? _dbHelper).MarkPointCheckoutPersistedAsync(operationId, ventaId);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointPersistencia", "No se pudo marcar el cobro Point como registrado en la base local.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = operationId,
                        ["VentaId"] = ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Error"] = ex.Message
                    });
            }

            try
            {
                // The sale id is sent as an invariant-culture string, so 1234 becomes "1234" with
                // no group separator. The returned state is then mirrored into the same database
                // used in the first step.
                var estado = await (coordinator ?? PointIntegrationFactory.Coordinator)
                    .MarkPersistedAsync(operationId, ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                await EspejarPointEnDbAsync(operationId, estado, database);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointAck", "No se pudo confirmar al servicio de Point la venta asociada; se reintentará.", "REINTENTO",
                    extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = operationId,
                        ["Error"] = ex.GetBaseException().Message
                    });
            }
        }

        private async Task VerificarCobrosPointPendientesAsync()
        {
            // Once set, the check does not run again for this instance. If nothing was pending, or
            // an exception was logged, the flag stays false, so the check repeats the next time
            // Ventas is entered.
            if (_pointPendientesAvisadosEnEstaInstancia)
                return;

            try
            {
                var pendientes = await SincronizarPendientesPointAsync();
                // QR sale checkouts still in OrderCreated or ActionRequired are resumed through
                // AsegurarObservadorQr instead of being listed. Each resume failure is logged
                // separately, so one bad row does not stop the others.
                var qrEnEspera = pendientes.Where(EsCobroQrVentaEnEspera).ToList();
                foreach (var q in await MpQrCheckoutRules.WaitingQrStartedOnThisPcAsync(
                             qrEnEspera,
                             id => PointIntegrationFactory.Coordinator.GetStateAsync(id)))
                {
                    try { AsegurarObservadorQr(q); }
                    catch (Exception ex)
                    {
                        AppLog.Advertencia("Ventas", "QrReanudar", "No se pudo retomar la espera de un cobro QR pendiente.", "FALLA",
                            extra: new Dictionary<string, string> { ["OperationId"] = q.OperationId, ["Error"] = ex.Message });
                    }
                }
                // Waiting QR rows are removed from the list. If nothing else remains, the flag is
                // set and no window opens, without asking the service for its own pending items.
                if (qrEnEspera.Count > 0)
                {
                    pendientes = pendientes.Where(fila => !EsCobroQrVentaEnEspera(fila)).ToList();
                    if (pendientes.Count == 0)
                    {
                        _pointPendientesAvisadosEnEstaInstancia = true;
                        return;
                    }
                }

                // The service is queried only when the local list is empty, and a service error
                // counts as false. After the short-circuit, the condition on the next line is true
                // exactly when hayPuros is false.
                var hayPuros = pendientes.Count > 0 || await HayPendientesPointEnServicioAsync();
                if (pendientes.Count == 0 && !hayPuros)
                    return;

                _pointPendientesAvisadosEnEstaInstancia = true;
                MostrarPointPendientes();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointPendientes", "No se pudieron verificar los cobros Point pendientes al entrar a Ventas.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// `is ... or ...` binds tighter than `&amp;&amp;`, so the state test is one clause.
        /// Example: a QR-target row in ActionRequired that is not an account-payment operation
        /// gives true; the same row in Rejected gives false.
        /// </summary>
        internal static bool EsCobroQrVentaEnEspera(PointCheckoutDbRow fila)
            => MpQrCheckoutRules.IsQrTarget(fila.TerminalId)
               && !MpQrCheckoutRules.IsPagoCuentaOperation(fila.OperationId)
               && fila.Estado is "OrderCreated" or "ActionRequired";

        internal static async Task<IReadOnlyList<PointCheckoutDbRow>> ReadPendingPointCheckoutsAsync(IDatabaseHelper cartDatabase)
            => await CartDatabaseSession.Unwrap(cartDatabase).GetPointCheckoutsPendientesAsync();

        /// <summary>
        /// With no pending rows, returns at once without contacting the service. Otherwise,
        /// recovery runs under a 12-second cancellation token, each row's coordinator state is
        /// mirrored into the database, and the rows are read again. Rows settled during recovery
        /// therefore drop out of the result. A recovery failure is logged and the local rows are
        /// still processed.
        /// </summary>
        private async Task<IReadOnlyList<PointCheckoutDbRow>> SincronizarPendientesPointAsync()
        {
            var pendientes = await ReadPendingPointCheckoutsAsync(_dbHelper);
            if (pendientes.Count == 0) return pendientes;

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                await PointIntegrationFactory.Coordinator.RecoverPendingAsync(cts.Token);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointRecovery", "No se pudo reconciliar con el servicio los cobros Point pendientes; se conservan los datos locales.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.GetBaseException().Message
                    });
            }

            // Rows with no coordinator state are left as they are. A failure on one row is logged
            // and the loop moves on.
            foreach (var fila in pendientes)
            {
                try
                {
                    var estado = await PointIntegrationFactory.Coordinator.GetStateAsync(fila.OperationId);
                    if (estado is not null) await EspejarPointEnDbAsync(fila.OperationId, estado);
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Ventas", "PointPendienteEstado", "No se pudo leer el estado local de un cobro Point pendiente.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["OperationId"] = fila.OperationId,
                            ["Error"] = ex.Message
                        });
                }
            }

            return await ReadPendingPointCheckoutsAsync(_dbHelper);
        }

        /// <summary>
        /// Any error returns false, so an unreachable service never opens the pending window on its
        /// own.
        /// </summary>
        private static async Task<bool> HayPendientesPointEnServicioAsync()
        {
            try
            {
                var pendientes = await PointIntegrationFactory.Coordinator.GetPendingAsync();
                return pendientes.Count > 0;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointPendientesServicio", "No se pudieron leer los pendientes del servicio de Point.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.GetBaseException().Message
                    });
                return false;
            }
        }

        private void MostrarPointPendientes()
        {
            try
            {
                // The window receives callbacks into this control rather than data. Owner ties the
                // dialog to the hosting window, and ShowDialog blocks until it closes. A failure
                // while building or showing the window is logged, not rethrown.
                var window = new PointPendingWindow(
                    PointIntegrationFactory.BackendClient,
                    ReanudarRegistroPointAsync,
                    ObtenerPendientesLocalesPointAsync)
                {
                    Owner = Window.GetWindow(this),
                    QuitarBorrador = QuitarBorradorPointSinOrdenAsync,
                    ResolverOperacion = ResolverOperacionPointAsync
                };
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointPendientes", "No se pudo abrir la ventana de operaciones pendientes de Point.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.Message
                    });
            }
        }

        internal async Task<IReadOnlyList<Models.PointOrderDto>> ObtenerPendientesLocalesPointAsync()
        {
            return await ObtenerPendientesLocalesPointCoreAsync();
        }

        /// <summary>
        /// Returns null without calling CheckStatusAsync when the coordinator holds no state for
        /// the id. Otherwise it queries the status, mirrors it into the database and returns it.
        /// </summary>
        private async Task<Models.PointCheckoutState?> ResolverOperacionPointAsync(string operationId)
        {
            var coordinador = PointIntegrationFactory.Coordinator;
            if (await coordinador.GetStateAsync(operationId) is null) return null;
            var estado = await coordinador.CheckStatusAsync(operationId);
            await EspejarPointEnDbAsync(operationId, estado);
            return estado;
        }

        /// <summary>
        /// A draft is deleted only when neither the coordinator nor the backend knows the
        /// operation. If either returns something, the result is false and the database is
        /// untouched.
        /// </summary>
        private async Task<bool> QuitarBorradorPointSinOrdenAsync(string operationId)
        {
            if (await PointIntegrationFactory.Coordinator.GetStateAsync(operationId) is not null)
                return false;
            if (await PointIntegrationFactory.BackendClient.GetOrderAsync(operationId) is not null)
                return false;
            return await _dbHelper.DeletePointCheckoutSinOrdenAsync(operationId);
        }

        private async Task<IReadOnlyList<Models.PointOrderDto>> ObtenerPendientesLocalesPointCoreAsync()
        {
            IReadOnlyList<PointCheckoutDbRow> filas;
            try
            {
                // A failed read falls back to an empty list, so journal-only entries still reach
                // the window.
                filas = await ReadPendingPointCheckoutsAsync(_dbHelper);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointPendientesLocales", "No se pudo leer la base; se conservará la consulta del registro local de Point.", "REQUIERE_REVISION",
                    extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.GetBaseException().Message
                    });
                filas = Array.Empty<PointCheckoutDbRow>();
            }

            // Status holds the view mapping and LocalStatus keeps the raw database state.
            // OrderType is "qr" for QR targets and "point" otherwise.
            var pendientes = filas.Select(fila => new Models.PointOrderDto
            {
                OperationId = fila.OperationId,
                OrderId = fila.OrderId,
                PaymentId = fila.PaymentId,
                Status = MapearEstadoPointParaVista(fila.Estado),
                StatusDetail = fila.StatusDetail,
                Amount = fila.Amount,
                Currency = fila.Currency,
                TerminalId = fila.TerminalId,
                LocalStatus = fila.Estado,
                VentaId = fila.VentaId?.ToString(CultureInfo.InvariantCulture),
                OrderType = MpQrCheckoutRules.IsQrTarget(fila.TerminalId) ? "qr" : "point",
                PaymentNumber = fila.PaymentNumber
            }).ToList();
            // Journal entries and this machine's source fingerprint are merged in, so operations
            // with no database draft still appear.
            var journalStore = new PointJournalStore();
            var jornadas = await journalStore.ListAsync();
            string huella = PointIdentityProvider.ResolveSourceFingerprint();
            return FusionarPendientesPoint(pendientes, jornadas, huella);
        }

        /// <summary>
        /// Database rows win: a journal entry is added only when its OperationId is not already a
        /// key. For repeated journal ids, the first entry wins. ToDictionary throws if two database
        /// rows share an OperationId (ordinal comparison). Journal entries count only when not
        /// terminal or when acknowledgement is still pending. An entry flagged ContextChanged, or
        /// with a fingerprint different from this machine's, gets the revision text; any other gets
        /// the missing-draft text.
        /// </summary>
        internal static IReadOnlyList<Models.PointOrderDto> FusionarPendientesPoint(
            IEnumerable<Models.PointOrderDto> filas,
            IEnumerable<Models.PointCheckoutAttempt> journal,
            string fingerprint)
        {
            var pendientes = filas.ToDictionary(fila => fila.OperationId, StringComparer.Ordinal);
            foreach (var item in journal.Where(item => !item.IsTerminal || item.AckPending))
            {
                if (pendientes.ContainsKey(item.OperationId)) continue;
                bool requiereRevision = item.ContextChanged
                    || !string.Equals(item.SourceFingerprint, fingerprint, StringComparison.Ordinal);
                pendientes[item.OperationId] = new Models.PointOrderDto
                {
                    OperationId = item.OperationId,
                    OrderId = item.OrderId,
                    PaymentId = item.PaymentId,
                    Amount = item.Amount,
                    Currency = item.Currency,
                    TerminalId = item.TerminalId,
                    OrderType = MpQrCheckoutRules.IsQrTarget(item.TerminalId) ? "qr" : "point",
                    Status = "unknown",
                    LocalStatus = PointEstadoDesconocido,
                    StatusDetail = requiereRevision
                        ? "El origen de este registro requiere revisión. No se enviará otro cobro."
                        : "Falta el borrador en la base. Se conserva el registro local; no se enviará otro cobro.",
                    VentaId = item.VentaId
                };
            }
            return pendientes.Values.ToList();
        }

        /// <summary>
        /// The three approved or persisted states all map to "finished", and any state not listed
        /// maps to an empty string. Example: "OrderCreated" gives "processing".
        /// </summary>
        internal static string MapearEstadoPointParaVista(string estado)
            => estado switch
            {
                PointEstadoAprobado => "finished",
                PointEstadoAprobadoPendientePersistencia => "finished",
                PointEstadoRegistrado => "finished",
                "Rejected" => "failed",
                "Canceled" => "canceled",
                "Expired" => "expired",
                PointEstadoPreparado => "created",
                "OrderCreated" => "processing",
                "ActionRequired" => "action_required",
                _ => string.Empty
            };

        /// <summary>
        /// A blank id or a missing draft only shows a warning; no new charge is started.
        /// Account-payment operations complete through MpQrPagoCuentaCompletion, and all others
        /// through the gated path. On failure, the message is shown and then thrown as
        /// InvalidOperationException, so the calling window sees that the resume failed.
        /// </summary>
        private async Task ReanudarRegistroPointAsync(Models.PointOrderDto orden)
        {
            string operationId = (orden?.OperationId ?? string.Empty).Trim();
            if (operationId.Length == 0)
            {
                Msg("No se pudo identificar la operación de Point seleccionada.", "Mercado Pago Point", MessageBoxImage.Warning);
                return;
            }

            var fila = await _dbHelper.GetPointCheckoutAsync(operationId);
            if (fila == null)
            {
                Msg("No se encontró el borrador local de este cobro; no se enviará ningún cobro nuevo. Completá la venta manualmente solo si verificaste el pago en Mercado Pago.",
                    "Mercado Pago Point", MessageBoxImage.Warning);
                return;
            }

            bool registrado;
            string mensaje;
            if (MpQrCheckoutRules.IsPagoCuentaOperation(operationId))
            {
                (registrado, mensaje) = await MpQrPagoCuentaCompletion.CompleteAsync(
                    _dbHelper, PointIntegrationFactory.Coordinator, operationId);
            }
            else
            {
                (registrado, mensaje) = await CompletarRegistroPointPendienteAsync(fila);
            }
            if (!registrado)
            {
                Msg(mensaje, "Mercado Pago Point", MessageBoxImage.Warning);
                throw new InvalidOperationException(mensaje);
            }
            Msg(mensaje, "Mercado Pago Point", MessageBoxImage.Information);
        }

        /// <summary>
        /// Runs inside PointFinancialOperationGate keyed by OperationId. The row is re-read inside
        /// the gate, so the decision uses current data rather than the row passed in. validar runs
        /// before the core step and is also passed to it; if it throws, registration is aborted.
        /// </summary>
        private async Task<(bool Ok, string Mensaje)> CompletarRegistroPointPendienteAsync(
            PointCheckoutDbRow fila,
            IDatabaseHelper? database = null,
            PointCheckoutCoordinator? coordinator = null,
            Func<Task>? validar = null)
        {
            database ??= _dbHelper;
            coordinator ??= PointIntegrationFactory.Coordinator;
            return await PointFinancialOperationGate.RunAsync(fila.OperationId, async () =>
            {
                var actual = await database.GetPointCheckoutAsync(fila.OperationId);
                if (actual == null)
                    return (false, "No se encontró el borrador local del cobro Point. No vuelvas a cobrar: revisá Operaciones de Mercado Pago Point.");
                if (validar != null) await validar();
                return await CompletarRegistroPointPendienteCoreAsync(actual, database, coordinator, validar);
            });
        }

        private static async Task ValidarCajaPointAsync(IDatabaseHelper database, PointSaleDraft draft, UiReadContext identity)
        {
            // Identity is checked before and after the query because the awaited query leaves time
            // for the context to change.
            if (!identity.IsCurrent)
                throw new InvalidOperationException("Cambió el usuario, la sucursal o el contexto del cobro Point. El pago queda pendiente de registro.");
            var caja = (await database.QueryAsync<CajaSesion>(
                "SELECT Id, SucursalId, TerminalId, Estado FROM CajaSesiones WHERE Id = @Id",
                new { Id = draft.CajaSesionId })).SingleOrDefault();
            // Fails if the session is missing, closed, from another branch, or on a different
            // terminal. The terminal test applies only when the draft recorded a terminal id.
            // SingleOrDefault throws if two sessions share the id.
            if (!identity.IsCurrent || caja is null || !caja.EstaAbierta || caja.Id != draft.CajaSesionId ||
                caja.SucursalId != draft.SucursalId ||
                (!string.IsNullOrWhiteSpace(draft.CajaTerminalId) && caja.TerminalId != draft.CajaTerminalId))
                throw new InvalidOperationException("La caja original del cobro Point ya no está abierta en el mismo contexto. El pago sigue pendiente; no se registró en otra caja.");
        }

        /// <summary>
        /// Created on first access. The guard lambda re-evaluates cart count, gate and charge state
        /// each time it is called.
        /// </summary>
        private PointVentasPorRetomarFlujo VentasPointPorRetomar => _ventasPointPorRetomar ??= new PointVentasPorRetomarFlujo(
            () => PuedeOfrecerRetomarVenta(_carrito.Count, CheckoutGate.IsBusy, _cobroEnCurso),
            PreguntarRetomarVentaPoint,
            RetomarVentaPointAsync,
            EnqueueSnackbar);

        /// <summary>
        /// Example: (0, false, false) gives true; one article in the cart, (1, false, false), gives
        /// false.
        /// </summary>
        internal static bool PuedeOfrecerRetomarVenta(int articulosEnCarrito, bool carritoOcupado, bool cobroEnCurso)
            => articulosEnCarrito == 0 && !carritoOcupado && !cobroEnCurso;

        /// <summary>
        /// Stock is reserved with negative deltas per product, built from lines with a positive
        /// product id, positive quantity and no adjustment, rounded by PesoHelper.AjustarAPeso.
        /// Zero deltas are dropped. Only StockInsuficienteException returns false, leaving the cart
        /// untouched; other exceptions propagate. After a successful reservation, every item,
        /// adjustments included, is added as a snapshot.
        /// </summary>
        internal static async Task<bool> RestaurarCarritoParaRetomarAsync(
            PointVentaPorRetomar venta,
            ICollection<VentaItemViewModel> carrito,
            Func<IReadOnlyList<(int ProductoId, decimal Delta)>, Task> reservar)
        {
            var cambios = venta.Items
                .Where(vm => vm.VentaItemProductoId > 0 && !EsItemAjuste(vm) && vm.Cantidad > 0)
                .GroupBy(vm => vm.VentaItemProductoId)
                .Select(group => (ProductoId: group.Key, Delta: PesoHelper.AjustarAPeso(-group.Sum(vm => vm.Cantidad))))
                .Where(change => change.Delta != 0)
                .ToList();
            try
            {
                if (cambios.Count > 0) await reservar(cambios);
            }
            catch (StockInsuficienteException)
            {
                return false;
            }
            foreach (var item in venta.Items)
                carrito.Add(item.CreateCheckoutSnapshot());
            return true;
        }

        /// <summary>
        /// Uses the es-AR culture, so 1234.5 becomes "$ 1.234,50".
        /// </summary>
        private static string FormatearImportePoint(decimal importe)
            => "$ " + importe.ToString("N2", CultureInfo.GetCultureInfo("es-AR"));

        /// <summary>
        /// async void is used here, but OfrecerConRegistroAsync catches every exception, so none
        /// escapes the handler.
        /// </summary>
        private async void EncolarVentaPointPorRetomar(PointVentaPorRetomar venta)
            => await OfrecerConRegistroAsync(() => VentasPointPorRetomar.EncolarAsync(venta));

        /// <summary>
        /// Reads the field without creating the flow, so nothing happens if the flow was never
        /// built or nothing is queued. The offer is posted to the dispatcher and runs later on the
        /// UI thread.
        /// </summary>
        private void OfrecerVentasPointPorRetomarSiHay()
        {
            var flujo = _ventasPointPorRetomar;
            if (flujo is null || flujo.Pendientes <= 0) return;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                await OfrecerConRegistroAsync(flujo.OfrecerAsync);
            }));
        }

        /// <summary>
        /// Any failure is logged and reported with a snackbar asking the user to reload the
        /// articles.
        /// </summary>
        private async Task OfrecerConRegistroAsync(Func<Task> ofrecer)
        {
            try
            {
                await ofrecer();
            }
            catch (Exception ex)
            {
                AppLog.Error("Ventas", "PointRetomarVenta", "No se pudo retomar la venta del cobro Point sin pago.", ex, "FALLA");
                EnqueueSnackbar("No se pudo retomar la venta. Cargá los artículos de nuevo.");
            }
        }

        private bool PreguntarRetomarVentaPoint(PointVentaPorRetomar venta)
        {
            // Only option 0, "Retomar la venta", resumes the sale; any other returned value is
            // logged and treated as a discard.
            int opcion = CustomMessageBox.ShowStackedOptionsWithPrimaryIcon(
                "El cobro con Mercado Pago Point de " + FormatearImportePoint(venta.Importe) +
                " terminó sin pago (por ejemplo, saldo insuficiente o cancelado en el lector). " +
                "La venta no se registró y se liberó el stock.\n\n" +
                "¿Querés retomarla para cobrarla con otro medio?",
                "Mercado Pago Point", 240, "Retomar la venta", "Descartar");
            AppLog.Info("Ventas", "PointRetomarVenta",
                opcion == 0 ? "Se retoma una venta cuyo cobro Point terminó sin pago." : "Se descartó una venta cuyo cobro Point terminó sin pago.",
                opcion == 0 ? "RETOMADA" : "DESCARTADA",
                extra: new Dictionary<string, string> { ["OperationId"] = venta.OperationId });
            return opcion == 0;
        }

        private async Task<bool> RetomarVentaPointAsync(PointVentaPorRetomar venta)
        {
            bool restaurado;
            // The cart is changed only under a mutation obtained from CheckoutGate. If none is
            // available or the cart already has items, false is returned with nothing changed.
            using (var cartMutation = CheckoutGate.TryBeginMutation())
            {
                if (cartMutation is null || _carrito.Count > 0) return false;
                restaurado = await RestaurarCarritoParaRetomarAsync(
                    venta,
                    _carrito,
                    cambios => UpdateCartStocksAsync(cambios, fastLocalCartCommit: true));
                if (restaurado)
                {
                    // Client, discount and credit note are restored and the bound properties are
                    // notified while the mutation is still held.
                    _sharedClientePresupuesto = venta.Cliente;
                    _descuento = venta.Descuento;
                    _notaCreditoAplicada = venta.NotaCredito;
                    OnPropertyChanged(nameof(Descuento));
                    OnPropertyChanged(nameof(DescuentoText));
                    NotifyTotalChanged();
                    OnPropertyChanged(nameof(HayProductosEnCarrito));
                    RefreshVentasGrid();
                    App.RaiseStockLevelsChanged();
                }
            }
            // When stock ran short, a warning is shown and true is returned, the same value as
            // after checkout.
            if (!restaurado)
            {
                Msg("Ya no hay stock suficiente para retomar la venta. Cargá los artículos de nuevo.", "Mercado Pago Point", MessageBoxImage.Warning);
                return true;
            }
            // The prefill applies only to this checkout. It is cleared in finally, even if
            // CobrarVentaAsync throws.
            _prefillAplicarEnCobro = venta.Prefill;
            try
            {
                await CobrarVentaAsync();
            }
            finally
            {
                _prefillAplicarEnCobro = null;
            }
            return true;
        }

    }
}
