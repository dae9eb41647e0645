/*
 * Shows a profit report for a chosen date range. It builds a GananciaConsulta from the date
 * pickers, the grouping combo and an optional branch, and asks the database helper for the report.
 * The report fills the summary tiles, chart, period table and rankings, and a separate detail read
 * then fills the alert and analysis cards. A version counter and two cancellation sources let only
 * the newest load reach the screen, while the _actualizando flag keeps change handlers quiet when
 * the code sets controls itself. The sequence starts on Loaded: one permission check, then a
 * preset, then CargarAsync, Aplicar and the background detail load; drill-downs to history,
 * accounts or cash are raised as events for the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas.Exportacion;
using sistemaStock.Ventanas.Ganancias;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// El informe de ganancias. Responde a qué se gana sobre el costo cargado
    /// del producto, no a cuánto saca la caja.
    ///
    /// Todo el cálculo está en <see cref="GananciasPresentacion"/>; este control
    /// no calcula nada, solo arma la consulta y vuelca el resultado en la pantalla.
    /// </summary>
    public partial class GananciasInformesControl : UserControl
    {
        /// <summary>
        /// Every read and write of the report, detail, products and settings goes through this
        /// helper; the constructor rejects null.
        /// </summary>
        private readonly IDatabaseHelper _db;
        /// <summary>
        /// Permission check awaited once in IniciarAsync; if it throws, the result counts as a
        /// denial.
        /// </summary>
        private readonly Func<Task<bool>> _puedeVer;
        /// <summary>
        /// Source of "today" for preset ranges, the query's Hoy value and the month card; the
        /// internal constructor can inject it, otherwise the time helper's Now truncated to the
        /// date is used.
        /// </summary>
        private readonly Func<DateTime> _hoy;

        /// <summary>
        /// Starts at EsteMes, the same preset IniciarAsync selects, so the highlighted button
        /// matches the first load.
        /// </summary>
        private GananciasPeriodoPreset _preset = GananciasPeriodoPreset.EsteMes;
        /// <summary>
        /// Last report passed to Aplicar; it stays null until a load succeeds, and every handler
        /// that reads it returns early while it is null.
        /// </summary>
        private GananciaReporte? _reporte;
        /// <summary>
        /// Branch list taken from the last report loaded without a branch filter, so picking one
        /// branch does not shrink the combo to that single branch.
        /// </summary>
        private IReadOnlyList<GananciaGrupo> _sucursales = Array.Empty<GananciaGrupo>();
        /// <summary>
        /// IVA question currently on screen; Ninguno means none is shown and ResponderAsync does
        /// nothing.
        /// </summary>
        private GananciasPasoIva _pasoIva = GananciasPasoIva.Ninguno;
        /// <summary>
        /// True while the question was opened from the settings button; while it is set, a reload
        /// leaves the shown question alone instead of jumping to the first pending step.
        /// </summary>
        private bool _editandoAjustes;
        /// <summary>
        /// Set on the first IniciarAsync so that later Loaded events do not repeat the permission
        /// check and load; before it is set the selection handlers ignore changes.
        /// </summary>
        private bool _iniciado;
        /// <summary>
        /// Raised while this code itself assigns dates, grouping or branch items, so the matching
        /// change handlers do not each start their own load.
        /// </summary>
        private bool _actualizando;
        /// <summary>
        /// Incremented by every CargarAsync; a report or detail is applied only if the version
        /// captured at its start still equals this value.
        /// </summary>
        private int _version;
        /// <summary>
        /// Becomes true on the first applied report and stays true; it selects the error text that
        /// says earlier figures remain visible.
        /// </summary>
        private bool _tieneDatos;
        /// <summary>
        /// Token source of the report read in flight; a new load cancels it, and it is cleared only
        /// by the load that created it.
        /// </summary>
        private CancellationTokenSource? _lectura;
        /// <summary>
        /// Returns the cloud or offline mode for the warning banner; the constructor points it at
        /// the hybrid helper's runtime snapshot, and a null result or exception means no banner.
        /// </summary>
        internal Func<CloudOfflineMode?>? ModoConexion { get; set; }
        /// <summary>
        /// Tells SucursalesSeleccionables whether data is scoped by branch; the default swallows
        /// helper exceptions and answers false.
        /// </summary>
        internal Func<bool> AlcancePorSucursal { get; set; } = LeerAlcancePorSucursal;
        /// <summary>
        /// Raised with a date range, and optionally a seller name, when the user asks for the sales
        /// history behind a period, chart point or seller row.
        /// </summary>
        internal event Action<GananciasHistorialSolicitud>? HistorialSolicitado;
        internal event Action? CuentasCorrientesSolicitadas;
        /// <summary>
        /// Raised with the report range when an alert or the cash bridge asks for cash movements.
        /// </summary>
        internal event Action<GananciasCajaSolicitud>? CajaMovimientosSolicitados;
        /// <summary>
        /// Replaceable message sink; the default shows an OK-only box with the given title and
        /// icon.
        /// </summary>
        internal Action<string, string, MessageBoxImage> Avisar { get; set; } =
            (texto, titulo, imagen) => CustomMessageBox.Show(texto, titulo, MessageBoxButton.OK, imagen);

        /// <summary>
        /// Key of the visible ranking table; it must match the keys in MostrarRanking and the
        /// button tags read by Ranking_Click.
        /// </summary>
        private string _ranking = "Categorias";
        /// <summary>
        /// Token source of the detail read; CargarAsync cancels it before starting a new report.
        /// </summary>
        private CancellationTokenSource? _detalleCts;
        /// <summary>
        /// Latest detail load, kept so EsperarDetalleAsync can await it; starts completed so
        /// waiting before any load returns at once.
        /// </summary>
        private Task _detalleTarea = Task.CompletedTask;
        /// <summary>
        /// Detail last applied; LimpiarDetalle resets it to null whenever a new report is applied.
        /// </summary>
        private GananciaDetalle? _detalle;

        /// <summary>
        /// Parameterless constructor used from XAML; it resolves the database and permission from
        /// the application container, with designer-safe fallbacks.
        /// </summary>
        public GananciasInformesControl()
            : this(ResolverBase(), ResolverPermiso())
        {
        }

        /// <summary>
        /// Main constructor. Both dependencies are required, and the clock is optional.
        /// </summary>
        internal GananciasInformesControl(
            IDatabaseHelper db, Func<Task<bool>> puedeVer, Func<DateTime>? hoy = null)
        {
            // Runs first because every following step touches named controls created by the XAML.
            InitializeComponent();
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _puedeVer = puedeVer ?? throw new ArgumentNullException(nameof(puedeVer));
            _hoy = hoy ?? (static () => ArgentinaTimeHelper.Now.Date);
            // The lambda reads the runtime each time the banner is refreshed, so a mode change
            // after construction is picked up on the next load.
            ModoConexion = () =>
                CloudOfflineHybridDatabaseHelper.GetRuntime(_db)?.Snapshot.Mode;

            // Columns are built before any ItemsSource is assigned, and the preset and ranking
            // buttons get their initial look before data arrives.
            ConstruirColumnas();
            ActualizarPresets();
            MostrarRanking();

            // In the designer nothing is loaded; at run time the first load waits until the
            // control is in the visual tree.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += async (_, _) => await IniciarAsync();
            }
        }

        private static IDatabaseHelper ResolverBase()
        {
            // The designer, a missing container or an unregistered helper all yield the null
            // helper, so the control never holds a null database.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()) ||
                App.ServiceProvider == null)
            {
                return new NullDatabaseHelper();
            }

            return App.ServiceProvider.GetService(typeof(IDatabaseHelper))
                   as IDatabaseHelper
                   ?? new NullDatabaseHelper();
        }

        /// <summary>
        /// Sin el permiso de ver ganancias el informe no carga nada. En diseño y
        /// sin contenedor niega siempre.
        /// </summary>
        private static Func<Task<bool>> ResolverPermiso()
        {
            // Permission follows the same designer and container rules as the database, and a
            // missing PermissionService also denies.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()) ||
                App.ServiceProvider == null)
            {
                return () => Task.FromResult(false);
            }

            if (App.ServiceProvider.GetService(typeof(PermissionService))
                is PermissionService permisos)
            {
                return () => AccessControlHelper.PuedeVerGananciasAsync(permisos);
            }

            return () => Task.FromResult(false);
        }

        /// <summary>
        /// Any exception from the branch-context helper is read as "not scoped by branch".
        /// </summary>
        private static bool LeerAlcancePorSucursal()
        {
            try
            {
                return SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
            }
            catch
            {
                return false;
            }
        }

        private static CultureInfo Cultura => CurrencyFormatter.LocalCulture;

        // ------------------------------------------------------------------
        // Carga
        // ------------------------------------------------------------------

        internal async Task IniciarAsync()
        {
            // Only the first call does anything; the flag is set before the await, so a second
            // Loaded during the permission check also returns.
            if (_iniciado)
            {
                return;
            }

            _iniciado = true;
            bool puede;
            try
            {
                puede = await _puedeVer();
            }
            catch (Exception ex)
            {
                AppLog.Error("Ganancias", "Permiso",
                    "No se pudo verificar el permiso de Ganancias.", ex);
                puede = false;
            }

            // On denial the whole control is disabled and a neutral, non-error message is shown;
            // no report query is issued.
            if (!puede)
            {
                IsEnabled = false;
                MostrarEstado("No tenés permiso para ver las ganancias.", error: false);
                return;
            }

            // The first load always uses the current month, whatever the pickers hold.
            await SeleccionarPresetAsync(GananciasPeriodoPreset.EsteMes);
        }

        /// <summary>
        /// The button's Tag must be a preset enum name; anything else is ignored.
        /// </summary>
        private async void Preset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button boton && boton.Tag is string tag &&
                Enum.TryParse(tag, out GananciasPeriodoPreset preset))
            {
                await SeleccionarPresetAsync(preset);
            }
        }

        /// <summary>
        /// Sets the dates and grouping under _actualizando so the picker and combo handlers stay
        /// quiet, then runs a single load at the end.
        /// </summary>
        internal async Task SeleccionarPresetAsync(GananciasPeriodoPreset preset)
        {
            _preset = preset;
            _actualizando = true;
            try
            {
                // A fixed preset overwrites both dates with its range and picks the grouping
                // GananciasPresentacion suggests for it.
                if (preset != GananciasPeriodoPreset.Personalizado)
                {
                    var (desde, hasta) = GananciasPresentacion.RangoDe(preset, _hoy());
                    dpDesde.SelectedDate = desde;
                    dpHasta.SelectedDate = hasta;
                    SeleccionarAgrupacion(GananciasPresentacion.AgrupacionSugerida(preset));
                }
                else if (!dpDesde.SelectedDate.HasValue || !dpHasta.SelectedDate.HasValue)
                {
                    var (desde, hasta) = GananciasPresentacion.RangoDe(
                        GananciasPeriodoPreset.EsteMes, _hoy());
                    dpDesde.SelectedDate = desde;
                    dpHasta.SelectedDate = hasta;
                }

                pnlCustom.Visibility = preset == GananciasPeriodoPreset.Personalizado
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            finally
            {
                // Cleared in finally so a throwing date setter cannot leave every change handler
                // disabled.
                _actualizando = false;
            }

            ActualizarPresets();
            await CargarAsync();
        }

        /// <summary>
        /// The chosen preset's button drops its outlined style and falls back to its default one,
        /// which marks it as selected.
        /// </summary>
        private void ActualizarPresets()
        {
            foreach (var boton in new[]
            {
                btnPresetHoy, btnPresetSemana, btnPresetMes,
                btnPresetMesPasado, btnPresetAnio, btnPresetCustom,
            })
            {
                bool actual = boton.Tag is string tag &&
                              Enum.TryParse(tag, out GananciasPeriodoPreset preset) &&
                              preset == _preset;
                if (actual)
                {
                    boton.ClearValue(FrameworkElement.StyleProperty);
                }
                else
                {
                    boton.SetResourceReference(FrameworkElement.StyleProperty,
                        "PriratoOutlinedButtonStyle");
                }

                // Screen readers get "Período elegido" on the selected button; the other buttons
                // have their help text emptied.
                AutomationProperties.SetHelpText(boton, actual ? "Período elegido" : string.Empty);
            }
        }

        private GananciaAgrupacion AgrupacionElegida()
        {
            // No selection or an unknown tag falls back to Dia.
            return (cmbVerPor.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
            {
                "Semana" => GananciaAgrupacion.Semana,
                "Mes" => GananciaAgrupacion.Mes,
                _ => GananciaAgrupacion.Dia,
            };
        }

        private void SeleccionarAgrupacion(GananciaAgrupacion agrupacion)
        {
            string tag = agrupacion switch
            {
                GananciaAgrupacion.Semana => "Semana",
                GananciaAgrupacion.Mes => "Mes",
                _ => "Dia",
            };
            // If no combo item carries the tag, the current selection is left unchanged.
            var item = cmbVerPor.Items.OfType<ComboBoxItem>().FirstOrDefault(
                i => string.Equals(i.Tag?.ToString(), tag, StringComparison.Ordinal));
            if (item != null)
            {
                cmbVerPor.SelectedItem = item;
            }
        }

        private async void CmbVerPor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made by the code itself, or made before the first load, do not trigger a
            // query.
            if (_actualizando || !_iniciado)
            {
                return;
            }

            await CargarAsync();
        }

        private async void CmbSucursal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_actualizando || !_iniciado)
            {
                return;
            }

            await CargarAsync();
        }

        /// <summary>
        /// Cambiar la fecha a mano es elegir un rango propio. Si queda al revés se
        /// corrige solo, sin un aviso por cada dígito que se tipea.
        /// </summary>
        private async void DpFecha_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic date changes and changes before the first load are ignored here.
            if (_actualizando || !_iniciado)
            {
                return;
            }

            // Nothing is loaded while either date is empty, such as midway through typing.
            if (!dpDesde.SelectedDate.HasValue || !dpHasta.SelectedDate.HasValue)
            {
                return;
            }

            var desde = dpDesde.SelectedDate.Value.Date;
            var hasta = dpHasta.SelectedDate.Value.Date;
            // An inverted range is corrected by moving the other picker to the date just changed:
            // with desde 10 and hasta changed to 3, desde becomes 3. The correction runs under
            // _actualizando so it does not start a load of its own.
            if (desde > hasta)
            {
                _actualizando = true;
                try
                {
                    if (sender == dpHasta)
                    {
                        dpDesde.SelectedDate = hasta;
                    }
                    else
                    {
                        dpHasta.SelectedDate = desde;
                    }
                }
                finally
                {
                    _actualizando = false;
                }
            }

            await CargarAsync();
        }

        private int? SucursalElegida()
        {
            // Null means "all branches": the panel is hidden, nothing is selected, the "Todas"
            // entry with an empty key is selected, or the key is not an integer.
            if (pnlSucursal.Visibility != Visibility.Visible ||
                cmbSucursal.SelectedItem is not GananciaGrupo sucursal ||
                string.IsNullOrEmpty(sucursal.Clave))
            {
                return null;
            }

            return int.TryParse(
                sucursal.Clave, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var id)
                ? id
                : (int?)null;
        }

        // ------------------------------------------------------------------
        // Carga y aplicación
        // ------------------------------------------------------------------

        internal async Task CargarAsync()
        {
            // A missing date falls back to today, so the query always has a range.
            var desde = (dpDesde.SelectedDate ?? _hoy()).Date;
            var hasta = (dpHasta.SelectedDate ?? _hoy()).Date;

            // Rankings and comparisons are always requested, and Hoy comes from the same clock as
            // the preset ranges.
            var consulta = new GananciaConsulta
            {
                Desde = desde,
                Hasta = hasta,
                Agrupacion = AgrupacionElegida(),
                SucursalId = SucursalElegida(),
                IncluirRankings = true,
                IncluirComparaciones = true,
                Hoy = _hoy(),
            };

            // Any earlier report read is cancelled before the new one starts.
            _lectura?.Cancel();
            // El detalle del período anterior ya no sirve: sin esto, el informe
            // de un período podía recibir el detalle de otro.
            _detalleCts?.Cancel();
            var cts = new CancellationTokenSource();
            _lectura = cts;
            // The version is captured before the await and checked after it, so a slower earlier
            // request can never overwrite a newer one.
            var version = ++_version;
            MostrarEstado("Cargando…", error: false);

            try
            {
                var reporte = await _db.GetGananciaReporteAsync(consulta, cts.Token);
                // Results from a superseded or cancelled request are dropped without touching the
                // screen.
                if (version != _version || cts.IsCancellationRequested)
                {
                    return;
                }

                // Only a query without a branch filter may refresh the remembered branch list.
                Aplicar(reporte, sinFiltroDeSucursal: consulta.SucursalId == null);
                // The detail load is started without awaiting it, so the main figures appear
                // first; the task is kept for EsperarDetalleAsync.
                _detalleTarea = CargarDetalleAsync(consulta, version);
            }
            catch (OperationCanceledException)
            {
                // El usuario cambió los filtros mientras se calculaba.
            }
            catch (Exception ex)
            {
                // Errors from a request that has already been superseded are dropped, so they
                // cannot overwrite the newer load's state.
                if (version != _version)
                {
                    return;
                }

                AppLog.Error("Ganancias", "CargarReporte",
                    "No se pudo cargar el informe de ganancias.", ex);

                // Si el informe ya está en pantalla con datos, se conservan.
                MostrarEstado(_tieneDatos
                        ? "No se pudo cargar el período elegido. Se siguen mostrando " +
                          "los datos anteriores; volvé a intentar."
                        : "No se pudo cargar las ganancias. Volvé a intentar.",
                    error: true);
            }
            finally
            {
                // A newer load may already have replaced the token source; only the load that
                // created it clears it.
                if (ReferenceEquals(_lectura, cts))
                {
                    _lectura = null;
                }
            }
        }

        /// <summary>
        /// A null or empty text hides the status line; error selects the danger brush and otherwise
        /// the muted brush, both as resource references that follow theme changes.
        /// </summary>
        private void MostrarEstado(string? texto, bool error)
        {
            tbEstado.Text = texto ?? string.Empty;
            tbEstado.Visibility = string.IsNullOrEmpty(texto)
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (error)
            {
                tbEstado.SetResourceReference(TextBlock.ForegroundProperty, "AppDangerForegroundBrush");
            }
            else
            {
                tbEstado.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
            }
        }

        /// <summary>
        /// Turns a report into screen state: the detail is cleared first, then banners, summary,
        /// tiles, chart, table and rankings are filled, and product images are started last.
        /// </summary>
        private void Aplicar(GananciaReporte reporte, bool sinFiltroDeSucursal)
        {
            _reporte = reporte;
            _tieneDatos = true;
            var cultura = Cultura;
            var hoy = _hoy();

            // Los productos del reporte anterior no aplican al nuevo: quedarían
            // navegables apuntando a un grupo que ya no está.
            LimpiarDetalle();

            // "No sales" needs all three at zero: the sale count, the sales total and the sales of
            // every period.
            bool sinMovimiento = reporte.Totales.CantidadVentas == 0 &&
                                 reporte.Totales.Ventas == 0 &&
                                 reporte.Periodos.All(p => p.Ventas == 0);
            MostrarEstado(sinMovimiento ? "No hay ventas en este período." : null, error: false);

            ActualizarAviso();
            ActualizarSucursales(reporte, sinFiltroDeSucursal);
            ActualizarPreguntaIva(reporte);

            bdResumen.Visibility = Visibility.Visible;
            // A one-day range reads "Día dd/MM/yyyy"; any longer range shows both ends.
            tbPeriodo.Text = reporte.Desde.Date == reporte.Hasta.Date
                ? $"Día {reporte.Desde:dd/MM/yyyy}"
                : $"Del {reporte.Desde:dd/MM/yyyy} al {reporte.Hasta:dd/MM/yyyy}";
            tbResumen.Text = GananciasPresentacion.Resumen(reporte, cultura);

            // Each optional line is hidden when its text is null or blank.
            PonerLinea(tbBase, GananciasPresentacion.EtiquetaBase(reporte));
            PonerLinea(tbSinCosto, GananciasPresentacion.LineaSinCosto(reporte, cultura));
            PonerLinea(tbSinIvaGestion, GananciasPresentacion.LineaSinIvaGestion(reporte, cultura));

            var totales = reporte.Totales;
            // The sales tile's explanation gains " Sin IVA." when the report was computed without
            // VAT.
            string aclaracion = "Tus ventas del período, sin presupuestos, con los descuentos y " +
                                "recargos repartidos, menos las notas de crédito y más las de débito." +
                                (reporte.CalculoSinIva ? " Sin IVA." : string.Empty);
            // Cost is the only tile that passes direccionConColor false; valorNegativo is true
            // only for a negative profit or margin.
            tileVentas.Mostrar(
                totales.Ventas.ToCurrencyClean(cultura),
                GananciasPresentacion.Chips(reporte, GananciasMetrica.Ventas, cultura),
                direccionConColor: true, valorNegativo: false, aclaracion);
            tileCosto.Mostrar(
                totales.Costo.ToCurrencyClean(cultura),
                GananciasPresentacion.Chips(reporte, GananciasMetrica.Costo, cultura),
                direccionConColor: false, valorNegativo: false,
                comoSeCalcula: "El costo que tenía cada producto el día que lo vendiste, por la " +
                            "cantidad. Si te devuelven mercadería que vuelve al stock, su " +
                            "costo se descuenta.");
            tileGanancia.Mostrar(
                totales.Ganancia.ToCurrencyClean(cultura),
                GananciasPresentacion.Chips(reporte, GananciasMetrica.Ganancia, cultura),
                direccionConColor: true, valorNegativo: totales.Ganancia < 0,
                comoSeCalcula: "Lo que vendiste menos lo que te costó. Lo vendido sin costo cargado " +
                            "no cuenta.");
            // Margin is shown through Porcentaje rather than the currency format used for amounts.
            tileMargen.Mostrar(
                GananciasPresentacion.Porcentaje(totales.Margen, cultura),
                GananciasPresentacion.Chips(reporte, GananciasMetrica.Margen, cultura),
                direccionConColor: true, valorNegativo: totales.Margen < 0,
                comoSeCalcula: "Qué parte de cada peso vendido te queda de ganancia.");
            tileUnidades.Mostrar(
                GananciasPresentacion.Cantidad(totales.Unidades, cultura),
                GananciasPresentacion.Chips(reporte, GananciasMetrica.Unidades, cultura),
                direccionConColor: true, valorNegativo: false);
            // The sale count uses N0 in the local culture, for example 1234 shown with that
            // culture's thousands separator.
            tileCantidadVentas.Mostrar(
                totales.CantidadVentas.ToString("N0", cultura),
                GananciasPresentacion.Chips(reporte, GananciasMetrica.CantidadVentas, cultura),
                direccionConColor: true, valorNegativo: false);
            PonerLinea(tbFrase, GananciasPresentacion.FraseComparacion(reporte), margenSuperior: 4);

            // The cards depend on the report only, not on the detail, so they are filled here.
            ActualizarSinCosto(reporte, cultura);
            ActualizarMes(reporte, cultura, hoy);
            bdGrafico.Visibility = Visibility.Visible;
            ActualizarGrafico(reporte, cultura);

            bdTabla.Visibility = Visibility.Visible;
            // Period rows come from GananciasPresentacion; their Desde and Hasta feed
            // PeriodoFila_Ver_Click.
            dgPeriodos.ItemsSource = GananciasPresentacion.Filas(reporte, cultura);
            ActualizarRankings(reporte, cultura);
            // Started without awaiting: rows are already shown, and images are added to them
            // later. It runs after the rankings and the no-cost list have their ItemsSource,
            // because Filas reads those sources.
            CompletarImagenesAsync(
                Filas<GananciaRankingFila>(dgProductos)
                    .Select<GananciaRankingFila, (int? ProductoId, GananciaFilaConImagen Fila)>(
                        f => (f.ProductoId, f))
                    .Concat(
                        Filas<GananciaSinCostoFila>(dgSinCosto)
                            .Select<GananciaSinCostoFila, (int? ProductoId, GananciaFilaConImagen Fila)>(
                                f => (f.ProductoId, f))),
                dgProductos, dgSinCosto);
        }

        /// <summary>
        /// Lo que una tabla está mostrando ahora: el origen que se le asignó, no
        /// todo lo cargado.
        /// </summary>
        private static IEnumerable<T> Filas<T>(ItemsControl tabla) =>
            tabla.ItemsSource as IEnumerable<T> ?? Enumerable.Empty<T>();

        /// <summary>
        /// Pinta cada tabla apenas llega el informe y completa las imágenes de los
        /// productos después: la imagen no merece frenar los números. Los
        /// productos se piden por id, en lotes.
        /// </summary>
        private async Task CompletarImagenesAsync(
            IEnumerable<(int? ProductoId, GananciaFilaConImagen Fila)> filas,
            params ItemsControl[] tablas)
        {
            // Materialised once because the pairs are read twice: once for the ids and once to
            // write the images.
            var lista = filas.ToList();
            // Only positive ids are requested, each once; rows without an id, or with zero or a
            // negative id, get no image.
            var ids = lista
                .Where(f => f.ProductoId is > 0)
                .Select(f => f.ProductoId!.Value)
                .Distinct()
                .ToArray();
            // Nothing to look up means no query and no refresh.
            if (ids.Length == 0)
            {
                return;
            }

            try
            {
                var productos = new Dictionary<int, Producto>();
                // Ids are sent in batches of 500; for example 1200 ids make three calls of 500,
                // 500 and 200.
                foreach (var lote in ids.Chunk(500))
                {
                    foreach (var producto in await _db.GetProductosPorIdsAsync(lote))
                    {
                        // Products are indexed by id, so several rows of the same product share
                        // one lookup.
                        productos[producto.Id] = producto;
                    }
                }

                bool cambio = false;
                foreach (var (productoId, fila) in lista)
                {
                    if (productoId is not { } id ||
                        !productos.TryGetValue(id, out var producto))
                    {
                        continue;
                    }

                    // A row is changed only when the product has an image URL or path; otherwise
                    // it keeps its current values.
                    if (!string.IsNullOrWhiteSpace(producto.ImagenUrl) ||
                        !string.IsNullOrWhiteSpace(producto.ImagenPath))
                    {
                        fila.ImagenUrl = producto.ImagenUrl;
                        fila.ImagenPath = producto.ImagenPath;
                        cambio = true;
                    }
                }

                // With no row changed, the tables are not refreshed.
                if (!cambio)
                {
                    return;
                }

                // Un refresco por tabla, no uno por fila.
                foreach (var tabla in tablas)
                {
                    // The image properties are set on the row objects directly, and the refresh
                    // makes each table re-read them.
                    tabla.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                // La imagen nunca tumba el informe.
                AppLog.Advertencia("Ganancias", "Imagenes",
                    "No se pudieron cargar las imágenes de los productos: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank text hides the block; the top margin defaults to 6 and the comparison sentence
        /// passes 4.
        /// </summary>
        private static void PonerLinea(TextBlock bloque, string texto, double margenSuperior = 6)
        {
            bloque.Text = texto ?? string.Empty;
            bloque.Visibility = string.IsNullOrWhiteSpace(texto)
                ? Visibility.Collapsed
                : Visibility.Visible;
            bloque.Margin = new Thickness(0, margenSuperior, 0, 0);
        }

        // ------------------------------------------------------------------
        // Avisos
        // ------------------------------------------------------------------

        private void ActualizarAviso()
        {
            CloudOfflineMode? modo = null;
            // The mode is read through the replaceable delegate; any failure leaves it null.
            try { modo = ModoConexion?.Invoke(); } catch { /* sin modo, no hay aviso */ }
            var texto = GananciasPresentacion.AvisoCopiaLocal(modo);
            tbAviso.Text = texto ?? string.Empty;
            // The banner shows only when AvisoCopiaLocal returns text for the current mode.
            bdAviso.Visibility = texto == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ActualizarSucursales(GananciaReporte reporte, bool sinFiltroDeSucursal)
        {
            // A branch-filtered report only knows its own branch, so the remembered list is kept
            // in that case.
            if (sinFiltroDeSucursal)
            {
                _sucursales = reporte.PorSucursal;
            }

            var opciones = GananciasPresentacion.SucursalesSeleccionables(
                _sucursales, AlcancePorSucursal());
            // Reassigning the items and selection would fire CmbSucursal_SelectionChanged; the
            // flag stops it from starting a load.
            _actualizando = true;
            try
            {
                // With nothing to choose, the selector is hidden and emptied, so SucursalElegida
                // returns null and later queries cover every branch.
                if (opciones.Count == 0)
                {
                    pnlSucursal.Visibility = Visibility.Collapsed;
                    cmbSucursal.ItemsSource = null;
                    return;
                }

                // The previous key is restored after the items are rebuilt; if that branch is
                // gone, selection falls back to "Todas", whose empty key means no filter.
                var previa = (cmbSucursal.SelectedItem as GananciaGrupo)?.Clave;
                var items = new List<GananciaGrupo>
                {
                    new GananciaGrupo { Clave = string.Empty, Nombre = "Todas" },
                };
                items.AddRange(opciones);
                cmbSucursal.ItemsSource = items;
                cmbSucursal.SelectedItem = items.FirstOrDefault(i => i.Clave == previa) ?? items[0];
                pnlSucursal.Visibility = Visibility.Visible;
            }
            finally
            {
                // Reset in finally, which also runs after the early return when there are no
                // options.
                _actualizando = false;
            }
        }

        // ------------------------------------------------------------------
        // Pregunta de IVA
        // ------------------------------------------------------------------

        private void ActualizarPreguntaIva(GananciaReporte reporte)
        {
            // The settings button appears only when there is at least one IVA step the user can
            // revisit.
            btnAjustes.Visibility = GananciasPresentacion.PrimerPasoEdicion(reporte) == GananciasPasoIva.Ninguno
                ? Visibility.Collapsed
                : Visibility.Visible;
            // While editing, a reload must not replace the question the user is answering.
            if (_editandoAjustes)
            {
                return;
            }

            // Outside edit mode, the first unanswered step is shown, or the panel hides when none
            // is left.
            MostrarPregunta(GananciasPresentacion.PrimerPasoPendiente(reporte), edicion: false);
        }

        /// <summary>
        /// Shows the question for a step; Ninguno hides the panel and always leaves edit mode, and
        /// the close button exists only in edit mode.
        /// </summary>
        private void MostrarPregunta(GananciasPasoIva paso, bool edicion)
        {
            _pasoIva = paso;
            _editandoAjustes = edicion && paso != GananciasPasoIva.Ninguno;
            if (paso == GananciasPasoIva.Ninguno)
            {
                bdPregunta.Visibility = Visibility.Collapsed;
                return;
            }

            var pregunta = GananciasPresentacion.Pregunta(paso);
            tbPregunta.Text = pregunta.Texto;
            btnPreguntaSi.Content = pregunta.Si;
            btnPreguntaNo.Content = pregunta.No;
            btnPreguntaCerrar.Visibility = _editandoAjustes ? Visibility.Visible : Visibility.Collapsed;
            bdPregunta.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Needs a loaded report, because the editable step is taken from it.
        /// </summary>
        private void BtnAjustes_Click(object sender, RoutedEventArgs e)
        {
            if (_reporte == null)
            {
                return;
            }

            var paso = GananciasPresentacion.PrimerPasoEdicion(_reporte);
            if (paso != GananciasPasoIva.Ninguno)
            {
                MostrarPregunta(paso, edicion: true);
            }
        }

        /// <summary>
        /// Leaving edit mode falls back to whatever step is still pending, or to no question when
        /// there is no report.
        /// </summary>
        private void BtnPreguntaCerrar_Click(object sender, RoutedEventArgs e)
        {
            _editandoAjustes = false;
            if (_reporte != null)
            {
                MostrarPregunta(GananciasPresentacion.PrimerPasoPendiente(_reporte), edicion: false);
                return;
            }

            MostrarPregunta(GananciasPasoIva.Ninguno, edicion: false);
        }

        private async void BtnPreguntaSi_Click(object sender, RoutedEventArgs e)
        {
            await ResponderAsync(si: true);
        }

        private async void BtnPreguntaNo_Click(object sender, RoutedEventArgs e)
        {
            await ResponderAsync(si: false);
        }

        /// <summary>
        /// Reads the current settings, lets Responder produce the settings to save and the next
        /// step, saves them with the current user name, then reloads the report so it reflects the
        /// answer.
        /// </summary>
        internal async Task ResponderAsync(bool si)
        {
            if (_pasoIva == GananciasPasoIva.Ninguno)
            {
                return;
            }

            // The panel is disabled while saving so a second click cannot send another answer
            // before the first is stored.
            bdPregunta.IsEnabled = false;
            try
            {
                var ajustes = await _db.GetGananciaAjustesAsync();
                var (guardar, siguiente) = GananciasPresentacion.Responder(ajustes, _pasoIva, si);
                await _db.SaveGananciaAjustesAsync(guardar, App.CurrentUser?.Username);
                // Edit mode carries over, so walking through the editable steps continues until
                // Responder returns Ninguno.
                MostrarPregunta(siguiente, edicion: _editandoAjustes);
            }
            catch (CloudOfflineOperationUnavailableException)
            {
                Avisar("Los ajustes de Ganancias solo se pueden cambiar con conexión a la nube.",
                    "Ajustes de Ganancias", MessageBoxImage.Information);
                return;
            }
            catch (Exception ex)
            {
                AppLog.Error("Ganancias", "GuardarAjustes",
                    "No se pudo guardar la respuesta de IVA.", ex);
                Avisar("No se pudo guardar la respuesta. Volvé a intentar.",
                    "Ajustes de Ganancias", MessageBoxImage.Warning);
                return;
            }
            finally
            {
                // The panel is re-enabled on success and on both failure paths.
                bdPregunta.IsEnabled = true;
            }

            await CargarAsync();
        }

        // ------------------------------------------------------------------
        // Productos sin costo
        // ------------------------------------------------------------------

        private void ActualizarSinCosto(GananciaReporte reporte, CultureInfo cultura)
        {
            // The card shows only when there is a warning text. The button depends on the rows
            // instead, so a warning without rows shows a disabled button.
            var aviso = GananciasPresentacion.AvisoSinCosto(reporte, cultura);
            var filas = GananciasPresentacion.ProductosSinCosto(reporte);
            dgSinCosto.ItemsSource = filas;
            tbAvisoSinCosto.Text = aviso ?? string.Empty;
            // La lista no aparece sola: se abre con el botón. Sin nada para
            // mostrar el botón no corresponde.
            btnVerProductos.IsEnabled = filas.Count > 0;
            bdSinCosto.Visibility = aviso == null ? Visibility.Collapsed : Visibility.Visible;
            // A hidden card also collapses its list, so the card does not come back already open
            // on a later report.
            if (aviso == null)
            {
                pnlSinCostoLista.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggles the list of products without cost on each click.
        /// </summary>
        private void BtnVerProductos_Click(object sender, RoutedEventArgs e)
        {
            pnlSinCostoLista.Visibility = pnlSinCostoLista.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private async void SinCostoFila_Ver_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: GananciaSinCostoFila fila } &&
                _reporte != null)
            {
                // Rows with a product id match the group with the same id; rows without one match
                // a group that also has no id and the same name, ignoring case.
                var grupo = _reporte.PorProducto.FirstOrDefault(g =>
                    fila.ProductoId is int id ? g.ProductoId == id : g.ProductoId == null &&
                    string.Equals(g.Nombre, fila.Nombre, StringComparison.OrdinalIgnoreCase));
                // A row with no matching group opens nothing.
                if (grupo != null)
                {
                    await AbrirProductoAsync(grupo, ranking: null);
                }
            }
        }

        // ------------------------------------------------------------------
        // El mes y la meta
        // ------------------------------------------------------------------

        private void ActualizarMes(GananciaReporte reporte, CultureInfo cultura, DateTime hoy)
        {
            // The month card appears only when the report range is the month in progress relative
            // to today.
            bool delMes = GananciasPresentacion.EsMesEnCurso(reporte.Desde, reporte.Hasta, hoy);
            bdMes.Visibility = delMes ? Visibility.Visible : Visibility.Collapsed;
            if (!delMes)
            {
                return;
            }

            var proyeccion = GananciasPresentacion.LineaProyeccion(reporte, cultura);
            tbProyeccion.Text = proyeccion ?? string.Empty;
            tbProyeccion.Visibility = proyeccion == null ? Visibility.Collapsed : Visibility.Visible;
            btnInfoProyeccion.Visibility = proyeccion == null ? Visibility.Collapsed : Visibility.Visible;
            // With no projection, the explanation stays hidden until the info button returns.
            if (proyeccion == null)
            {
                // Si el cálculo ya no aplica, la explicación también queda oculta
                // hasta que el ⓘ vuelva a salir.
                tbComoProyeccion.Visibility = Visibility.Collapsed;
            }

            // The projection's goal takes precedence over the goal stored in the settings.
            var meta = reporte.Proyeccion?.Meta ?? reporte.Ajustes.MetaMensual;
            var avance = GananciasPresentacion.AvanceMeta(reporte, hoy);
            // The goal line needs a positive goal and an advance fraction; the bar is the fraction
            // times 100 clamped to 0–100, so 0.42 gives 42 and 1.35 gives 100.
            if (meta is > 0 && avance is { } fraccion)
            {
                tbMeta.Text = GananciasPresentacion.LineaMeta(meta.Value, fraccion, cultura);
                pbMeta.Value = (double)Math.Clamp(fraccion * 100, 0m, 100m);
                pnlMeta.Visibility = Visibility.Visible;
            }
            else
            {
                pnlMeta.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggles the explanation of how the projection is calculated.
        /// </summary>
        private void BtnInfoProyeccion_Click(object sender, RoutedEventArgs e)
        {
            tbComoProyeccion.Visibility = tbComoProyeccion.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private async void BtnDefinirMeta_Click(object sender, RoutedEventArgs e)
        {
            var cultura = Cultura;
            // The prompt is prefilled with the current goal formatted "0.##" in the local culture,
            // or left empty when there is no goal.
            var actual = _reporte?.Ajustes.MetaMensual is > 0
                ? _reporte.Ajustes.MetaMensual.Value.ToString("0.##", cultura)
                : string.Empty;
            var respuesta = InputDialog.Prompt(
                "Meta del mes",
                "¿Cuánta ganancia querés lograr este mes? Dejalo vacío para quitar la meta.",
                actual);
            // A null answer means the dialog was cancelled and nothing changes.
            if (respuesta == null)
            {
                return;
            }

            decimal? meta = null;
            // An empty answer clears the goal; any other answer must parse as a decimal greater
            // than zero.
            if (!string.IsNullOrWhiteSpace(respuesta))
            {
                if (!NumberParsingHelper.TryParseDecimalFlexible(respuesta, out var m) || m <= 0)
                {
                    Avisar("Ingresá un importe mayor a cero.", "Meta del mes", MessageBoxImage.Warning);
                    return;
                }

                meta = m;
            }

            await GuardarMetaAsync(meta);
        }

        /// <summary>
        /// Read-modify-write of the settings: only MetaMensual changes, and the report is reloaded
        /// afterwards so the month card shows the new goal.
        /// </summary>
        internal async Task GuardarMetaAsync(decimal? meta)
        {
            try
            {
                var ajustes = await _db.GetGananciaAjustesAsync();
                ajustes.MetaMensual = meta;
                await _db.SaveGananciaAjustesAsync(ajustes, App.CurrentUser?.Username);
            }
            catch (CloudOfflineOperationUnavailableException)
            {
                Avisar("Los ajustes de Ganancias solo se pueden cambiar con conexión a la nube.",
                    "Meta del mes", MessageBoxImage.Information);
                return;
            }
            catch (Exception ex)
            {
                AppLog.Error("Ganancias", "GuardarMeta",
                    "No se pudo guardar la meta del mes.", ex);
                Avisar("No se pudo guardar la meta. Volvé a intentar.",
                    "Meta del mes", MessageBoxImage.Warning);
                return;
            }

            await CargarAsync();
        }

        // ------------------------------------------------------------------
        // Gráfico
        // ------------------------------------------------------------------

        private void ActualizarGrafico(GananciaReporte reporte, CultureInfo cultura)
        {
            // One label per period, in the same order as the values, so a point's index is also
            // its period index for Chart_DataClick.
            axisX.Labels = reporte.Periodos.Select(p => p.Etiqueta).ToList();

            // Los ejes usan el separador de miles del idioma, en enteros.
            Func<double, string> rotulo = valor => valor.ToString("N0", cultura);
            // Both Y axes share the integer formatter.
            axisYGanancia.LabelFormatter = rotulo;
            axisYVentas.LabelFormatter = rotulo;

            // Ganancia en barras y ventas en línea, cada una con su eje Y, porque
            // tienen escalas distintas.
            var ganancia = new ColumnSeries
            {
                Title = "Ganancia",
                Values = new ChartValues<decimal>(reporte.Periodos.Select(p => p.Ganancia)),
                ScalesYAt = 0,
                MaxColumnWidth = 44,
            };
            // ScalesYAt chooses the Y axis by its index in the chart's axis collection: profit
            // uses the first, sales the second.
            var ventas = new LineSeries
            {
                Title = "Ventas",
                Values = new ChartValues<decimal>(reporte.Periodos.Select(p => p.Ventas)),
                ScalesYAt = 1,
                PointGeometrySize = 7,
                Fill = System.Windows.Media.Brushes.Transparent,
            };

            // The series are replaced on every report, so the colours must be applied again
            // afterwards.
            chartGanancias.Series = new SeriesCollection { ganancia, ventas };

            ActualizarColores();
        }

        /// <summary>
        /// El gráfico de LiveCharts no sigue los recursos del tema con un
        /// <c>DynamicResource</c>, así que las series se pintan contra los
        /// recursos vigentes cada vez que se llama.
        /// </summary>
        public void ActualizarColores()
        {
            // Each brush falls back to gray when the resource is missing, is not a solid colour,
            // or has the default Color value.
            var primario = Resolver("ChartSeriesBrush1", Brushes.Gray);
            var secundario = Resolver("ChartSeriesBrush2", Brushes.Gray);
            var etiquetas = Resolver("ChartLabelBrush", Brushes.Gray);

            // With no series, only the palette is updated.
            foreach (var serie in (chartGanancias.Series ?? new SeriesCollection()).OfType<Series>())
            {
                // `primario` va con la ganancia y `secundario` con las ventas.
                serie.Foreground = etiquetas;

                // Series are told apart by type: the line is sales, and any other series is
                // profit.
                if (serie is LineSeries linea)
                {
                    linea.Stroke = secundario;
                    linea.PointForeground = secundario;
                }
                else
                {
                    serie.Fill = primario;
                    serie.Stroke = primario;
                }
            }

            // Only solid brushes enter the palette, profit first and then sales, following the
            // series order.
            var colores = new ColorsCollection();
            if (primario is SolidColorBrush pc)
            {
                colores.Add(pc.Color);
            }

            if (secundario is SolidColorBrush sc)
            {
                colores.Add(sc.Color);
            }

            chartGanancias.SeriesColors = colores;
        }

        /// <summary>
        /// TryFindResource searches this control and its ancestors up to the application resources,
        /// so a theme switch is seen on the next call.
        /// </summary>
        private Brush Resolver(string clave, Brush respaldo)
        {
            return TryFindResource(clave) is SolidColorBrush pincel &&
                   !pincel.Color.Equals(default(System.Windows.Media.Color))
                ? pincel
                : respaldo;
        }

        /// <summary>
        /// The point's Key is the period index; out-of-range keys, or the lack of a report, are
        /// ignored.
        /// </summary>
        private void Chart_DataClick(object sender, ChartPoint point)
        {
            if (_reporte == null || point.Key < 0 || point.Key >= _reporte.Periodos.Count)
            {
                return;
            }

            var periodo = _reporte.Periodos[point.Key];
            HistorialSolicitado?.Invoke(
                new GananciasHistorialSolicitud(periodo.Desde, periodo.Hasta));
        }

        /// <summary>
        /// Period table rows open the history for their own Desde–Hasta range.
        /// </summary>
        private void PeriodoFila_Ver_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: GananciaPeriodoFila fila })
            {
                HistorialSolicitado?.Invoke(
                    new GananciasHistorialSolicitud(fila.Desde, fila.Hasta));
            }
        }

        /// <summary>
        /// Only products get an image column; only products and sellers get a "Ver" button.
        /// </summary>
        private void ConstruirColumnas()
        {
            AgregarColumnasRanking(dgCategorias, "Categoría", conVer: false, alVer: null);
            AgregarColumnasRanking(dgProductos, "Producto", conVer: true,
                alVer: ProductoFila_Ver_Click, conImagen: true);
            AgregarColumnasRanking(dgVendedores, "Vendedor", conVer: true, alVer: VendedorFila_Ver_Click);
            AgregarColumnasRanking(dgSucursales, "Sucursal", conVer: false, alVer: null);
        }

        /// <summary>
        /// Builds the columns in order: an optional image column, then name, profit, margin and
        /// sales, and the "Ver" button last when a handler is given.
        /// </summary>
        private void AgregarColumnasRanking(
            DataGrid grid, string encabezado, bool conVer, RoutedEventHandler? alVer,
            bool conImagen = false)
        {
            if (conImagen)
            {
                // Miniatura chica del producto.
                grid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = "Img",
                    Width = 48,
                    MinWidth = 48,
                    MaxWidth = 48,
                    CanUserResize = false,
                    CellStyle = (Style)FindResource("GananciasImagenCellStyle"),
                    CellTemplate = (DataTemplate)FindResource("GananciasImagenTemplate"),
                });
            }

            // The name column takes the remaining width, with a minimum of 160.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = encabezado,
                Binding = new Binding("Nombre"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 160,
            });
            grid.Columns.Add(ColumnaImporte("Ganancia", "Ganancia",
                "GananciasGananciaCellStyle"));
            // Margin binds to preformatted text rather than the decimal, so it uses no converter.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Margen %",
                Binding = new Binding("MargenTexto"),
                Width = 100,
                CellStyle = (Style)FindResource("PriratoAmountCellStyle"),
                EditingElementStyle = (Style)FindResource("PriratoAmountEditingStyle"),
            });
            grid.Columns.Add(ColumnaImporte("Ventas", "Ventas",
                "PriratoAmountCellStyle"));

            // The button comes from a factory template; each instance's DataContext is its row,
            // which the handlers read as GananciaRankingFila.
            if (conVer && alVer != null)
            {
                var factory = new FrameworkElementFactory(typeof(Button));
                factory.SetValue(ContentControl.ContentProperty, "Ver");
                factory.SetValue(FrameworkElement.StyleProperty, FindResource("GananciasFilaButtonStyle"));
                factory.AddHandler(ButtonBase.ClickEvent, alVer);

                grid.Columns.Add(new DataGridTemplateColumn
                {
                    Width = 70,
                    CellTemplate = new DataTemplate { VisualTree = factory },
                });
            }
        }

        /// <summary>
        /// Amount columns convert through the CurrencyClean resource; FindResource throws if a
        /// style or converter key is missing.
        /// </summary>
        private DataGridTextColumn ColumnaImporte(string encabezado, string propiedad, string estiloCelda)
        {
            return new DataGridTextColumn
            {
                Header = encabezado,
                Binding = new Binding(propiedad)
                {
                    Converter = (IValueConverter)FindResource("CurrencyClean"),
                },
                Width = 140,
                CellStyle = (Style)FindResource(estiloCelda),
                EditingElementStyle = (Style)FindResource("PriratoAmountEditingStyle"),
            };
        }

        /// <summary>
        /// Fills every ranking; the branch ranking exists only when the report has more than one
        /// branch.
        /// </summary>
        private void ActualizarRankings(GananciaReporte reporte, CultureInfo cultura)
        {
            bdRankings.Visibility = Visibility.Visible;
            dgCategorias.ItemsSource = GananciasPresentacion.Ranking(reporte.PorCategoria, cultura);
            dgProductos.ItemsSource = GananciasPresentacion.Ranking(reporte.PorProducto, cultura);
            dgVendedores.ItemsSource = GananciasPresentacion.Ranking(reporte.PorVendedor, cultura);

            bool hayVariasSucursales = reporte.PorSucursal.Count > 1;
            btnRankSucursales.Visibility = hayVariasSucursales ? Visibility.Visible : Visibility.Collapsed;
            dgSucursales.ItemsSource = hayVariasSucursales
                ? GananciasPresentacion.Ranking(reporte.PorSucursal, cultura)
                : null;
            // When the branch tab disappears while selected, the view falls back to categories so
            // a table stays visible.
            if (!hayVariasSucursales && _ranking == "Sucursales")
            {
                _ranking = "Categorias";
            }

            MostrarRanking();
        }

        /// <summary>
        /// The button Tag becomes the ranking key; it must be one of the keys listed in
        /// MostrarRanking.
        /// </summary>
        private void Ranking_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button boton && boton.Tag is string ranking)
            {
                _ranking = ranking;
                MostrarRanking();
            }
        }

        /// <summary>
        /// Only the table whose key equals _ranking is shown, and its button takes the selected
        /// look; the others are collapsed and outlined.
        /// </summary>
        private void MostrarRanking()
        {
            var botones = new[]
            {
                ("Categorias", btnRankCategorias, dgCategorias),
                ("Productos", btnRankProductos, dgProductos),
                ("Vendedores", btnRankVendedores, dgVendedores),
                ("Sucursales", btnRankSucursales, dgSucursales),
            };
            foreach (var (key, boton, tabla) in botones)
            {
                bool elegido = key == _ranking;
                tabla.Visibility = elegido ? Visibility.Visible : Visibility.Collapsed;
                if (elegido)
                {
                    boton.ClearValue(FrameworkElement.StyleProperty);
                }
                else
                {
                    boton.SetResourceReference(FrameworkElement.StyleProperty,
                        "PriratoOutlinedButtonStyle");
                }

                AutomationProperties.SetHelpText(boton, elegido ? "Ranking elegido" : string.Empty);
            }
        }

        // ------------------------------------------------------------------
        // Acciones desde el informe
        // ------------------------------------------------------------------

        private async void ProductoFila_Ver_Click(object sender, RoutedEventArgs e)
        {
            // Opens the product detail from the product ranking, with the row's position in that
            // ranking.
            if (sender is FrameworkElement { DataContext: GananciaRankingFila fila } && _reporte != null)
            {
                // The row is matched back to its group by Clave; if none is found, nothing opens.
                var grupo = _reporte.PorProducto.FirstOrDefault(g => g.Clave == fila.Clave);
                if (grupo == null)
                {
                    return;
                }

                // The ranking is rebuilt with the same inputs as ActualizarRankings to find the
                // position; index 0 becomes "#1 en ganancia", and a missing row leaves the label
                // null.
                var posicion = GananciasPresentacion.Ranking(_reporte.PorProducto, Cultura).ToList()
                    .FindIndex(r => r.Clave == fila.Clave);
                await AbrirProductoAsync(grupo, posicion >= 0 ? $"#{posicion + 1} en ganancia" : null);
            }
        }

        /// <summary>
        /// Asks for the history over the whole report range, filtered by the seller's name.
        /// </summary>
        private void VendedorFila_Ver_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: GananciaRankingFila fila } && _reporte != null)
            {
                HistorialSolicitado?.Invoke(
                    new GananciasHistorialSolicitud(_reporte.Desde, _reporte.Hasta, fila.Nombre));
            }
        }

        /// <summary>
        /// Fetches the product only when the group has a positive id; otherwise DetalleProducto
        /// gets null. The window is modal and owned by this control's window.
        /// </summary>
        private async Task AbrirProductoAsync(GananciaGrupo grupo, string? ranking)
        {
            if (_reporte == null)
            {
                return;
            }

            try
            {
                var producto = grupo.ProductoId is int id && id > 0
                    ? await _db.GetProductoPorIdAsync(id)
                    : null;

                var detalle = GananciasPresentacion.DetalleProducto(
                    grupo, producto, _reporte.Desde, _reporte.Hasta, ranking,
                    GananciasPresentacion.EtiquetaBase(_reporte));
                var ventana = new ProductoDetalleInformeWindow(detalle)
                {
                    Owner = Window.GetWindow(this),
                };
                ventana.ShowDialog();
            }
            catch (Exception ex)
            {
                // Lookup or window failures are logged and reported without affecting the report.
                AppLog.Error("Ganancias", "DetalleProducto", "No se pudo abrir el detalle del producto.", ex);
                Avisar("No se pudo abrir el detalle del producto.",
                    "Detalle de producto", MessageBoxImage.Warning);
            }
        }

        // ------------------------------------------------------------------
        // Detalle del período
        // ------------------------------------------------------------------
        //
        // El detalle llega aparte del reporte principal, para que el usuario no
        // lo espere antes de ver los números.

        /// <summary>
        /// Permite esperar la carga del detalle en curso.
        /// </summary>
        internal Task EsperarDetalleAsync() => _detalleTarea;

        /// <summary>
        /// Loads the detail for the same query as the report and applies it only if no newer load
        /// has started since.
        /// </summary>
        private async Task CargarDetalleAsync(GananciaConsulta consulta, int version)
        {
            var cts = new CancellationTokenSource();
            // Stored so the next CargarAsync can cancel this read.
            _detalleCts = cts;
            try
            {
                var detalle = await _db.GetGananciaDetalleAsync(consulta, cts.Token);
                if (version != _version || cts.IsCancellationRequested)
                {
                    return;
                }

                AplicarDetalle(detalle);
            }
            catch (OperationCanceledException)
            {
                // El usuario cambió el período mientras se calculaba.
            }
            catch (Exception ex)
            {
                // A failure from a superseded or cancelled read is ignored; otherwise the detail
                // area shows that it could not be loaded.
                if (version != _version || cts.IsCancellationRequested)
                {
                    return;
                }

                AppLog.Error("Ganancias", "CargarDetalle",
                    "No se pudo cargar el detalle de ganancias.", ex);
                MostrarDetalleNoDisponible();
            }
            finally
            {
                // Cleared only if no newer detail load has replaced it.
                if (ReferenceEquals(_detalleCts, cts))
                {
                    _detalleCts = null;
                }
            }
        }

        /// <summary>
        /// Hides the alerts, extra summary, detail panel and every detail card, so nothing from the
        /// previous period stays visible while the new detail loads.
        /// </summary>
        private void LimpiarDetalle()
        {
            _detalle = null;
            pnlAlertasFilas.Children.Clear();
            pnlGananciasAlertas.Visibility = Visibility.Collapsed;
            pnlGananciasResumenExtra.Visibility = Visibility.Collapsed;
            pnlGananciasDetalle.Visibility = Visibility.Collapsed;
            tbDetalleEstado.Visibility = Visibility.Collapsed;
            foreach (var tarjeta in new FrameworkElement[]
            { bdFugas, bdPreciosAtrasados, bdMapa, bdRendimiento, bdPuente })
            {
                tarjeta.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The detail panel is made visible so the failure message inside it can be seen.
        /// </summary>
        private void MostrarDetalleNoDisponible()
        {
            tbDetalleEstado.Text = "No se pudo cargar el detalle (alertas, descuentos, precios " +
                                   "y rendimiento). Volvé a elegir el período para reintentar.";
            tbDetalleEstado.Visibility = Visibility.Visible;
            pnlGananciasDetalle.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fills the alerts, the after-expenses line and each card from the detail, starts the
        /// image lookup, and then shows the panel with the status hidden.
        /// </summary>
        private void AplicarDetalle(GananciaDetalle detalle)
        {
            _detalle = detalle;
            var cultura = Cultura;

            ActualizarAlertas(GananciasPresentacion.Alertas(detalle));
            ActualizarDespuesDeGastos(
                GananciasPresentacion.LineaDespuesDeGastos(detalle, cultura));

            // The leak, stale-price and map tables get their sources before the image lookup below
            // reads them through Filas.
            var fugas = GananciasPresentacion.Fugas(detalle, cultura);
            ActualizarFugas(fugas);
            var atrasados = GananciasPresentacion.PreciosAtrasados(detalle, cultura);
            ActualizarPreciosAtrasados(atrasados);
            var mapa = GananciasPresentacion.MapaProductos(detalle, cultura);
            ActualizarMapa(mapa);

            // Todas las tablas de una misma fuente comparten el mismo ProductoId,
            // así que la imagen se trae una sola vez por producto.
            CompletarImagenesAsync(
                Filas<GananciasDevueltoFila>(dgFugasDevueltos)
                    .Select<GananciasDevueltoFila, (int? ProductoId, GananciaFilaConImagen Fila)>(
                        f => (f.ProductoId, f))
                    .Concat(
                        Filas<GananciasBajoCostoFila>(dgFugasBajoCosto)
                            .Select<GananciasBajoCostoFila, (int? ProductoId, GananciaFilaConImagen Fila)>(
                                f => (f.ProductoId, f)))
                    .Concat(
                        Filas<GananciasPrecioAtrasadoFila>(dgPreciosAtrasados)
                            .Select<GananciasPrecioAtrasadoFila, (int? ProductoId, GananciaFilaConImagen Fila)>(
                                f => (f.ProductoId, f)))
                    .Concat(
                        Filas<GananciasMapaGrupoVista>(icMapa)
                            .SelectMany(g => g.Productos)
                            .Select<GananciaRankingFila, (int? ProductoId, GananciaFilaConImagen Fila)>(
                                f => (f.ProductoId, f))),
                dgFugasDevueltos, dgFugasBajoCosto, dgPreciosAtrasados, icMapa);

            // Performance sentences and the cash bridge need no images, so they are filled after
            // the lookup starts.
            ActualizarRendimiento(GananciasPresentacion.RendimientoPorCategoria(detalle, cultura));
            ActualizarPuente(GananciasPresentacion.Puente(detalle, cultura));

            tbDetalleEstado.Visibility = Visibility.Collapsed;
            pnlGananciasDetalle.Visibility = Visibility.Visible;
        }

        // ------------------------------------------------------------------
        // Alertas
        // ------------------------------------------------------------------

        private void ActualizarAlertas(IReadOnlyList<GananciasAlertaFila> alertas)
        {
            // Rebuilds the alert rows from scratch on every detail.
            pnlAlertasFilas.Children.Clear();
            for (int i = 0; i < alertas.Count; i++)
            {
                var fila = CrearFilaAlerta(alertas[i]);
                // La última fila no lleva margen inferior.
                if (i == alertas.Count - 1)
                {
                    fila.Margin = new Thickness(0);
                }

                pnlAlertasFilas.Children.Add(fila);
            }

            // No corresponde mostrar una tarjeta vacía con el título cuando no
            // hay nada para contar.
            pnlGananciasAlertas.Visibility = alertas.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Each alert is a warning-styled box; a "Ver" button is added only when the alert has a
        /// destination.
        /// </summary>
        private Border CrearFilaAlerta(GananciasAlertaFila alerta)
        {
            var borde = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
            };
            borde.SetResourceReference(Border.BackgroundProperty, "AppWarningBackgroundBrush");
            borde.SetResourceReference(Border.BorderBrushProperty, "AppWarningBorderBrush");

            // El botón primero y el texto al final: el texto llena el resto de la
            // fila y el botón queda alineado a la derecha y siempre entero.
            var grilla = new DockPanel { LastChildFill = true };
            // The destination is captured by the click handler, so each button opens its own
            // alert's target.
            if (alerta.Destino is { } destino)
            {
                var abrir = new Button
                {
                    Content = "Ver",
                    MinWidth = 80,
                    Height = 30,
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = destino,
                };
                abrir.SetResourceReference(FrameworkElement.StyleProperty,
                    "PriratoOutlinedButtonStyle");
                // The accessible name includes the message, so screen readers can tell the "Ver"
                // buttons apart.
                AutomationProperties.SetName(abrir, "Ver: " + alerta.Mensaje);
                abrir.Click += (_, _) => AbrirDestinoAlerta(destino);
                DockPanel.SetDock(abrir, Dock.Right);
                grilla.Children.Add(abrir);
            }

            var mensaje = new TextBlock
            {
                Text = alerta.Mensaje,
                FontWeight = FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            mensaje.SetResourceReference(TextBlock.ForegroundProperty, "AppWarningForegroundBrush");
            grilla.Children.Add(mensaje);

            borde.Child = grilla;
            return borde;
        }

        /// <summary>
        /// Lleva a la tarjeta que explica la cifra de la alerta. "Movimientos de
        /// caja" no tiene lista propia acá: se piden los movimientos de caja del
        /// período. Si la tarjeta no se está mostrando, no se intenta.
        /// </summary>
        internal void AbrirDestinoAlerta(GananciasAlertaDestino destino)
        {
            // Destinations not listed in the switch do nothing.
            switch (destino)
            {
                case GananciasAlertaDestino.PreciosAtrasados:
                    IrATarjeta(bdPreciosAtrasados);
                    break;
                case GananciasAlertaDestino.Fugas:
                    IrATarjeta(bdFugas);
                    break;
                // The no-cost card is scrolled to, with its list opened, only when the card is
                // visible.
                case GananciasAlertaDestino.ProductosSinCosto:
                    if (bdSinCosto.Visibility == Visibility.Visible)
                    {
                        pnlSinCostoLista.Visibility = Visibility.Visible;
                        IrATarjeta(bdSinCosto);
                    }

                    break;
                case GananciasAlertaDestino.MovimientosCaja:
                    PedirMovimientosDeCaja();
                    break;
            }
        }

        /// <summary>
        /// Lleva al usuario a la tarjeta indicada dentro del scroll. No dispara
        /// ninguna consulta, solo acerca a la vista lo que el informe ya cargó.
        /// </summary>
        private void IrATarjeta(FrameworkElement tarjeta)
        {
            // A hidden card is not scrolled to.
            if (tarjeta.Visibility != Visibility.Visible)
            {
                return;
            }

            try
            {
                // El scroll contiene al panel entero, así que la distancia al
                // tope se mide contra ese contenido. Si todavía no hay una
                // presentación o no se comparte ancestro, queda la opción
                // genérica.
                if (svGanancias.Content is Visual contenido &&
                    tarjeta.TransformToAncestor(contenido).Transform(new Point(0, 0)) is var
                        posicionTarjeta)
                {
                    svGanancias.ScrollToVerticalOffset(Math.Max(0, posicionTarjeta.Y));
                    return;
                }
            }
            catch (InvalidOperationException)
            {
                // Sin visual padre todavía: caemos al BringIntoView de abajo.
            }

            // Reached when the scroll content is not a Visual or when the transform fails.
            tarjeta.BringIntoView();
        }

        /// <summary>
        /// Pide la pestaña de movimientos de caja con el período del informe.
        /// </summary>
        private void PedirMovimientosDeCaja()
        {
            // Uses the applied report's range, not the current picker values; without a report
            // nothing is raised.
            if (_reporte == null)
            {
                return;
            }

            CajaMovimientosSolicitados?.Invoke(
                new GananciasCajaSolicitud(_reporte.Desde, _reporte.Hasta));
        }

        /// <summary>
        /// A null line hides the extra summary and collapses its explanation so it does not
        /// reappear open.
        /// </summary>
        private void ActualizarDespuesDeGastos(string? linea)
        {
            tbDespuesDeGastos.Text = linea ?? string.Empty;
            pnlGananciasResumenExtra.Visibility = linea == null ? Visibility.Collapsed : Visibility.Visible;
            if (linea == null)
            {
                tbComoDespuesDeGastos.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggles the explanation of the after-expenses figure.
        /// </summary>
        private void BtnInfoDespuesDeGastos_Click(object sender, RoutedEventArgs e)
        {
            Alternar(tbComoDespuesDeGastos);
        }

        /// <summary>
        /// Flips a text between Visible and Collapsed; used by all the info buttons.
        /// </summary>
        private static void Alternar(UIElement texto)
        {
            texto.Visibility = texto.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        // ------------------------------------------------------------------
        // Tarjeta: Dónde se te está yendo
        // ------------------------------------------------------------------

        private static void MostrarBloque(Panel contenedor, TextBlock encabezado, string? linea)
        {
            // A null line hides the whole block, header included.
            encabezado.Text = linea ?? string.Empty;
            contenedor.Visibility = linea == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// An empty list hides the grid but keeps its empty source.
        /// </summary>
        private static void MostrarLista(DataGrid grilla, IList filas)
        {
            grilla.ItemsSource = filas;
            grilla.Visibility = filas.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A null view hides the whole leak card; each block and list inside hides on its own when
        /// it has nothing to show.
        /// </summary>
        private void ActualizarFugas(GananciasFugasVista? fugas)
        {
            bdFugas.Visibility = fugas == null ? Visibility.Collapsed : Visibility.Visible;
            if (fugas == null)
            {
                return;
            }

            // The "no leaks" sentence shows only when the view provides it.
            tbFugasSinFugas.Text = fugas.SinFugas ?? string.Empty;
            tbFugasSinFugas.Visibility = fugas.SinFugas == null
                ? Visibility.Collapsed
                : Visibility.Visible;

            MostrarBloque(pnlFugasDescuentos, tbFugasDescuentos, fugas.LineaDescuentos);
            // The lists are copied with ToList because MostrarLista needs an IList.
            MostrarLista(dgFugasVendedores, fugas.PorVendedor.ToList());

            MostrarBloque(pnlFugasDevoluciones, tbFugasDevoluciones, fugas.LineaDevoluciones);
            MostrarLista(dgFugasDevueltos, fugas.Devueltos.ToList());

            MostrarBloque(pnlFugasBajoCosto, tbFugasBajoCosto, fugas.LineaBajoCosto);
            tbFugasCausas.Text = fugas.LineaCausas ?? string.Empty;
            tbFugasCausas.Visibility = fugas.LineaCausas == null ? Visibility.Collapsed : Visibility.Visible;
            MostrarLista(dgFugasBajoCosto, fugas.BajoCosto.ToList());
        }

        // ------------------------------------------------------------------
        // Tarjeta: Precios atrasados
        // ------------------------------------------------------------------

        private void ActualizarPreciosAtrasados(GananciasPreciosAtrasadosVista? vista)
        {
            // A null view hides the card; otherwise the sentence, help text and rows are replaced.
            bdPreciosAtrasados.Visibility = vista == null ? Visibility.Collapsed : Visibility.Visible;
            if (vista == null)
            {
                return;
            }

            tbPreciosFrase.Text = vista.Frase;
            tbPreciosAyuda.Text = vista.Ayuda;
            dgPreciosAtrasados.ItemsSource = vista.Filas.ToList();
        }

        /// <summary>
        /// Opens the product detail for a stale-price row through GrupoParaProducto, without a
        /// ranking position.
        /// </summary>
        private async void PrecioAtrasadoFila_Ver_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: GananciasPrecioAtrasadoFila fila } &&
                _reporte != null)
            {
                var grupo = GananciasPresentacion.GrupoParaProducto(
                    _reporte, fila.ProductoId, fila.Nombre);
                await AbrirProductoAsync(grupo, ranking: null);
            }
        }

        // ------------------------------------------------------------------
        // Tarjeta: Mapa
        // ------------------------------------------------------------------

        private void ActualizarMapa(IReadOnlyList<GananciasMapaGrupoVista> grupos)
        {
            // Group items are GananciasMapaGrupoVista, which AplicarDetalle flattens into product
            // rows for the images.
            icMapa.ItemsSource = grupos;
            // Un informe sin productos no dibuja el mapa vacío.
            bdMapa.Visibility = grupos.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ------------------------------------------------------------------
        // Tarjeta: Rendimiento
        // ------------------------------------------------------------------

        private void ActualizarRendimiento(IReadOnlyList<string> frases)
        {
            // Each string is one sentence; no sentences hides the card.
            icRendimiento.ItemsSource = frases;
            bdRendimiento.Visibility = frases.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // ------------------------------------------------------------------
        // Tarjeta: Puente a caja
        // ------------------------------------------------------------------

        private void ActualizarPuente(GananciasPuenteVista? puente)
        {
            // A null bridge hides the card.
            bdPuente.Visibility = puente == null ? Visibility.Collapsed : Visibility.Visible;
            if (puente == null)
            {
                return;
            }

            tbPuenteFrase.Text = puente.Frase;
            // When the bridge is not available, its sentence is muted and the buttons are hidden.
            if (puente.Disponible)
            {
                tbPuenteFrase.ClearValue(TextBlock.ForegroundProperty);
            }
            else
            {
                tbPuenteFrase.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
            }

            pnlPuenteBotones.Visibility = puente.Disponible ? Visibility.Visible : Visibility.Collapsed;
            // Both explanations are collapsed on every new bridge.
            tbComoTeDeben.Visibility = Visibility.Collapsed;
            tbComoRetiraste.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The host decides how to open current accounts; no data is passed.
        /// </summary>
        private void BtnTeDeben_Click(object sender, RoutedEventArgs e)
        {
            CuentasCorrientesSolicitadas?.Invoke();
        }

        /// <summary>
        /// Same request as the cash-movement alert: the cash movements for the report range.
        /// </summary>
        private void BtnRetiraste_Click(object sender, RoutedEventArgs e)
        {
            PedirMovimientosDeCaja();
        }

        private void BtnInfoTeDeben_Click(object sender, RoutedEventArgs e)
        {
            Alternar(tbComoTeDeben);
        }

        private void BtnInfoRetiraste_Click(object sender, RoutedEventArgs e)
        {
            Alternar(tbComoRetiraste);
        }

        // ------------------------------------------------------------------
        // Exportación
        // ------------------------------------------------------------------

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a report with at least one period; an applied report with zero periods
            // is refused the same way as no report.
            if (_reporte == null || _reporte.Periodos.Count == 0)
            {
                Avisar("No hay datos para exportar. Elegí un período con ventas.",
                    "Exportar", MessageBoxImage.Information);
                return;
            }

            // First the format is chosen, then the path; cancelling either dialog ends the export
            // with no message.
            var elegir = new ExportDialog
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow,
                Title = "Exportar ganancias",
            };
            if (elegir.ShowDialog() != true)
            {
                return;
            }

            // The format decides the extension, the filter and the default name, which is stamped
            // with the current local date as dd-MM-yyyy.
            string extension = elegir.ExportarAExcel ? "xlsx" : "pdf";
            var dialogo = ExportPathHelper.CreateSaveDialog(
                "Guardar informe de ganancias",
                elegir.ExportarAExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                extension,
                $"InformeGanancias_{DateTime.Now:dd-MM-yyyy}.{extension}");

            if (dialogo.ShowDialog() != true)
            {
                return;
            }

            // An invalid path shows the validator's message and writes nothing.
            if (!ExportPathHelper.TryValidatePath(dialogo.FileName, out var ruta, out var mensaje))
            {
                Avisar(mensaje!, "Exportar", MessageBoxImage.Warning);
                return;
            }

            try
            {
                var sucursal = cmbSucursal.SelectedItem as GananciaGrupo;
                // The branch label is the selected name, or "Todas" for the empty-key entry or no
                // selection.
                var sucursalTexto = sucursal is { Clave.Length: > 0 } ? sucursal.Nombre : "Todas";
                if (elegir.ExportarAExcel)
                {
                    GananciasExportacion.GuardarExcel(ruta, _reporte, Cultura);
                }
                else
                {
                    // Only the PDF receives the grouping, the orientation and a branch label, and
                    // the label only when the branch selector is visible.
                    GananciasExportacion.GuardarPdf(ruta, _reporte, Cultura, AgrupacionElegida(),
                        sucursal: pnlSucursal.Visibility == Visibility.Visible ? sucursalTexto : null,
                        vertical: elegir.PdfEnVertical);
                }

                // The user is offered to open the file only after a successful write.
                GananciasExportacion.OfrecerAbrir(ruta);
            }
            catch (Exception ex)
            {
                AppLog.Error("Ganancias", "Exportar",
                    "No se pudo exportar el informe de ganancias.", ex);
                // The exception message is shown to the user as well as logged.
                Avisar("No se pudo exportar el informe: " + ex.Message,
                    "Exportación", MessageBoxImage.Error);
            }
        }
    }
}
