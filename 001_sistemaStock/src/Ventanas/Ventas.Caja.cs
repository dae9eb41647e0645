/*
 * Implements the cash-register side of the sales screen: a permission-checked cash report, finding
 * or opening the cash session a sale is charged against, and opening the cash control window. It
 * also holds helpers that merge and round report totals, the grid click handler, message routing
 * and property-change notifications. These methods share App.CurrentUser, the current branch and
 * terminal from SucursalContextHelper, and the _dbHelper and _permissionService instances. Every
 * session lookup goes through ObtenerCajaSesionActivaUsuarioActualAsync, so a session from a
 * different branch is discarded at each step, including right after one is opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using sistemaStock.Models;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        #region Métodos de Funcionalidad (Reporte, Caja, AFIP, Listas)

        /// <summary>
        /// Runs the whole report flow: permission check, seller list for administrators, period
        /// selector, report query, rounding, then the modal report window. Returns without querying
        /// when permission is missing or the selector is not confirmed.
        /// </summary>
        private async Task MostrarReporteCajaAsync(object parameter)
        {
            if (!await _permissionService.HasPermissionAsync("Ventas.ControlCaja.VerInforme"))
            {
                Msg("No tenés permiso para generar reporte de caja.", "Acceso Denegado", MessageBoxImage.Warning);
                return;
            }

            var owner = Window.GetWindow(this);

            // Obtener lista de vendedores si hay usuario admin
            IEnumerable<User>? vendedores = null;
            // Only administrators get a seller list. Everyone else passes null, and so does an
            // administrator whose user load fails, so the selector gets no choices rather than the
            // report aborting.
            if (string.Equals(App.CurrentUser?.Role, "Administrador", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The list is every user with role "Empleado" plus the current administrator,
                    // who would otherwise be missing because the filter only keeps employees.
                    var usuarios = (await _dbHelper.GetAllUsersAsync()).Where(u => string.Equals(u.Role, "Empleado", StringComparison.OrdinalIgnoreCase)).ToList();
                    // Agregar el usuario actual (admin)
                    if (App.CurrentUser != null)
                        usuarios.Add(App.CurrentUser);
                    vendedores = usuarios;
                }
                catch (Exception)
                {
                    vendedores = null;
                }
            }

            var selector = new SeleccionarPeriodoWindow(vendedores, App.CurrentUser)
            {
                Owner = owner
            };

            // ShowDialog returns a nullable bool, so both cancelling and closing the window (false
            // or null) end the flow here.
            if (selector.ShowDialog() != true)
            {
                return;
            }

            var desde = selector.FechaDesde;
            var hasta = selector.FechaHasta;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var vendedorId = selector.VendedorIdSeleccionado;
                // Si no hay vendedor seleccionado, usar el nombre del usuario actual (o el vendedorSeleccionado del selector)
                var usuarioFiltro = selector.VendedorNombreSeleccionado;
                if (string.IsNullOrWhiteSpace(usuarioFiltro))
                    usuarioFiltro = vendedorId.HasValue ? usuarioFiltro : (App.CurrentUser?.Username ?? "Todos");

                var dto = await _dbHelper.GetReporteCajaAsync(
                    desde,
                    hasta,
                    vendedorId,
                    sucursalId: SucursalContextHelper.GetCurrentSucursalId());

                // Actualizar el UsuarioFiltro en el DTO para que se refleje en el reporte
                dto.UsuarioFiltro = usuarioFiltro;
                // Rounds every total in place to two decimals before display, so the report window
                // gets values already rounded.
                HarmonizeReporteCajaTotales(dto);

                // The wait cursor is cleared before the modal report opens; otherwise it would
                // stay on screen for as long as the report window is shown.
                Mouse.OverrideCursor = null;

                var reporteWindow = new ReporteCajaWindow(dto)
                {
                    Owner = owner
                };
                reporteWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                // Uses the Information icon, so Msg shows this error as a snackbar rather than a
                // modal box.
                Msg($"Error al generar el reporte de caja: {ex.Message}", "Ventas", MessageBoxImage.Information);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Rounds half away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where the
        /// default banker's rounding would give 2.34 and -2.34.
        /// </summary>
        private static decimal RoundCurrency(decimal value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Returns the open session for the current branch and terminal, or null. The database
        /// lookup may return a session opened by another user on the same terminal; that one is
        /// accepted and only logged.
        /// </summary>
        private async Task<CajaSesion?> ObtenerCajaSesionActivaUsuarioActualAsync()
        {
            // The pattern is true both when there is no current user and when the id is zero or
            // negative, so the dereference on the next line only runs for a real positive id.
            if (App.CurrentUser?.Id is not > 0)
            {
                return null;
            }

            var usuarioId = App.CurrentUser.Id;
            var sucursalId = SucursalContextHelper.GetCurrentSucursalId();
            var terminalId = SucursalContextHelper.GetCurrentTerminalId();
            var sesionActiva = await _dbHelper.GetCajaSesionActivaAsync(usuarioId, sucursalId, terminalId);
            // A session shared with another user is still returned. The log entry records both
            // user ids so a sale can be traced to whoever opened the till.
            if (sesionActiva != null && sesionActiva.UsuarioId != usuarioId)
            {
                Helpers.AppLog.Info(
                    "Caja",
                    "VentasUsaCajaCompartidaUsuarioDistinto",
                    "La venta usara una caja abierta por otro usuario en la misma sucursal y terminal.",
                    "OK",
                    entidad: "CajaSesion",
                    entidadId: sesionActiva.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["UsuarioActualId"] = usuarioId.ToString(CultureInfo.InvariantCulture),
                        ["UsuarioActual"] = App.CurrentUser?.Username,
                        ["SesionUsuarioId"] = sesionActiva.UsuarioId.ToString(CultureInfo.InvariantCulture),
                        ["SesionUsuario"] = sesionActiva.UsuarioNombre,
                        ["SucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["TerminalId"] = terminalId
                    });
            }

            // A session whose branch differs from the current one is discarded even if it was just
            // logged above as shared, so callers see the same null as if no session existed.
            if (sesionActiva != null && sesionActiva.SucursalId != sucursalId)
            {
                Helpers.AppLog.Advertencia(
                    "Caja",
                    "CajaSesionContextMismatch",
                    "Se ignora una sesion de caja porque no coincide con la sucursal efectiva de Ventas.",
                    resultado: "IGNORADO",
                    entidad: "CajaSesion",
                    entidadId: sesionActiva.Id.ToString(CultureInfo.InvariantCulture),
                    extra: new Dictionary<string, string>
                    {
                        ["SesionSucursalId"] = sesionActiva.SucursalId.ToString(CultureInfo.InvariantCulture),
                        ["CurrentSucursalId"] = sucursalId.ToString(CultureInfo.InvariantCulture),
                        ["CurrentSucursalName"] = SucursalContextHelper.GetCurrentSucursalNombre(),
                        ["CatalogMode"] = SucursalContextHelper.GetCurrentCatalogMode(),
                        ["TerminalId"] = terminalId
                    });
                return null;
            }

            return sesionActiva;
        }

        /// <summary>
        /// Gets a session to charge a sale against, or null if the user cancels or opening is
        /// blocked. In order: reuse an open one, ask for an opening amount, open it, then read it
        /// back. Callers should treat null as "do not charge".
        /// </summary>
        private async Task<CajaSesion?> AsegurarCajaActivaParaCobroAsync()
        {
            var swTotal = Stopwatch.StartNew();
            var swSesionExistente = Stopwatch.StartNew();
            var sesionExistente = await ObtenerCajaSesionActivaUsuarioActualAsync();
            swSesionExistente.Stop();
            if (sesionExistente != null)
            {
                swTotal.Stop();
                return sesionExistente;
            }

            var owner = Window.GetWindow(this);
            // The quick dialog only asks for an opening amount. Anything other than Confirm,
            // including closing the window, returns null without touching the database.
            var dialog = CajaSesionRapidaWindow.CreateForOpening();
            if (owner != null)
            {
                dialog.Owner = owner;
            }

            dialog.ShowDialog();

            if (dialog.SelectedAction != CajaSesionRapidaAction.Confirm)
            {
                swTotal.Stop();
                return null;
            }

            var montoApertura = dialog.MontoIngresado;

            try
            {
                // The opening amount is used for both MontoApertura and MontoEsperadoCierre
                // because nothing has been collected yet. With no current user the id falls back
                // to 0 and the name to "N/A".
                var nuevaSesion = new CajaSesion
                {
                    UsuarioId = App.CurrentUser?.Id ?? 0,
                    UsuarioNombre = App.CurrentUser?.Username ?? "N/A",
                    SucursalId = SucursalContextHelper.GetCurrentSucursalId(),
                    TerminalId = SucursalContextHelper.GetCurrentTerminalId(),
                    FechaApertura = DateTime.Now,
                    MontoApertura = montoApertura,
                    MontoEsperadoCierre = montoApertura,
                    Estado = "Abierta",
                    ObservacionApertura = "Apertura desde cobro de venta"
                };

                var swAbrirSesion = Stopwatch.StartNew();
                await _dbHelper.AbrirCajaSesionAsync(nuevaSesion);
                swAbrirSesion.Stop();

                Helpers.AppLog.Info(
                    "Ventas",
                    "AperturaCajaRapida",
                    $"Sesion de caja abierta desde ventas por el usuario {App.CurrentUser?.Username}.",
                    extra: new Dictionary<string, string>
                    {
                        ["MontoApertura"] = montoApertura.ToString(CultureInfo.InvariantCulture)
                    });

                var swSesionCreada = Stopwatch.StartNew();
                // The session is read back instead of returning nuevaSesion, so the caller gets
                // the stored record. This can still be null if the branch check in the lookup
                // rejects it.
                var sesionCreada = await ObtenerCajaSesionActivaUsuarioActualAsync();
                swSesionCreada.Stop();

                swTotal.Stop();
                return sesionCreada;
            }
            catch (Exception ex) when (ex.GetBaseException() is Helpers.CajaSesionYaAbiertaException)
            {
                var sesionYaExiste = await ObtenerCajaSesionActivaUsuarioActualAsync();
                if (sesionYaExiste != null)
                {
                    swTotal.Stop();
                    Helpers.AppLog.Info(
                        "Ventas",
                        "AperturaCajaRapidaSesionExistente",
                        "La apertura rápida encontró una sesión de caja ya abierta en esta terminal y la usó.",
                        "OK");
                    return sesionYaExiste;
                }

                swTotal.Stop();
                Helpers.AppLog.Error("Ventas", "AperturaCajaRapida", "Error al abrir caja desde ventas.", ex);

                // When no usable session is found, the full cash control window is shown so the
                // user can resolve it by hand. The lookup after it returns whatever session exists
                // once that window closes.
                new ControlCajaWindow(_dbHelper, _permissionService)
                {
                    Owner = owner
                }.ShowDialog();

                return await ObtenerCajaSesionActivaUsuarioActualAsync();
            }
            catch (Exception ex)
            {
                swTotal.Stop();
                // When cloud mode blocks writes while offline, the user sees the block message and
                // gets null, without the fallback control window that other failures open.
                if (Helpers.CloudOfflinePolicyHelper.EsBloqueoDeEscrituraOffline(ex))
                {
                    Msg(ex.GetBaseException().Message, "Apertura de caja", MessageBoxImage.Information);
                    Helpers.AppLog.Advertencia(
                        "Ventas",
                        "AperturaCajaRapidaBloqueada",
                        "Se pospuso abrir caja por una restricción de escritura del modo nube.",
                        "BLOQUEADO");
                    return null;
                }

                Helpers.AppLog.Error("Ventas", "AperturaCajaRapida", "Error al abrir caja desde ventas.", ex);

                new ControlCajaWindow(_dbHelper, _permissionService)
                {
                    Owner = owner
                }.ShowDialog();

                return await ObtenerCajaSesionActivaUsuarioActualAsync();
            }
        }

        /// <summary>
        /// Opens the cash control window after a permission check. It logs how long the check took,
        /// how long building the window took and the total before showing it. The operation scope
        /// from IncidentOperationContext.Begin is disposed when the method returns, which is after
        /// the modal window closes.
        /// </summary>
        private async Task MostrarControlCajaAsync(object parameter)
        {
            var sw = Stopwatch.StartNew();
            using var operacion = IncidentOperationContext.Begin();
            AppLog.Info("Caja", "AbrirControlCajaInicio", "Inicio de apertura de Control de caja desde Ventas.", "TRACE");
            var tienePermiso = await _permissionService.HasPermissionAsync("Ventas.ControlCaja");
            // The elapsed time is captured at this point so the later log can split it: for
            // example 40 ms here and 65 ms at the log gives PermisoMs 40 and ConstruccionVentanaMs
            // 25.
            var tiempoPermisoMs = sw.ElapsedMilliseconds;
            if (!tienePermiso)
            {
                Msg("No tenés permiso para usar el control de caja.", "Acceso Denegado", MessageBoxImage.Warning);
                return;
            }

            var controlCajaWindow = new ControlCajaWindow(_dbHelper, _permissionService)
            {
                Owner = Window.GetWindow(this)
            };
            AppLog.Info(
                "Caja",
                "AbrirControlCajaVentanaLista",
                "Control de caja listo para mostrarse.",
                "OK",
                null,
                null,
                null,
                sw.ElapsedMilliseconds,
                new Dictionary<string, string>
                {
                    ["PermisoMs"] = tiempoPermisoMs.ToString(CultureInfo.InvariantCulture),
                    ["ConstruccionVentanaMs"] = (sw.ElapsedMilliseconds - tiempoPermisoMs).ToString(CultureInfo.InvariantCulture),
                    ["TotalAntesDeMostrarMs"] = sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                });
            controlCajaWindow.ShowDialog();
        }

        /// <summary>
        /// Builds per-payment-method totals by adding credit and debit note effects onto sales
        /// totals. Keys are trimmed and compared without case, and rows with a blank method are
        /// skipped. The rows returned are new objects, so the input rows are never modified.
        /// </summary>
        private static List<MetodoPagoTotal> MergeMetodoPagoTotales(
            IReadOnlyCollection<MetodoPagoTotal> ventas,
            IReadOnlyCollection<MetodoPagoImpactoCaja> notas)
        {
            var totalesPorMetodo = new Dictionary<string, MetodoPagoTotal>(StringComparer.OrdinalIgnoreCase);

            foreach (var venta in ventas)
            {
                if (string.IsNullOrWhiteSpace(venta.MetodoPago))
                {
                    continue;
                }

                var key = venta.MetodoPago.Trim();
                // A later sales row with the same key is added onto the earlier one.
                if (totalesPorMetodo.TryGetValue(key, out var existente))
                {
                    existente.Total += venta.Total;
                    existente.Cantidad += venta.Cantidad;
                    continue;
                }

                // The first spelling seen becomes the shown name. For example, sales "Efectivo"
                // 100 (2) and " efectivo " 50 (1) merge into "Efectivo" 150 (3).
                totalesPorMetodo[key] = new MetodoPagoTotal
                {
                    MetodoPago = key,
                    Total = venta.Total,
                    Cantidad = venta.Cantidad
                };
            }

            foreach (var nota in notas)
            {
                if (string.IsNullOrWhiteSpace(nota.MetodoPago))
                {
                    continue;
                }

                var key = nota.MetodoPago.Trim();
                // A method that appears only in notes still gets a row starting at zero. A note of
                // -20 with one movement on "Tarjeta" and no sales gives "Tarjeta" -20 (1).
                if (!totalesPorMetodo.TryGetValue(key, out var total))
                {
                    total = new MetodoPagoTotal
                    {
                        MetodoPago = key,
                        Total = 0m,
                        Cantidad = 0
                    };
                    totalesPorMetodo[key] = total;
                }

                total.Total += nota.TotalDelta;
                total.Cantidad += nota.CantidadMovimientos;
            }

            // Keeps rows with a nonzero total or at least one movement, so a method whose notes
            // cancel its sales still shows. Rows are sorted by absolute amount, then by name:
            // "Efectivo" 150 comes before "Tarjeta" -20.
            return totalesPorMetodo.Values
                .Where(v => Math.Abs(v.Total) > 0.0005m || v.Cantidad > 0)
                .OrderByDescending(v => Math.Abs(v.Total))
                .ThenBy(v => v.MetodoPago, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Does the same merge per currency, with keys passed through NormalizarMoneda and compared
        /// without case. Unlike the payment-method version, there is no movement count and no
        /// skipping of blank values.
        /// </summary>
        private static List<MonedaTotal> MergeMonedaTotales(
            IReadOnlyCollection<MonedaTotal> ventas,
            IReadOnlyCollection<MonedaImpactoCaja> notas)
        {
            var totalesPorMoneda = new Dictionary<string, MonedaTotal>(StringComparer.OrdinalIgnoreCase);

            foreach (var venta in ventas)
            {
                var key = NormalizarMoneda(venta.Moneda);
                if (totalesPorMoneda.TryGetValue(key, out var existente))
                {
                    existente.Total += venta.Total;
                    continue;
                }

                totalesPorMoneda[key] = new MonedaTotal
                {
                    Moneda = key,
                    Total = venta.Total
                };
            }

            foreach (var nota in notas)
            {
                var key = NormalizarMoneda(nota.Moneda);
                if (!totalesPorMoneda.TryGetValue(key, out var total))
                {
                    total = new MonedaTotal
                    {
                        Moneda = key,
                        Total = 0m
                    };
                    totalesPorMoneda[key] = total;
                }

                total.Total += nota.TotalDelta;
            }

            // Only the amount decides whether a row is kept, so a currency whose notes exactly
            // cancel its sales is dropped. Rows are sorted alphabetically rather than by size.
            return totalesPorMoneda.Values
                .Where(v => Math.Abs(v.Total) > 0.0005m)
                .OrderBy(v => v.Moneda, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Rounds the report's per-method totals, per-currency totals and summary amounts in place
        /// with RoundCurrency. A null dto is left alone, and null or empty lists are skipped. Any
        /// new amount field added to the report has to be added here to be rounded too.
        /// </summary>
        private static void HarmonizeReporteCajaTotales(ReporteCajaDto dto)
        {
            if (dto == null)
            {
                return;
            }

            if (dto.TotalesPorMetodoPago?.Count > 0)
            {
                foreach (var total in dto.TotalesPorMetodoPago)
                {
                    total.Total = RoundCurrency(total.Total);
                }
            }

            if (dto.TotalesPorMoneda?.Count > 0)
            {
                foreach (var total in dto.TotalesPorMoneda)
                {
                    total.Total = RoundCurrency(total.Total);
                }
            }

            dto.TotalDescuentos = RoundCurrency(dto.TotalDescuentos);
            dto.TotalRecargos = RoundCurrency(dto.TotalRecargos);
            dto.TotalNotasCreditoFiscal = RoundCurrency(dto.TotalNotasCreditoFiscal);
            dto.TotalNotasCreditoNoFiscal = RoundCurrency(dto.TotalNotasCreditoNoFiscal);
            dto.TotalNotasDebitoFiscal = RoundCurrency(dto.TotalNotasDebitoFiscal);
            dto.TotalNotasDebitoNoFiscal = RoundCurrency(dto.TotalNotasDebitoNoFiscal);
            dto.TotalVentasNeto = RoundCurrency(dto.TotalVentasNeto);
            dto.TotalVentasBruto = RoundCurrency(dto.TotalVentasBruto);
        }

        private void GridPadre_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside rows, column headers, buttons, toggles, combo boxes or thumbs return
            // early so those controls keep their normal selection and drag behaviour. A click
            // anywhere else clears the grid selection.
            if (e.OriginalSource is DependencyObject clickedElement)
            {
                if (Helpers.VisualTreeHelpers.FindAncestor<DataGridRow>(clickedElement) != null
                    || Helpers.VisualTreeHelpers.FindAncestor<DataGridColumnHeader>(clickedElement) != null
                    || Helpers.VisualTreeHelpers.FindAncestor<Button>(clickedElement) != null
                    || Helpers.VisualTreeHelpers.FindAncestor<ToggleButton>(clickedElement) != null
                    || Helpers.VisualTreeHelpers.FindAncestor<ComboBox>(clickedElement) != null
                    || Helpers.VisualTreeHelpers.FindAncestor<Thumb>(clickedElement) != null)
                {
                    return;
                }
            }

            if (dgVentas.SelectedItems.Count > 0)
            {
                dgVentas.UnselectAll();
            }

            // Deja el foco en el UserControl para que los atajos sigan funcionando.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(this);
                if (!IsKeyboardFocusWithin)
                {
                    Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Errors, warnings and messages that need confirmation open a modal box. Everything else
        /// becomes a snackbar.
        /// </summary>
        private void Msg(string message, string title = "Ventas", MessageBoxImage icon = MessageBoxImage.Information, bool requiereConfirmacion = false)
        {
            if (requiereConfirmacion || icon == MessageBoxImage.Error || icon == MessageBoxImage.Warning)
            {
                var ownerWindow = Window.GetWindow(this);
                // The owner is used only when it is loaded and visible. Otherwise the box is shown
                // with no owner instead of being attached to a window that is not on screen.
                if (ownerWindow != null && ownerWindow.IsLoaded && ownerWindow.IsVisible)
                {
                    CustomMessageBox.Show(ownerWindow, message, title, MessageBoxButton.OK, icon);
                }
                else
                {
                    CustomMessageBox.Show(message, title, MessageBoxButton.OK, icon);
                }
            }
            else
            {
                // Invoke runs the snackbar call synchronously on the UI thread, so Msg can be
                // called from background continuations. If the control is not loaded, the message
                // is dropped silently.
                Dispatcher.Invoke(() =>
                {
                    if (!IsLoaded) return;
                    EnqueueSnackbar(message);
                });
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises the named property. Changes to BotonPresupuestoTexto or
        /// ModoConversionRemitoActivo also raise BotonFinalizarTexto and ModoVentasActivo, so
        /// bindings to those two refresh in the same pass.
        /// </summary>
        private void OnPropertyChanged(string n)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            if (n == nameof(BotonPresupuestoTexto) || n == nameof(ModoConversionRemitoActivo))
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BotonFinalizarTexto)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ModoVentasActivo)));
            }
        }

        /// <summary>
        /// Raises every property the total display binds to. A new property that shows the cart
        /// total must be added here, or it will not refresh when the total changes.
        /// </summary>
        private void NotifyTotalChanged()
        {
            OnPropertyChanged(nameof(CarritoActualTitulo));
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(TotalAmountInCurrency));
            OnPropertyChanged(nameof(CurrencyLabel));
            OnPropertyChanged(nameof(PrefixCurrencyLabel));
            OnPropertyChanged(nameof(SuffixCurrencyLabel));
            OnPropertyChanged(nameof(TotalAmountFormatted));
            OnPropertyChanged(nameof(TotalAmountIntegerPart));
            OnPropertyChanged(nameof(TotalAmountDecimalPart));
        }

        #endregion

        #region CONVERSIÓN DE CÓDIGOS Y MONEDAS (AFIP)

        /// <summary>
        /// Passes the currency code to CurrencyHelper.ToAfipCurrencyId and returns its result
        /// unchanged.
        /// </summary>
        public static string MapMonedaToAfip(string codigo) =>
            sistemaStock.Helpers.CurrencyHelper.ToAfipCurrencyId(codigo);
        #endregion
    }
}
