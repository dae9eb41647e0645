/*
 * Shows cash-register reports in a WPF control, either for a date range or for one cash session,
 * with filters for dates, user and session. On load it checks the "Informes.Caja" permission and
 * sets both dates to today. It then loads users, then sessions, then runs the report, then decides
 * whether to show the Ganancias notice. The internal Mostrar* methods store a requested session or
 * date preset, and AplicarPresetPendiente copies it into the pickers and mode combo once the
 * control is initialized. The flags _updatingDateRange and _aplicandoSeleccion are raised while
 * code changes controls, so the selection handlers skip their reloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class CajaInformesControl : UserControl
    {
        /// <summary>
        /// Used for users, sessions, the report and the tolerance setting; a NullDatabaseHelper
        /// stands in when none can be resolved.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        private readonly PermissionService _permissionService;
        /// <summary>
        /// Last report loaded; kept so the difference checkbox can refilter sessions and the detail
        /// window can open without a new query. Null until the first search succeeds.
        /// </summary>
        private ReporteCajaDto? _reporteActual;
        /// <summary>
        /// True while code sets the date pickers. NormalizarRangoFechas and the date handler then
        /// skip their work, so setting both dates does not reload sessions once per picker.
        /// </summary>
        private bool _updatingDateRange;
        private bool _refreshingSessions;
        /// <summary>
        /// Set only after the permission check passes and the defaults are applied; until then the
        /// Mostrar* entry points only store their request.
        /// </summary>
        private bool _inicializado;
        /// <summary>
        /// Requested date range and "only with difference" flag, waiting to be applied to the
        /// filters; AplicarPresetPendiente clears it once applied.
        /// </summary>
        private (DateTime Desde, DateTime Hasta, bool SoloConDiferencia)? _presetPendiente;
        /// <summary>
        /// When true, the movements panel is scrolled into view after the next search; only
        /// MostrarPeriodoAsync sets it.
        /// </summary>
        private bool _mostrarMovimientosPendiente;
        /// <summary>
        /// Session requested from outside. It takes priority over _presetPendiente when filters are
        /// applied, and SeleccionarSesionSolicitadaAsync consumes it after sessions load.
        /// </summary>
        private (long Id, DateTime FechaApertura, DateTime? FechaCierre)? _sesionSolicitada;
        /// <summary>
        /// True while code changes the mode or user combos, so their SelectionChanged handlers do
        /// not reload sessions.
        /// </summary>
        private bool _aplicandoSeleccion;

        /// <summary>
        /// False when nothing is selected or the tag is null; the tag text is compared to "sesion"
        /// ignoring case.
        /// </summary>
        private bool EsModoSesion =>
            string.Equals((cmbModo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), "sesion", StringComparison.OrdinalIgnoreCase);

        private static int? ObtenerUsuarioSeleccionado(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item)
            {
                if (item.Tag is int id) return id;
                if (item.Tag != null && int.TryParse(item.Tag.ToString(), out int parsed)) return parsed;
            }
            return null;
        }

        /// <summary>
        /// The result is always the current branch from SucursalContextHelper. The user's branch (1
        /// when there is no user) and the settings and secrets preferences are only written to the
        /// trace log. reason names the caller in that log.
        /// </summary>
        private static int ResolveCajaInformesSucursalId(string reason)
        {
            int explicitBranch = SucursalContextHelper.GetCurrentSucursalId();
            int userBranch = App.CurrentUser?.SucursalId ?? 1;
            int branch = explicitBranch;
            var secretsBranch = CloudSecretsConfig.GetCloudBranchPreference();

            AppLog.Info("Caja", "CajaInformesSucursalContexto", "Contexto de sucursal usado por informes de caja.",
                resultado: "TRACE",
                extra: new Dictionary<string, string>
                {
                    ["Reason"] = reason,
                    ["ResolvedSucursalId"] = branch.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["CurrentSucursalId"] = explicitBranch.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["CurrentSucursalName"] = SucursalContextHelper.GetCurrentSucursalNombre(),
                    ["SettingsBranchId"] = Properties.Settings.Default.CloudBranchId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["SettingsBranchName"] = Properties.Settings.Default.CloudBranchName,
                    ["SecretsBranchId"] = secretsBranch.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["SecretsBranchName"] = secretsBranch.Item2,
                    ["UserSucursalId"] = userBranch.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["CatalogMode"] = SucursalContextHelper.GetCurrentCatalogMode()
                });

            return branch;
        }

        /// <summary>
        /// Difference above which a closed session counts as having a difference; it stays 100
        /// until a search reads the configured value.
        /// </summary>
        private decimal _toleranciaDiferencia = 100m;

        public CajaInformesControl()
        {
            InitializeComponent();
            // In the designer, or with no service provider, null helpers are used and Loaded is
            // not hooked, so no query ever runs.
            if (DesignerProperties.GetIsInDesignMode(this) || App.ServiceProvider == null)
            {
                _dbHelper = new NullDatabaseHelper();
                _permissionService = new PermissionService(new NullDatabaseHelper(), Microsoft.Extensions.Options.Options.Create(AccessControlHelper.LoadFromAppSettings()));
                return;
            }

            _dbHelper = App.ServiceProvider.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper ?? new NullDatabaseHelper();
            _permissionService = App.ServiceProvider.GetService(typeof(PermissionService)) as PermissionService
                ?? new PermissionService(new NullDatabaseHelper(), Microsoft.Extensions.Options.Options.Create(AccessControlHelper.LoadFromAppSettings()));
            Loaded += CajaInformesControl_Loaded;
        }

        /// <summary>
        /// Cancellation is swallowed silently; any other exception is logged and shown as a
        /// warning. An InvalidOperationException with a message shows that message, and anything
        /// else shows a generic connection text. This keeps the async void handlers from throwing.
        /// </summary>
        private async Task EjecutarSinCerrarAsync(Func<Task> accion, string operacion)
        {
            try
            {
                await accion();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLog.Error("Caja", "InformesCaja", $"No se pudo completar la consulta de informes de caja ({operacion}).", ex, "FALLA");
                CustomMessageBox.Show(
                    ex is InvalidOperationException && !string.IsNullOrWhiteSpace(ex.Message)
                        ? ex.Message
                        : "No se pudo cargar el informe de caja. Revisá la conexión y volvé a intentar.",
                    "Informes de caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// async void event handler; the wrapper is what keeps its exceptions from escaping.
        /// </summary>
        private async void CajaInformesControl_Loaded(object sender, RoutedEventArgs e)
        {
            await EjecutarSinCerrarAsync(CajaInformesControl_LoadedAsync, "carga inicial");
        }

        private async Task CajaInformesControl_LoadedAsync()
        {
            // Without the permission the whole control is disabled and only a message is shown;
            // nothing is loaded.
            if (!await _permissionService.HasPermissionAsync("Informes.Caja"))
            {
                IsEnabled = false;
                tbPeriodo.Text = "No tenés permiso para ver informes de caja.";
                return;
            }

            cmbModo.SelectedIndex = 0;
            dpDesde.SelectedDate = DateTime.Today;
            dpHasta.SelectedDate = DateTime.Today;
            // Set before the preset is applied, so a request stored by a Mostrar* call made before
            // loading replaces the today defaults just set.
            _inicializado = true;
            AplicarPresetPendiente();
            await CargarUsuariosAsync();
            await CargarSesionesYBuscarAsync();
            await EvaluarAvisoGananciasAsync();
        }

        // ---------- Aviso introductorio del menú Ganancias ----------

        private async Task EvaluarAvisoGananciasAsync()
        {
            // Hidden first, so any early return or failure below leaves the notice hidden.
            bdAvisoGanancias.Visibility = Visibility.Collapsed;
            try
            {
                string version = UpdateChecker.GetCurrentVersion();
                CajaGananciasAvisoStore almacen = CajaGananciasAvisoStore.Default;
                IReadOnlyList<string> vistas = almacen.Cargar();

                // Shown only when the policy says so for this version, the user can see profits,
                // and a Ganancias tab can be found from this control.
                if (!CajaGananciasAvisoPolicy.DebeMostrar(vistas, version))
                    return;
                if (!await AccessControlHelper.PuedeVerGananciasAsync(_permissionService))
                    return;
                if (CajaGananciasNavegacion.ResolverTab(this) == null)
                    return;

                bdAvisoGanancias.Visibility = Visibility.Visible;

                // Marks this version as seen, and writes only when the list actually changed, so
                // repeat visits do not rewrite the store.
                IReadOnlyList<string> actualizadas = CajaGananciasAvisoPolicy.Registrar(vistas, version);
                if (!actualizadas.SequenceEqual(vistas))
                    almacen.Guardar(actualizadas);
            }
            catch (Exception ex)
            {
                // A failure is only logged as a warning; the notice stays hidden.
                AppLog.Advertencia("Caja", "AvisoGananciasOmitido",
                    "No se pudo evaluar el aviso de Ganancias.", resultado: "OMITIDO",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }

        private void BtnIrAGanancias_Click(object sender, RoutedEventArgs e)
        {
            // When navigation fails the notice is hidden, so a dead link is not left on screen.
            if (!CajaGananciasNavegacion.IrAGanancias(this))
                bdAvisoGanancias.Visibility = Visibility.Collapsed;
        }

        internal async Task MostrarSesionAsync(long sesionId, DateTime fechaApertura, DateTime? fechaCierre)
        {
            // The request replaces any earlier one and cancels a pending scroll. Before loading,
            // it is only stored and picked up by the load flow.
            _sesionSolicitada = (sesionId, fechaApertura, fechaCierre);
            _mostrarMovimientosPendiente = false;
            if (!_inicializado)
                return;
            AplicarPresetPendiente();
            await CargarSesionesYBuscarAsync();
        }

        private async Task CargarSesionesYBuscarAsync()
        {
            // Sessions reload first, then the requested session is picked (which may reset the
            // filters), then the report runs. The fallback notice is written last because
            // AplicarFiltroSesiones overwrites tbFiltroDiferencia during the search.
            await EjecutarSinCerrarAsync(async () =>
            {
                await CargarSesionesAsync();
                string? aviso = await SeleccionarSesionSolicitadaAsync();
                await BuscarAsync();
                if (aviso != null)
                    tbFiltroDiferencia.Text = aviso;
                if (_mostrarMovimientosPendiente)
                {
                    _mostrarMovimientosPendiente = false;
                    bdMovimientos.BringIntoView();
                }
            }, "buscar");
        }

        private async Task<string?> SeleccionarSesionSolicitadaAsync()
        {
            // Returns null when nothing was requested; the pattern takes the id out of the tuple.
            if (_sesionSolicitada is not (long id, _, _))
                return null;

            // Cleared before use, so a request is handled only once, even when the session is not
            // found.
            _sesionSolicitada = null;

            // Política: si el cierre solicitado ya pertenece a la búsqueda actual,
            // se selecciona; de lo contrario se informa y se vuelve a los cierres con
            // diferencia acotados a los últimos 7 días.
            if (cmbSesion.ItemsSource is IEnumerable<SessionComboItem> source
                && source.FirstOrDefault(x => x.Id == id) is SessionComboItem encontrado)
            {
                // The flag is raised while code sets the session combo.
                _refreshingSessions = true;
                try
                {
                    cmbSesion.SelectedItem = encontrado;
                }
                finally
                {
                    _refreshingSessions = false;
                }

                return null;
            }

            // Fallback is the last 7 days inclusive (today minus 6 through today) with the
            // difference filter on. _sesionSolicitada is already null, so period mode is chosen;
            // sessions then reload for that range.
            _presetPendiente = (DateTime.Today.AddDays(-6), DateTime.Today, true);
            AplicarPresetPendiente();
            await CargarSesionesAsync();
            return "No se encontró el cierre elegido; se muestran los cierres con diferencia de los últimos 7 días.";
        }

        private void SeleccionarModo(string tag)
        {
            // The tag is matched ignoring case; an unknown tag changes nothing.
            ComboBoxItem? item = cmbModo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            _aplicandoSeleccion = true;
            try
            {
                cmbModo.SelectedItem = item;
                if (tag == "sesion")
                    cmbUsuario.SelectedIndex = cmbUsuario.Items.Count > 0 ? 0 : -1;
            }
            finally
            {
                _aplicandoSeleccion = false;
            }
        }

        internal async Task MostrarCierresConDiferenciaAsync(DateTime desde, DateTime hasta)
        {
            // Dates are cut to whole days, the difference filter is turned on and any requested
            // session is dropped.
            _presetPendiente = (desde.Date, hasta.Date, true);
            _sesionSolicitada = null;
            _mostrarMovimientosPendiente = false;
            if (!_inicializado)
                return;
            AplicarPresetPendiente();
            await CargarSesionesYBuscarAsync();
        }

        internal async Task MostrarPeriodoAsync(DateTime desde, DateTime hasta)
        {
            // Same as the difference preset, but without the filter and with a scroll to movements
            // after the search.
            _presetPendiente = (desde.Date, hasta.Date, false);
            _sesionSolicitada = null;
            _mostrarMovimientosPendiente = true;
            if (!_inicializado)
                return;
            AplicarPresetPendiente();
            await CargarSesionesYBuscarAsync();
        }

        private void AplicarPresetPendiente()
        {
            // Read before the match below, because it later chooses the mode and the checkbox
            // state.
            bool sesionSolicitada = _sesionSolicitada.HasValue;
            DateTime desde;
            DateTime hasta;
            bool soloConDiferencia = false;

            // A requested session sets the range from its opening day to its closing day, or to
            // today while it is still open. An end before the start is clamped: opened 10/03 22:00
            // and still open on 11/03 gives 10/03 to 11/03.
            if (_sesionSolicitada is (long _, DateTime fechaApertura, var fechaCierre))
            {
                desde = fechaApertura.Date;
                hasta = (fechaCierre ?? DateTime.Now).Date;
                if (hasta < desde)
                    hasta = desde;
            }
            else if (_presetPendiente is (DateTime d, DateTime h, bool diferencia))
            {
                desde = d;
                hasta = h;
                soloConDiferencia = diferencia;
            }
            else
            {
                // With nothing pending, the filters are left untouched.
                return;
            }

            // Consumed here, so a preset is applied once.
            _presetPendiente = null;
            _updatingDateRange = true;
            try
            {
                dpDesde.SelectedDate = desde;
                dpHasta.SelectedDate = hasta;
            }
            finally
            {
                _updatingDateRange = false;
            }

            // Modo antes de usuario/sesión: el cambio de modo deja el combo de
            // usuarios en "Todos" sin disparar la recarga.
            SeleccionarModo(sesionSolicitada ? "sesion" : "periodo");
            // The difference filter applies only in period mode; a session request always clears
            // it.
            chkSoloConDiferencia.IsChecked = !sesionSolicitada && soloConDiferencia;
        }

        private async Task CargarUsuariosAsync()
        {
            var users = new List<User>();
            if (string.Equals(App.CurrentUser?.Role, "Administrador", StringComparison.OrdinalIgnoreCase))
            {
                users = await _dbHelper.GetAllUsersAsync();
            }
            else if (App.CurrentUser != null)
            {
                users.Add(App.CurrentUser);
            }

            _aplicandoSeleccion = true;
            try
            {
                cmbUsuario.Items.Clear();
                cmbUsuario.Items.Add(new ComboBoxItem { Content = "Todos", Tag = null });
                foreach (var u in users.OrderBy(u => u.Username))
                {
                    cmbUsuario.Items.Add(new ComboBoxItem { Content = u.Username, Tag = u.Id });
                }
                // Selected under _aplicandoSeleccion, so CmbUsuario_SelectionChanged does not
                // reload sessions.
                cmbUsuario.SelectedIndex = 0;
            }
            finally
            {
                _aplicandoSeleccion = false;
            }
        }

        private async Task CargarSesionesAsync(bool preserveSelection = false)
        {
            // Covers whole days, from midnight of desde to the last tick of hasta; hasta 11/03
            // gives 11/03 23:59:59.9999999. A missing date counts as today.
            DateTime desdeDt = (dpDesde.SelectedDate ?? DateTime.Today).Date;
            DateTime hastaDt = (dpHasta.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
            int? usuarioId = ObtenerUsuarioSeleccionado(cmbUsuario);
            int sucursalId = ResolveCajaInformesSucursalId("CargarSesiones");

            // The previous choice is remembered only when asked; if that session is not in the new
            // list, nothing ends up selected.
            long? selectedSessionId = preserveSelection ? (cmbSesion.SelectedItem as SessionComboItem)?.Id : null;
            var sesiones = await _dbHelper.GetCajaSesionesAsync(desdeDt, hastaDt, usuarioId, sucursalId);
            var comboItems = sesiones
                .Select(s => new SessionComboItem
                {
                    Id = s.Id,
                    UsuarioId = s.UsuarioId,
                    SucursalId = s.SucursalId,
                    FechaApertura = s.FechaApertura,
                    FechaCierre = s.FechaCierre,
                    DisplayLabel = $"#{s.Id} - {s.UsuarioNombre} - {s.FechaApertura:dd/MM HH:mm}" +
                        (s.FechaCierre.HasValue ? $" - {s.FechaCierre.Value:dd/MM HH:mm}" : " - abierta")
                })
                .ToList();
            _refreshingSessions = true;
            try
            {
                cmbSesion.ItemsSource = comboItems;
                if (selectedSessionId.HasValue)
                {
                    cmbSesion.SelectedItem = comboItems.FirstOrDefault(x => x.Id == selectedSessionId.Value);
                }
                else
                {
                    // Without preserving, no session stays selected, so session mode needs a new
                    // pick before searching.
                    cmbSesion.SelectedIndex = -1;
                }
            }
            finally
            {
                _refreshingSessions = false;
            }
        }

        private async Task BuscarAsync()
        {
            try
            {
                // Uses the same whole-day range as CargarSesionesAsync.
                DateTime desdeDt = (dpDesde.SelectedDate ?? DateTime.Today).Date;
                DateTime hastaDt = (dpHasta.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
                int? usuarioId = ObtenerUsuarioSeleccionado(cmbUsuario);
                int sucursalId = ResolveCajaInformesSucursalId("Buscar");

                if (cmbModo.SelectedItem is ComboBoxItem modo
                    && string.Equals(modo.Tag?.ToString(), "sesion", StringComparison.OrdinalIgnoreCase))
                {
                    // With no session chosen, only a prompt is shown; the previous report and
                    // grids stay as they were.
                    if (cmbSesion.SelectedItem is not SessionComboItem selectedSession)
                    {
                        tbPeriodo.Text = "Seleccioná una sesión para consultar.";
                        return;
                    }
                    // The session's own opening and closing times are used, with now for an open
                    // session. Its branch is used when positive, otherwise the resolved one.
                    _reporteActual = await _dbHelper.GetReporteCajaAsync(
                        selectedSession.FechaApertura,
                        selectedSession.FechaCierre ?? DateTime.Now,
                        cajaSesionId: selectedSession.Id,
                        sucursalId: selectedSession.SucursalId > 0 ? selectedSession.SucursalId : sucursalId);
                }
                else
                {
                    // Period mode filters by the date range, the optional user and the resolved
                    // branch.
                    _reporteActual = await _dbHelper.GetReporteCajaAsync(desdeDt, hastaDt, usuarioId, sucursalId: sucursalId);
                }
                // Reread on every search, so the difference filter follows the current setting.
                _toleranciaDiferencia = await new CajaDifferenceSettings(_dbHelper).GetToleranciaAsync();
            }
            catch (ReporteCajaDatosIncompletosException ex)
            {
                // Incomplete data shows the exception's message and leaves the screen unchanged;
                // other exceptions go up to the caller's wrapper.
                CustomMessageBox.Show(
                    ex.Message,
                    "Informes de caja",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            AplicarReporte(_reporteActual);
        }

        private void AplicarReporte(ReporteCajaDto dto)
        {
            var culture = CurrencyFormatter.LocalCulture;
            tbPeriodo.Text = $"Caja: {dto.FechaDesde:dd/MM/yyyy HH:mm} - {dto.FechaHasta:dd/MM/yyyy HH:mm}";
            tbVentasNetas.Text = dto.TotalVentasNeto.ToCurrencyClean(culture);
            tbCajaEsperada.Text = dto.CajaEsperada.ToCurrencyClean(culture);

            // Cascada de efectivo de la caja completa del período.
            CajaEfectivoCascada efectivo = ReporteCajaEfectivo.Calcular(dto);
            tbEfApertura.Text = efectivo.Apertura.ToCurrencyClean(culture);
            tbEfCobros.Text = efectivo.CobrosEfectivo.ToCurrencyClean(culture);
            tbEfOtrasEntradas.Text = efectivo.OtrasEntradas.ToCurrencyClean(culture);
            tbEfSalidas.Text = efectivo.Salidas.ToCurrencyClean(culture);
            tbEfEsperado.Text = efectivo.Esperado.ToCurrencyClean(culture);
            tbEfContado.Text = efectivo.Contado.ToCurrencyClean(culture);
            tbEfDiferencia.Text = efectivo.Diferencia.ToCurrencyClean(culture);

            // Color diferenciado del ajuste por estado.
            switch (Converters.CajaDiferenciaEstadoConverter.Clasificar(efectivo.Diferencia))
            {
                case "Faltante":
                    tbEfDiferencia.SetResourceReference(TextBlock.ForegroundProperty, "AppDangerForegroundBrush");
                    tbEfDiferencia.FontWeight = FontWeights.SemiBold;
                    break;
                case "Sobrante":
                    tbEfDiferencia.SetResourceReference(TextBlock.ForegroundProperty, "AppWarningForegroundBrush");
                    tbEfDiferencia.FontWeight = FontWeights.SemiBold;
                    break;
                default:
                    tbEfDiferencia.ClearValue(TextBlock.ForegroundProperty);
                    tbEfDiferencia.FontWeight = FontWeights.SemiBold;
                    break;
            }

            tbResumenVentas.Text =
                $"Ventas brutas: {dto.TotalVentasBruto.ToCurrencyClean(culture)} | " +
                $"Descuentos: {dto.TotalDescuentos.ToCurrencyClean(culture)} | " +
                $"Recargos: {dto.TotalRecargos.ToCurrencyClean(culture)}";
            tbResumenMovimientos.Text = $"Aperturas: {dto.TotalAperturas.ToCurrencyClean(culture)} | Ingresos manuales: {dto.TotalIngresosManuales.ToCurrencyClean(culture)} | Aportes: {dto.TotalAportes.ToCurrencyClean(culture)} | Ajustes: {dto.TotalAjustesCaja.ToCurrencyClean(culture)} | Retiros: {dto.TotalRetiros.ToCurrencyClean(culture)}";
            tbResumenDesperdicios.Text = $"Gastos: {dto.TotalGastos.ToCurrencyClean(culture)} | Pagos: {dto.TotalPagos.ToCurrencyClean(culture)} | Desperdicios: {dto.TotalDesperdicios.ToCurrencyClean(culture)}";
            // Counts sessions with a non-blank closing note; exactly one uses the singular text.
            int cierresConObservacion = dto.SesionesCaja.Count(s => !string.IsNullOrWhiteSpace(s.ObservacionCierre));
            tbResumenObservacionesCierre.Text = cierresConObservacion == 1
                ? "Observaciones de cierre: 1 cierre con observación."
                : $"Observaciones de cierre: {cierresConObservacion} cierres con observación.";

            dgOtrosCobros.ItemsSource = ReporteCajaEfectivo.OtrosCobros(dto);
            dgMovimientos.ItemsSource = dto.MovimientosCaja;
            // Printing is enabled only when the report has movements.
            btnImprimirMovimientos.IsEnabled = dto.MovimientosCaja.Count > 0;

            // The session grid comes last because it depends on the checkbox and the freshly read
            // tolerance.
            AplicarFiltroSesiones(dto);
        }

        private void AplicarFiltroSesiones(ReporteCajaDto? dto)
        {
            // Before any report has loaded there is nothing to filter.
            if (dto == null)
                return;

            bool soloConDiferencia = chkSoloConDiferencia.IsChecked == true;
            // With the box checked, only closed sessions whose difference passes SuperaTolerancia
            // are kept; otherwise all sessions are shown. The summary reads like "3 de 10
            // sesiones" and is cleared when unchecked.
            var sesiones = soloConDiferencia
                ? dto.SesionesCaja
                    .Where(s => string.Equals(s.Estado, "Cerrada", StringComparison.OrdinalIgnoreCase)
                                && CajaDifferenceSettings.SuperaTolerancia(s.Diferencia, _toleranciaDiferencia))
                    .ToList()
                : dto.SesionesCaja;

            dgSesiones.ItemsSource = sesiones;
            tbFiltroDiferencia.Text = soloConDiferencia
                ? $"{sesiones.Count} de {dto.SesionesCaja.Count} sesiones · diferencia mayor a {_toleranciaDiferencia.ToCurrencyClean(CurrencyFormatter.LocalCulture)}"
                : string.Empty;
        }

        private void ChkSoloConDiferencia_Changed(object sender, RoutedEventArgs e)
        {
            // Refilters the cached report without a new query.
            AplicarFiltroSesiones(_reporteActual);
        }

        private async void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            await EjecutarSinCerrarAsync(async () =>
            {
                // The session selection is kept only in session mode, then the report runs for the
                // current filters.
                await CargarSesionesAsync(EsModoSesion);
                await BuscarAsync();
            }, "buscar");
        }

        private async void CmbModo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Visibility follows the mode even during code changes; a reload happens only after
            // loading and when the user made the change.
            bool esModoSesion = EsModoSesion;
            lblSesion.Visibility = esModoSesion ? Visibility.Visible : Visibility.Collapsed;
            cmbSesion.Visibility = esModoSesion ? Visibility.Visible : Visibility.Collapsed;

            if (!IsLoaded || _aplicandoSeleccion)
                return;

            // Only the session list reloads; the report is not rerun until Buscar.
            await EjecutarSinCerrarAsync(() => CargarSesionesAsync(), "cambio de modo");
        }

        private async void CmbUsuario_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || _aplicandoSeleccion)
                return;

            await EjecutarSinCerrarAsync(() => CargarSesionesAsync(), "cambio de usuario");
        }

        private async void DpFecha_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;

            // Runs before the flag check, so a range the user inverts is corrected; the reload is
            // then skipped when code made the change.
            NormalizarRangoFechas(sender as DatePicker);
            if (_updatingDateRange)
                return;

            await EjecutarSinCerrarAsync(() => CargarSesionesAsync(), "cambio de fechas");
        }

        /// <summary>
        /// Picking a session does nothing by itself; the report updates on Buscar.
        /// </summary>
        private void CmbSesion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private async void BtnHoy_Click(object sender, RoutedEventArgs e)
        {
            await AplicarAtajoFechasAsync(DateTime.Today, DateTime.Today);
        }

        private async void BtnAyer_Click(object sender, RoutedEventArgs e)
        {
            DateTime ayer = DateTime.Today.AddDays(-1);
            await AplicarAtajoFechasAsync(ayer, ayer);
        }

        private async void BtnUltimos7Dias_Click(object sender, RoutedEventArgs e)
        {
            // Seven days inclusive: today minus 6 through today.
            await AplicarAtajoFechasAsync(DateTime.Today.AddDays(-6), DateTime.Today);
        }

        private async void BtnUltimos14Dias_Click(object sender, RoutedEventArgs e)
        {
            // Fourteen days inclusive: today minus 13 through today.
            await AplicarAtajoFechasAsync(DateTime.Today.AddDays(-13), DateTime.Today);
        }

        private async void BtnMesActual_Click(object sender, RoutedEventArgs e)
        {
            DateTime hoy = DateTime.Today;
            // From the first of the current month through today.
            DateTime desde = new DateTime(hoy.Year, hoy.Month, 1);
            await AplicarAtajoFechasAsync(desde, hoy);
        }

        private async Task AplicarAtajoFechasAsync(DateTime desde, DateTime hasta)
        {
            // Both dates are set under the flag, then sessions reload once, after both are in
            // place.
            _updatingDateRange = true;
            try
            {
                dpDesde.SelectedDate = desde.Date;
                dpHasta.SelectedDate = hasta.Date;
            }
            finally
            {
                _updatingDateRange = false;
            }

            await EjecutarSinCerrarAsync(() => CargarSesionesAsync(), "atajo de fechas");
        }

        private void NormalizarRangoFechas(DatePicker? origen)
        {
            // Skipped while code sets the dates, or when either date is empty.
            if (_updatingDateRange || !dpDesde.SelectedDate.HasValue || !dpHasta.SelectedDate.HasValue)
                return;

            DateTime desde = dpDesde.SelectedDate.Value.Date;
            DateTime hasta = dpHasta.SelectedDate.Value.Date;
            if (desde <= hasta)
                return;

            _updatingDateRange = true;
            try
            {
                // The date the user just moved is kept. If hasta moved before desde, desde follows
                // it: desde 15/03 with hasta set to 10/03 makes desde 10/03. Otherwise hasta
                // follows desde, and the flag stops this correction from reloading again.
                if (ReferenceEquals(origen, dpHasta))
                    dpDesde.SelectedDate = hasta;
                else
                    dpHasta.SelectedDate = desde;
            }
            finally
            {
                _updatingDateRange = false;
            }
        }

        private void BtnAbrirVentana_Click(object sender, RoutedEventArgs e)
        {
            // Ignored until a report exists; the modal window is owned by the window that holds
            // this control.
            if (_reporteActual == null) return;
            var ventana = new ReporteCajaWindow(_reporteActual)
            {
                Owner = Window.GetWindow(this)
            };
            ventana.ShowDialog();
        }

        private void BtnImprimirMovimientos_Click(object sender, RoutedEventArgs e)
        {
            // Prints what the grid currently shows.
            List<CajaMovimientoResumen> movimientos = dgMovimientos.ItemsSource?.Cast<CajaMovimientoResumen>().ToList()
                                                    ?? new List<CajaMovimientoResumen>();
            if (movimientos.Count == 0)
            {
                CustomMessageBox.Show("No hay movimientos visibles para imprimir.", "Informes de caja", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Ids of the selected rows go to the print window alongside the full list.
            long[] selectedIds = dgMovimientos.SelectedItems.Cast<CajaMovimientoResumen>().Select(x => x.Id).ToArray();
            var window = new CajaMovimientosPrintWindow(movimientos, selectedIds, "CajaInformes")
            {
                Owner = Window.GetWindow(this)
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Item del combo de sesiones: lleva la sucursal de la sesión para acotar el reporte.
        /// </summary>
        private sealed class SessionComboItem
        {
            public string DisplayLabel { get; set; } = string.Empty;
            public long Id { get; set; }
            public int UsuarioId { get; set; }
            /// <summary>
            /// Zero or less makes BuscarAsync fall back to the resolved branch.
            /// </summary>
            public int SucursalId { get; set; }
            public DateTime FechaApertura { get; set; }
            public DateTime? FechaCierre { get; set; }
        }
    }
}
