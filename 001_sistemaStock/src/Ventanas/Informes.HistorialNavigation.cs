/*
 * Manages the history tab of the reports control: it stores which grid columns the user hid, and
 * it opens the tab already filtered for AFIP vouchers with problems, for one sale, or for the
 * remitos linked to a sale. The navigation methods follow the same order. They move to the UI
 * thread, wait for the control to load, check permissions and select the tab. They then rewrite
 * the filters while `_suspendHistorialFilters` is set, persist the dates and call
 * `BuscarHistorialAsync` once. Temporary fields such as `_ventaIdFiltroTemporal` carry the target
 * from the navigation entry point to the later selection step. Ordinary filter edits go through
 * `ApplyHistorialFilters`, which cancels the running read and hands a new search to the debouncer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows;
using Microsoft.Win32;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using sistemaStock;
using sistemaStock.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using ClosedXML.Excel;
using sistemaStock.Services;
using sistemaStock.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;
using SkiaSharp;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Windows;
using System.Data;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Reads the stored hidden-column setting and applies it to each known column. When the
        /// setting is null or equals `HistorialDefaultColumnsToken`, every column takes its own
        /// `DefaultVisible`. Otherwise a column is hidden only if its Id appears in the list,
        /// compared case-insensitively. An empty string is not treated as defaults: it leaves every
        /// column visible.
        /// </summary>
        private void ApplyHistorialColumnPreferences()
        {
            // The options are built lazily on first use; if building still yields none, there is
            // nothing to apply.
            if (_historialColumnOptions.Count == 0)
            {
                InitializeHistorialColumnOptions();
                if (_historialColumnOptions.Count == 0)
                {
                    return;
                }
            }

            var hiddenRaw = Settings.Default.HistorialColumnasOcultas;
            var hidden = ParseHiddenColumns(hiddenRaw);
            // Null and the token both mean "use defaults", while an empty string means "nothing
            // hidden". `SaveHistorialHiddenColumns` relies on this distinction when it writes the
            // setting.
            bool useDefaults = hiddenRaw == null || string.Equals(hiddenRaw, HistorialDefaultColumnsToken, StringComparison.Ordinal);

            foreach (var option in _historialColumnOptions)
            {
                // Each column is handled on its own, so a failure on one column does not stop the
                // rest from being updated.
                try
                {
                    bool visible = !hidden.Contains(option.Id);
                    if (useDefaults)
                    {
                        visible = option.DefaultVisible;
                    }

                    option.Column.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                }
                catch (Exception)
                {
                    // Si no podemos aplicar la visibilidad almacenada, mantenemos el valor actual.
                }
            }

            // `_estadoArcaRestaurar` is cleared before `AplicarVisibilidadEstadoArca` runs, after
            // every column already has its stored visibility.
            _estadoArcaRestaurar = null;
            AplicarVisibilidadEstadoArca();
        }

        /// <summary>
        /// Blank input or the defaults token gives an empty set. Otherwise the text is split on
        /// commas or semicolons, and entries are trimmed with blanks dropped. For example, " a ;
        /// B,,a" gives a case-insensitive set holding "a" and "B".
        /// </summary>
        private static HashSet<string> ParseHiddenColumns(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, HistorialDefaultColumnsToken, StringComparison.Ordinal))
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            return new HashSet<string>(raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inverse of `ParseHiddenColumns`: blank ids are dropped, the rest are trimmed and
        /// de-duplicated case-insensitively, keeping the first spelling, then joined with commas.
        /// </summary>
        private static string SerializeHiddenColumns(IEnumerable<string> identifiers)
        {
            return string.Join(",", identifiers.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stores one of three forms. If the selection equals the set of columns hidden by default
        /// (ignoring case), it stores the token. If the selection is empty, it stores an empty
        /// string. Otherwise it stores a comma list. For example, if only "X" is hidden by default,
        /// passing ["x"] stores the token. If no column is hidden by default, an empty selection
        /// matches the first branch and also stores the token.
        /// </summary>
        private void SaveHistorialHiddenColumns(IEnumerable<string> hiddenColumns)
        {
            // Garantizamos que las opciones de columnas estén cargadas y actualizadas antes
            // de decidir si la combinación seleccionada equivale a la configuración por defecto.
            InitializeHistorialColumnOptions();

            // The ids are cleaned here so that the count comparison below is not thrown off by
            // duplicates or stray spaces.
            var sanitized = hiddenColumns
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var defaultHidden = _historialColumnOptions
                .Where(option => !option.DefaultVisible)
                .Select(option => option.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Equal counts plus containment prove the two sets are equal, because `sanitized` has
            // no duplicates.
            string serialized = sanitized.Count == defaultHidden.Count && sanitized.All(defaultHidden.Contains)
                ? HistorialDefaultColumnsToken
                : sanitized.Count == 0
                    ? string.Empty
                    : SerializeHiddenColumns(sanitized);

            Settings.Default.HistorialColumnasOcultas = serialized;
            // Errors while saving are swallowed; the new value stays in `Settings.Default` for the
            // rest of the session.
            try
            {
                UserSettingsSaveHelper.TrySaveFromCaller(true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// All callers waiting before load share one `TaskCompletionSource`, created on the first
        /// wait. This method never completes it, so the returned task finishes only when the code
        /// handling the Loaded event sets its result. `RunContinuationsAsynchronously` keeps
        /// awaiting code from running inline inside that handler.
        /// </summary>
        private Task WaitForControlLoadedAsync()
        {
            if (IsLoaded)
            {
                return Task.CompletedTask;
            }

            _loadedCompletionSource ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            return _loadedCompletionSource.Task;
        }

        /// <summary>
        /// Polls every `HistorialLoadCheckInterval` until `_isLoadingHistorial` turns false or
        /// `HistorialLoadTimeout` elapses. On timeout it returns normally without an error, so
        /// callers continue even if a load is still running.
        /// </summary>
        private async Task WaitForHistorialCargaAsync()
        {
            if (!_isLoadingHistorial)
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            while (_isLoadingHistorial && stopwatch.Elapsed < HistorialLoadTimeout)
            {
                await Task.Delay(HistorialLoadCheckInterval);
            }
        }

        private void SetHistorialBusy(bool busy)
        {
            if (HistorialBusyOverlay != null)
            {
                HistorialBusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Does nothing if the tabs are absent or the history tab is not visible, so a collapsed
        /// tab is never selected programmatically.
        /// </summary>
        private void SeleccionarTabHistorial()
        {
            if (tabInformes == null || tabHistorial == null)
            {
                return;
            }

            if (tabHistorial.Visibility != Visibility.Visible)
            {
                return;
            }

            if (!ReferenceEquals(tabInformes.SelectedItem, tabHistorial))
            {
                tabInformes.SelectedItem = tabHistorial;
            }
        }

        /// <summary>
        /// Returns silently when reprocessing is unavailable or permission is missing. The start
        /// date comes from the pending and failed AFIP vouchers, and the end date is today.
        /// </summary>
        public async Task OpenHistorialConProblemasAfipAsync()
        {
            if (!ReprocesoAfipDisponible) return;
            // Re-runs the whole method on the UI thread; `Unwrap` makes the caller wait for the
            // inner asynchronous run to finish, not just for it to be dispatched.
            if (!Dispatcher.CheckAccess()) { await Dispatcher.InvokeAsync(OpenHistorialConProblemasAfipAsync).Task.Unwrap(); return; }
            if (!IsLoaded) await WaitForControlLoadedAsync();
            if (!await _permissionService.HasPermissionAsync("Informes.Historial")) return;
            SeleccionarTabHistorial();
            var desde = await DesdeComprobantesConProblemaAsync(_dbHelper, DateTime.Today, CancellationToken.None);
            PrepararHistorialComprobantesConProblema(desde);
            await BuscarHistorialAsync(null);
        }

        /// <summary>
        /// The filters are rewritten inside try/finally, so `_suspendHistorialFilters` is cleared
        /// even if resetting fails. The temporary sale, remito and document filters are cleared so
        /// they do not narrow the problem-voucher search.
        /// </summary>
        private void PrepararHistorialComprobantesConProblema(DateTime desde)
        {
            _suspendHistorialFilters = true;
            try
            {
                RestablecerFiltrosHistorial(desde, DateTime.Today);
                SincronizarFiltroComprobantesConProblema(activo: true);
            }
            finally
            {
                _suspendHistorialFilters = false;
            }

            _ventaIdFiltroTemporal = null;
            _ventaOrigenIdFiltroTemporal = null;
            _remitoOrigenIdFiltroTemporal = null;
            _historialDocumentReference = null;
            PersistirFechasHistorial();
        }

        /// <summary>
        /// Starts one month before `hoy`. Each pending or failed voucher can move the start back to
        /// the day before its local creation date. Then up to
        /// `MaxVentasConsultadasPorPeriodoProblemas` distinct positive sale ids are looked up, and
        /// the start can move to a sale's date. Example: a voucher created 40 days ago moves the
        /// start to 41 days ago, and its sale dated 45 days ago moves it to 45 days ago.
        /// </summary>
        internal static async Task<DateTime> DesdeComprobantesConProblemaAsync(IDatabaseHelper db, DateTime hoy, CancellationToken ct)
        {
            var desde = hoy.Date.AddMonths(-1);
            try
            {
                var pendientes = await db.GetAfipPendientesAsync(ct);
                var errores = await db.GetAfipErroresAsync(ct);
                var pendings = pendientes.Concat(errores).ToList();
                foreach (var pending in pendings)
                {
                    // Any Kind other than Local, including Unspecified, is treated as UTC and
                    // converted to local time before the date is taken.
                    var localDate = (pending.FechaCreacion.Kind == DateTimeKind.Local
                        ? pending.FechaCreacion
                        : DateTime.SpecifyKind(pending.FechaCreacion, DateTimeKind.Utc).ToLocalTime()).Date;
                    var lowerBound = localDate.AddDays(-1);
                    if (lowerBound < desde) desde = lowerBound;
                }

                // Each sale id costs one header query, so the number of lookups is capped.
                foreach (var ventaId in pendings.Select(p => p.VentaId).Where(id => id > 0).Distinct().Take(MaxVentasConsultadasPorPeriodoProblemas))
                {
                    var venta = await db.GetVentaCabeceraAsync(ventaId, ct);
                    if (venta != null && venta.FechaHora.Date < desde) desde = venta.FechaHora.Date;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Advertencia("Informes", "PeriodoComprobantesConProblema", "No se pudo leer desde cuándo hay comprobantes con problema; se usa el último mes.", "FALLA", null, null, null, null, new Dictionary<string, string?> { ["ExceptionType"] = ex.GetType().Name });
            }
            return desde;
        }

        /// <summary>
        /// The cash-box destination has its own path. Of the other destinations, only Graficos and
        /// Productos have their own tab; every other value opens the history tab. Without the
        /// matching permission, no tab is selected.
        /// </summary>
        internal async Task MostrarSeccionInicioAsync(InicioDestino destino, InicioCajaSesion? sesion = null)
        {
            if (!IsLoaded)
            {
                await WaitForControlLoadedAsync();
            }

            if (destino == InicioDestino.InformesCaja)
            {
                if (!await _permissionService.HasPermissionAsync("Informes.Caja")) return;
                tabCaja.IsSelected = true;
                // The cash-report control is loaded if needed before it is looked up. With a
                // session, that session is shown; otherwise the method shows closings with
                // differences over seven days (today minus 6 through today).
                CargarCajaInformesSiHaceFalta();
                var control = cajaInformeHost.Children.OfType<CajaInformesControl>().FirstOrDefault();
                if (control != null)
                {
                    if (sesion != null) await control.MostrarSesionAsync(sesion.Id, sesion.FechaApertura, sesion.FechaCierre);
                    else await control.MostrarCierresConDiferenciaAsync(DateTime.Today.AddDays(-6), DateTime.Today);
                }
                return;
            }

            var tab = destino == InicioDestino.Graficos ? tabGraficos : destino == InicioDestino.Productos ? tabPorProducto : tabHistorial;
            var permiso = destino == InicioDestino.Graficos ? "Informes.Graficos" : destino == InicioDestino.Productos ? "Informes.PorProducto" : "Informes.Historial";
            if (await _permissionService.HasPermissionAsync(permiso)) tab.IsSelected = true;
        }

        /// <summary>
        /// Opens the history tab on the day of one sale, filtered by its number. It then selects
        /// the sale and can open its detail view. Non-positive ids are ignored.
        /// </summary>
        public async Task MostrarVentaDesdeCodigoAsync(long ventaId, string? numeroInterno, bool abrirDetalle)
        {
            if (ventaId <= 0)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => MostrarVentaDesdeCodigoAsync(ventaId, numeroInterno, abrirDetalle));
                return;
            }

            if (!IsLoaded)
            {
                // This flag is set before waiting, so it is already in place when the control
                // finishes loading.
                _skipNextAutoHistorialLoad = true;
                await WaitForControlLoadedAsync();
            }

            if (!await _permissionService.HasPermissionAsync("Informes.Historial"))
            {
                return;
            }

            SeleccionarTabHistorial();

            // Waits for any load in progress, so the search below does not overlap it.
            await WaitForHistorialCargaAsync();

            var venta = await _dbHelper.GetVentaCabeceraAsync(ventaId);
            if (venta == null)
            {
                LimpiarVentaFiltroTemporal();
                CustomMessageBox.Show("No se encontró la venta indicada en la base de datos.", "Historial", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var fechaLocal = venta.FechaHora;

            // The date range is narrowed to the sale's day and the number box is filled while
            // suspended, so `ApplyHistorialFilters` ignores these edits and only the explicit
            // search below runs.
            _suspendHistorialFilters = true;
            RestablecerFiltrosHistorial(fechaLocal.Date, fechaLocal.Date);

            if (txtBuscarNumero != null)
            {
                // A non-blank `numeroInterno` argument wins, trimmed; otherwise the sale's own
                // number is used, or empty text.
                var texto = !string.IsNullOrWhiteSpace(numeroInterno) ? numeroInterno!.Trim() : venta.NumeroInterno ?? string.Empty;
                txtBuscarNumero.Text = texto;
            }

            _suspendHistorialFilters = false;

            PersistirFechasHistorial();

            // These are set before searching and are read by `SeleccionarVentaObjetivoAsync` after
            // the results arrive.
            _ventaIdFiltroTemporal = ventaId;
            _abrirDetalleVentaForzado = abrirDetalle;

            await WaitForHistorialCargaAsync();

            await BuscarHistorialAsync(null);

            await SeleccionarVentaObjetivoAsync(fechaLocal);
        }

        /// <summary>
        /// Returns true only if, after the search, the list holds a remito whose `VentaOrigenId` is
        /// the sale or whose `RemitoId` is the given `RemitoOrigenId`. The origin scope and
        /// `_historialDocumentReference` are set before the argument is checked.
        /// </summary>
        public async Task<bool> MostrarRemitosAsociadosAsync(VentaRemitosFiltro filtro)
        {
            using var origin = DocumentOriginScope.Use(filtro);
            _historialDocumentReference = filtro;

            if (filtro == null || filtro.VentaId <= 0)
            {
                return false;
            }

            if (!Dispatcher.CheckAccess())
            {
                // The outer await yields the inner `Task<bool>` from the dispatcher; the inner
                // await gets its result.
                return await await Dispatcher.InvokeAsync(() => MostrarRemitosAsociadosAsync(filtro));
            }

            if (!IsLoaded)
            {
                _skipNextAutoHistorialLoad = true;
                await WaitForControlLoadedAsync();
            }

            // Both the remito permission and the history permission are required.
            if (!await _permissionService.HasPermissionAsync("Informes.VerRemitos") ||
                !await _permissionService.HasPermissionAsync("Informes.Historial"))
            {
                return false;
            }

            SeleccionarTabHistorial();

            await WaitForHistorialCargaAsync();

            // The reference date comes from the filter, then from the sale header. If neither
            // gives one, the start date falls back to one month before today.
            var fechaVentaReferencia = filtro.FechaVenta;
            if (!fechaVentaReferencia.HasValue)
            {
                var venta = await _dbHelper.GetVentaCabeceraAsync(filtro.VentaId);
                fechaVentaReferencia = venta?.FechaHora;
            }

            var remitosAsociados = await CargarRemitosAsociadosAsync(filtro.VentaId);

            var hoy = DateTime.Today;
            var desde = fechaVentaReferencia?.Date ?? hoy.AddMonths(-1);

            // Example: a sale from 10 days ago with its oldest remito from 20 days ago gives a
            // range from 20 days ago through today. If the start is later than today, the end is
            // raised to match it.
            DateTime? fechaRemitoMasAntigua = remitosAsociados.Count > 0
                ? remitosAsociados.Min(remito => remito.FechaHora).Date
                : null;

            if (fechaRemitoMasAntigua.HasValue && fechaRemitoMasAntigua.Value < desde)
            {
                desde = fechaRemitoMasAntigua.Value;
            }

            var hasta = hoy;
            if (hasta < desde)
            {
                hasta = desde;
            }

            _suspendHistorialFilters = true;
            try
            {
                RestablecerFiltrosHistorial(desde, hasta);

                // The Remitos item is chosen only while it is visible; otherwise the fiscal filter
                // keeps its reset value.
                if (cmbItemRemitos.Visibility == Visibility.Visible)
                {
                    cmbFiscal.SelectedItem = cmbItemRemitos;
                }
            }
            finally
            {
                _suspendHistorialFilters = false;
            }

            // The single-sale target is cleared so `SeleccionarVentaObjetivoAsync` cannot act on a
            // stale id, and the remito origin filters are set instead.
            _ventaIdFiltroTemporal = null;
            _abrirDetalleVentaForzado = false;
            _ventaOrigenIdFiltroTemporal = filtro.VentaId;
            _remitoOrigenIdFiltroTemporal = filtro.RemitoOrigenId;

            PersistirFechasHistorial();

            await BuscarHistorialAsync(null);

            var remitoRelacionadoEncontrado = HistorialVentasList?.Any(item =>
                item.EsRemito &&
                ((item.VentaOrigenId == filtro.VentaId) ||
                 (filtro.RemitoOrigenId.HasValue && item.RemitoId == filtro.RemitoOrigenId.Value))) == true;

            if (!remitoRelacionadoEncontrado)
            {
                CustomMessageBox.Show("No se encontraron remitos asociados a esta venta dentro del historial.", "Remitos", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return remitoRelacionadoEncontrado;
        }

        /// <summary>
        /// No-op without a target. It looks for a non-note row with the target sale id and, if none
        /// is found, widens the range once and searches again. If the row is still missing, it
        /// shows a message; otherwise it selects the row and scrolls to it.
        /// </summary>
        private async Task SeleccionarVentaObjetivoAsync(DateTime fechaReferencia)
        {
            if (!_ventaIdFiltroTemporal.HasValue)
            {
                return;
            }

            var objetivo = _ventaIdFiltroTemporal.Value;
            var item = HistorialVentasList?.FirstOrDefault(v => !v.EsNota && v.VentaId == objetivo);

            if (item == null)
            {
                var expandio = await IntentarExpandirRangoHistorialAsync(objetivo, fechaReferencia);
                if (expandio)
                {
                    item = HistorialVentasList?.FirstOrDefault(v => !v.EsNota && v.VentaId == objetivo);
                }
            }

            if (item == null)
            {
                CustomMessageBox.Show("La venta seleccionada no está disponible dentro del rango consultado.", "Historial", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (dgHistorialVentas != null)
            {
                dgHistorialVentas.SelectedItem = item;
                dgHistorialVentas.ScrollIntoView(item);
            }

            if (_abrirDetalleVentaForzado)
            {
                _abrirDetalleVentaForzado = false;
                // Background priority lets the grid finish selecting and scrolling before the
                // detail opens. The call is not awaited, so this method returns first.
                Dispatcher.BeginInvoke(new Func<Task>(async () => await MostrarVentaDetalleAsync(item)), System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                _abrirDetalleVentaForzado = false;
            }
        }

        /// <summary>
        /// Sets the range to one day either side of the reference date; near `DateTime.MinValue`
        /// and `MaxValue` the bounds are clamped so they cannot overflow. Example: a reference day
        /// D gives D-1 through D+1. If that range is already set, it returns false without
        /// searching again.
        /// </summary>
        private async Task<bool> IntentarExpandirRangoHistorialAsync(long ventaId, DateTime fechaReferencia)
        {
            if (dpHistorialDesde == null || dpHistorialHasta == null)
            {
                return false;
            }

            var fecha = fechaReferencia.Date;
            DateTime desde = fecha > DateTime.MinValue.AddDays(1) ? fecha.AddDays(-1) : DateTime.MinValue.Date;
            DateTime hasta = fecha < DateTime.MaxValue.AddDays(-1) ? fecha.AddDays(1) : DateTime.MaxValue.Date;

            var desdeActual = dpHistorialDesde.SelectedDate?.Date;
            var hastaActual = dpHistorialHasta.SelectedDate?.Date;
            if (desdeActual == desde && hastaActual == hasta)
            {
                return false;
            }

            _suspendHistorialFilters = true;
            dpHistorialDesde.SelectedDate = desde;
            dpHistorialHasta.SelectedDate = hasta;
            _suspendHistorialFilters = false;

            PersistirFechasHistorial();

            await WaitForHistorialCargaAsync();

            await BuscarHistorialAsync(null);

            // True only if the target sale now appears as a non-note row.
            return HistorialVentasList?.Any(v => !v.EsNota && v.VentaId == ventaId) == true;
        }

        /// <summary>
        /// Tries invariant culture first, then the current culture, then the four exact formats,
        /// and returns null if all fail. A compact value in yyyyMMdd form, for example, reaches the
        /// exact formats when the general parses reject it.
        /// </summary>
        private static DateTime? TryParseFecha(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            if (DateTime.TryParse(
                    valor,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                    out var parsedFecha) ||
                DateTime.TryParse(
                    valor,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                    out parsedFecha))
            {
                // `AssumeLocal` marks the result as Local; here the Kind is reset to Unspecified,
                // and the same is done for the exact formats.
                return DateTime.SpecifyKind(parsedFecha, DateTimeKind.Unspecified);
            }

            string[] formatosAlternativos = { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyyMMddHHmmss", "yyyyMMdd" };
            foreach (var formato in formatosAlternativos)
            {
                if (DateTime.TryParseExact(valor, formato, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out parsedFecha))
                {
                    return DateTime.SpecifyKind(parsedFecha, DateTimeKind.Unspecified);
                }
            }

            return null;
        }

        /// <summary>
        /// Ignored before load and while the filters are being rewritten in code. Otherwise the
        /// running read's token is cancelled first, and a new search is handed to
        /// `_historialFilterDebouncer`.
        /// </summary>
        private void ApplyHistorialFilters()
        {
            if (!IsLoaded || _suspendHistorialFilters)
            {
                return;
            }

            _historialReadCts?.Cancel();
            _historialFilterDebouncer.RunAsync(_ => BuscarHistorialAsync(null));
        }

        /// <summary>
        /// True only for notes whose `NotaTipo` contains "Credito" or "Debito", ignoring case and
        /// accents (`IgnoreNonSpace`). So "Nota de Crédito" and "DÉBITO" both match. A blank type
        /// gives false.
        /// </summary>
        private static bool EsNotaCreditoODebito(VentaHistorialItem item)
        {
            if (item == null || !item.EsNota)
            {
                return false;
            }

            var tipoNota = item.NotaTipo?.Trim();
            if (string.IsNullOrEmpty(tipoNota))
            {
                return false;
            }

            var compareInfo = CultureInfo.InvariantCulture.CompareInfo;
            var opciones = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

            var tieneCredito = compareInfo.IndexOf(tipoNota, "Credito", opciones) >= 0;
            var tieneDebito = compareInfo.IndexOf(tipoNota, "Debito", opciones) >= 0;

            return tieneCredito || tieneDebito;
        }

    }
}
