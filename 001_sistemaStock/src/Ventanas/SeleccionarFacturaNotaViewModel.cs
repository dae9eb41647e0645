/*
 * Backs a picker that lists recent sales, with or without an electronic invoice, from which a
 * credit or debit note can be issued. Loads go through CargarFacturasAsync, which reads the date,
 * text and fiscal-mode filters, probes once per SQL dialect whether Ventas has a SaldoFavor
 * column, and runs one query built for MySQL or SQLite text. It falls back to SQLite syntax when a
 * MySQL attempt fails with a dialect error. An optional prefilter can target a single sale for
 * just the first load. The IsBusy flag blocks overlapping loads. The chosen row is then turned
 * into a FacturaAfip, either the stored one or one assembled from the sale header.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Raises PropertyChanged by hand so the view can bind to its filters, results and flags.
    /// </summary>
    internal sealed class SeleccionarFacturaNotaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Database given by the caller; it is kept so that RenovarOrigen can bind a fresh helper
        /// to it later.
        /// </summary>
        private readonly IDatabaseHelper _sourceDatabase;
        /// <summary>
        /// Helper used for every query; it is replaced when the origin is renewed after a
        /// DocumentOriginChangedException.
        /// </summary>
        private IDatabaseHelper _dbHelper;
        private readonly SeleccionarFacturaNotaPrefiltro? _prefiltro;
        private readonly ConnectionMonitor? _connectionMonitor;
        private readonly Services.CloudOfflineRuntimeService? _cloudOfflineRuntime;
        /// <summary>
        /// Cached answers to whether Ventas has SaldoFavor, one per dialect; null means not yet
        /// probed, and RenovarOrigen resets both.
        /// </summary>
        private bool? _ventasTieneSaldoFavorMySql;
        private bool? _ventasTieneSaldoFavorSqlite;
        /// <summary>
        /// Sale id from the prefilter; while set, the next load ignores the dates and text and
        /// looks for that sale only, then clears it.
        /// </summary>
        private long? _ventaObjetivoId;

        public SeleccionarFacturaNotaViewModel(
            IDatabaseHelper dbHelper,
            SeleccionarFacturaNotaPrefiltro? prefiltro)
        {
            _sourceDatabase = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
            // The helper is bound and the origin stamped before any query can run, so the first
            // load already uses the origin recorded here.
            _dbHelper = DocumentOriginScope.Bind(_sourceDatabase);
            DocumentOriginScope.Stamp(OriginReference);
            _prefiltro = prefiltro;
            _connectionMonitor = App.ServiceProvider?.GetService<ConnectionMonitor>();
            _cloudOfflineRuntime = App.ServiceProvider?.GetService<Services.CloudOfflineRuntimeService>();
            // Every add or clear on Facturas refreshes the summary text, so it follows the list
            // row by row while a load fills it.
            Facturas.CollectionChanged += OnFacturasCollectionChanged;

            ModosFiltro = new ObservableCollection<ModoFiscalFiltro>(
                new[]
                {
                    new ModoFiscalFiltro("Todos", null),
                    new ModoFiscalFiltro("Fiscal", true),
                    new ModoFiscalFiltro("No fiscal", false)
                });

            _modoFiscalSeleccionado = ModosFiltro.FirstOrDefault(m => m.EsFiscal is null)
                ?? ModosFiltro.FirstOrDefault()!;

            // Search is enabled only while no load is running; the IsBusy setter re-queries this
            // through RaiseCanExecuteChanged.
            BuscarCommand = new AsyncRelayCommand<object?>(
                _ => CargarFacturasAsync(),
                _ => PuedeBuscar);

            LimpiarCommand = new RelayCommand<object?>(_ => LimpiarFiltros());

            // Runs after the commands exist because the prefilter may set ModoFiscalSeleccionado,
            // whose setter starts a load that sets IsBusy and so calls BuscarCommand.
            if (_prefiltro is not null)
            {
                AplicarPrefiltro(_prefiltro);
            }
        }

        public ObservableCollection<FacturaNotaListadoItem> Facturas { get; } = new();
        public ObservableCollection<ModoFiscalFiltro> ModosFiltro { get; }
        internal object OriginReference { get; private set; } = new();
        public AsyncRelayCommand<object?> BuscarCommand { get; }
        public RelayCommand<object?> LimpiarCommand { get; }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Besides IsBusy itself, this notifies the two flags derived from it and refreshes the
            // search command's enabled state.
            private set
            {
                if (_isBusy == value)
                    return;

                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PuedeBuscar));
                OnPropertyChanged(nameof(PuedeContinuar));
                BuscarCommand.RaiseCanExecuteChanged();
            }
        }

        public bool PuedeBuscar => !_isBusy;

        private DateTime? _filtroDesde = DateTime.Today.AddMonths(-1);
        private DateTime? _filtroHasta = DateTime.Today;

        private string _resumenResultados = "Cargando comprobantes...";

        private ModoFiscalFiltro _modoFiscalSeleccionado;
        public ModoFiscalFiltro ModoFiscalSeleccionado
        {
            get => _modoFiscalSeleccionado;
            // A null value falls back to the "Fiscal" mode, or to the first mode if none matches.
            // A real change reloads the list unless a load is already running, and in that case
            // the new mode only takes effect on the next search.
            set
            {
                var seleccion = value ?? ModosFiltro.FirstOrDefault(m => m.EsFiscal == true)
                                   ?? ModosFiltro.FirstOrDefault();

                if (!Equals(_modoFiscalSeleccionado, seleccion))
                {
                    _modoFiscalSeleccionado = seleccion;
                    OnPropertyChanged(nameof(ModoFiscalSeleccionado));
                    if (!IsBusy)
                    {
                        _ = CargarFacturasAsync();
                    }
                    ActualizarResumen();
                }
            }
        }

        public DateTime? FiltroDesde
        {
            get => _filtroDesde;
            set
            {
                if (_filtroDesde != value)
                {
                    _filtroDesde = value;
                    OnPropertyChanged(nameof(FiltroDesde));
                }
            }
        }

        public DateTime? FiltroHasta
        {
            get => _filtroHasta;
            set
            {
                if (_filtroHasta != value)
                {
                    _filtroHasta = value;
                    OnPropertyChanged(nameof(FiltroHasta));
                }
            }
        }

        private string? _textoBusqueda;
        public string? TextoBusqueda
        {
            get => _textoBusqueda;
            set
            {
                if (_textoBusqueda != value)
                {
                    _textoBusqueda = value;
                    OnPropertyChanged(nameof(TextoBusqueda));
                }
            }
        }

        private FacturaNotaListadoItem? _facturaSeleccionada;
        public FacturaNotaListadoItem? FacturaSeleccionada
        {
            get => _facturaSeleccionada;
            set
            {
                if (!Equals(_facturaSeleccionada, value))
                {
                    _facturaSeleccionada = value;
                    OnPropertyChanged(nameof(FacturaSeleccionada));
                    OnPropertyChanged(nameof(PuedeContinuar));
                }
            }
        }

        /// <summary>
        /// Continuing needs a finished load and a selected row.
        /// </summary>
        public bool PuedeContinuar => !IsBusy && FacturaSeleccionada is not null;

        public string ResumenResultados
        {
            get => _resumenResultados;
            private set
            {
                if (_resumenResultados != value)
                {
                    _resumenResultados = value;
                    OnPropertyChanged(nameof(ResumenResultados));
                }
            }
        }

        private string? _mensajeError;
        public string? MensajeError
        {
            get => _mensajeError;
            private set
            {
                if (_mensajeError != value)
                {
                    _mensajeError = value;
                    OnPropertyChanged(nameof(MensajeError));
                    OnPropertyChanged(nameof(TieneError));
                    OnPropertyChanged(nameof(MostrarSinResultados));
                }
            }
        }

        public bool TieneError => !string.IsNullOrWhiteSpace(MensajeError);
        /// <summary>
        /// The empty-results message is shown only when nothing is loading, the list is empty and
        /// no error text is set, so an error and the empty message never show together.
        /// </summary>
        public bool MostrarSinResultados => !IsBusy && Facturas.Count == 0 && !TieneError;

        private bool _prefiltroSinResultados;
        /// <summary>
        /// True after a load that targeted a prefilter sale did not find it among the results.
        /// </summary>
        public bool PrefiltroSinResultados => _prefiltroSinResultados;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Runs the first load; the view is expected to call it once the picker opens.
        /// </summary>
        public async Task InitializeAsync()
        {
            await CargarFacturasAsync();
        }

        internal Task RecargarAsync() => CargarFacturasAsync();

        /// <summary>
        /// Creates a new origin object attached to a captured scope, rebinds the helper to the
        /// source database, and drops both cached SaldoFavor answers so they are probed again
        /// through the new helper.
        /// </summary>
        private void RenovarOrigen()
        {
            using var scope = DocumentOriginScope.Capture();
            var origen = new object();
            scope.Attach(origen);
            OriginReference = origen;
            _dbHelper = DocumentOriginScope.Bind(_sourceDatabase);
            _ventasTieneSaldoFavorMySql = null;
            _ventasTieneSaldoFavorSqlite = null;
        }

        private async Task<bool> VentasTieneSaldoFavorAsync()
        {
            var useMySqlDialect = UseMySqlDialect();

            if (useMySqlDialect && _ventasTieneSaldoFavorMySql.HasValue)
            {
                return _ventasTieneSaldoFavorMySql.Value;
            }

            if (!useMySqlDialect && _ventasTieneSaldoFavorSqlite.HasValue)
            {
                return _ventasTieneSaldoFavorSqlite.Value;
            }

            try
            {
                if (useMySqlDialect)
                {
                    var rows = await _dbHelper.QueryAsync<int>(
                        @"
SELECT COUNT(1)
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'Ventas'
  AND COLUMN_NAME = 'SaldoFavor';",
                        null);

                    _ventasTieneSaldoFavorMySql = rows.FirstOrDefault() > 0;
                    return _ventasTieneSaldoFavorMySql!.Value;
                }

                return await VentasTieneSaldoFavorEnSqliteAsync();
            }
            catch (Exception ex) when (useMySqlDialect && IsSqliteDialectMismatch(ex))
            {
                return await VentasTieneSaldoFavorEnSqliteAsync();
            }
            catch
            {
                if (useMySqlDialect)
                {
                    _ventasTieneSaldoFavorMySql = false;
                }
                else
                {
                    _ventasTieneSaldoFavorSqlite = false;
                }

                return false;
            }
        }

        /// <summary>
        /// Fiscal rows return the stored invoice for the sale. Non-fiscal rows build an unsaved
        /// FacturaAfip from the sale header, and a missing header yields null.
        /// </summary>
        public async Task<FacturaAfip?> ObtenerFacturaCompletaAsync(FacturaNotaListadoItem? item)
        {
            if (item is null)
            {
                return null;
            }

            if (item.EsFiscal)
            {
                return await _dbHelper.GetFacturaAfipByVentaIdAsync(item.VentaId);
            }

            var venta = await _dbHelper.GetVentaCabeceraAsync(item.VentaId);
            if (venta is null)
            {
                return null;
            }

            return CrearFacturaTemporalDesdeVenta(venta, item);
        }

        private void LimpiarFiltros()
        {
            FiltroDesde = DateTime.Today.AddMonths(-1);
            FiltroHasta = DateTime.Today;
            TextoBusqueda = null;
            MensajeError = null;
            _ventaObjetivoId = null;
            ActualizarPrefiltroSinResultados(false);

            var seleccionDefault = ModosFiltro.FirstOrDefault(m => m.EsFiscal is null) ?? ModosFiltro.FirstOrDefault();
            if (seleccionDefault is not null)
            {
                ModoFiscalSeleccionado = seleccionDefault;
            }

            _ = CargarFacturasAsync();
        }

        private void OnFacturasCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ActualizarResumen();
        }

        /// <summary>
        /// The origenRenovado flag limits the origin-change retry to one extra attempt.
        /// </summary>
        private async Task CargarFacturasAsync(bool origenRenovado = false)
        {
            // Only one load runs at a time; a call made during a load is dropped, not queued.
            if (IsBusy)
            {
                return;
            }

            var reintentarConOrigenNuevo = false;

            // An inverted range is reported before IsBusy is set, so no query runs and the list is
            // left empty.
            if (FiltroDesde.HasValue && FiltroHasta.HasValue && FiltroDesde.Value.Date > FiltroHasta.Value.Date)
            {
                MensajeError = "La fecha 'Desde' no puede ser posterior a 'Hasta'.";
                AppLog.Advertencia("Notas", "CargarFacturas", "Rango de fechas invalido.");
                Facturas.Clear();
                ActualizarResumen();
                return;
            }

            // Copied to a local so the finally block and the retry check refer to the target this
            // load started with.
            var ventaObjetivoId = _ventaObjetivoId;

            try
            {
                IsBusy = true;
                MensajeError = null;
                ActualizarPrefiltroSinResultados(false);
                Facturas.Clear();

                var desde = FiltroDesde?.Date;
                // Makes the end date inclusive: a Hasta of day D becomes D plus one day minus one
                // tick, that is the last tick of D, before conversion to UTC.
                var hasta = FiltroHasta?.Date.AddDays(1).AddTicks(-1);
                var texto = string.IsNullOrWhiteSpace(TextoBusqueda) ? null : TextoBusqueda.Trim();

                // A targeted sale is looked up by id alone, so dates and text cannot hide it.
                if (ventaObjetivoId.HasValue)
                {
                    desde = null;
                    hasta = null;
                    texto = null;
                }

                var tieneSaldoFavor = await VentasTieneSaldoFavorAsync();
                // Rows are limited to the current branch only in cloud mode with a "separate"
                // catalog mode.
                var filtrarSucursal = SucursalContextHelper.IsCloudMode &&
                    string.Equals(SucursalContextHelper.GetCurrentCatalogMode(), "separate", StringComparison.OrdinalIgnoreCase);
                // A branch id of zero or below is treated as branch 1, matching the
                // COALESCE(v.SucursalId, 1) in the query.
                var sucursalActualId = SucursalContextHelper.GetCurrentSucursalId() > 0 ? SucursalContextHelper.GetCurrentSucursalId() : 1;
                // Maps the selected mode to the query parameter: null for all, 1 for fiscal, 0 for
                // non-fiscal.
                var modoFiscalParametro = _modoFiscalSeleccionado?.EsFiscal is bool valor
                    ? (valor ? 1 : 0)
                    : (int?)null;

                IEnumerable<FacturaNotaRow> rows;
                var useMySqlDialect = UseMySqlDialect();
                try
                {
                    rows = await QueryFacturasAsync(
                        useMySqlDialect,
                        tieneSaldoFavor,
                        desde,
                        hasta,
                        texto,
                        ventaObjetivoId,
                        modoFiscalParametro,
                        filtrarSucursal,
                        sucursalActualId);
                }
                catch (Exception ex) when (useMySqlDialect && IsSqliteDialectMismatch(ex))
                {
                    rows = await QueryFacturasAsync(
                        useMySqlDialect: false,
                        tieneSaldoFavor,
                        desde,
                        hasta,
                        texto,
                        ventaObjetivoId,
                        modoFiscalParametro,
                        filtrarSucursal,
                        sucursalActualId);
                }

                foreach (var row in rows)
                {
                    Facturas.Add(new FacturaNotaListadoItem(row));
                }

                // A selection already made is left in place; only when there is none does the
                // first, newest row get selected.
                if (Facturas.Count > 0)
                {
                    FacturaSeleccionada = FacturaSeleccionada ?? Facturas[0];
                }
                else
                {
                    FacturaSeleccionada = null;
                }

                // The target sale overrides the default selection when it is found; if not,
                // PrefiltroSinResultados turns on so the view can say so.
                if (ventaObjetivoId.HasValue)
                {
                    var coincidencia = Facturas.FirstOrDefault(f => f.VentaId == ventaObjetivoId.Value);
                    if (coincidencia != null)
                    {
                        FacturaSeleccionada = coincidencia;
                        ActualizarPrefiltroSinResultados(false);
                    }
                    else
                    {
                        ActualizarPrefiltroSinResultados(true);
                    }
                }

                ActualizarResumen();
                AppLog.Info(
                    "Notas",
                    "CargarFacturas",
                    "Facturas cargadas para seleccionar nota.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Cantidad"] = Facturas.Count.ToString(CultureInfo.InvariantCulture)
                    });
            }
            catch (DocumentOriginChangedException ex)
            {
                Facturas.Clear();
                FacturaSeleccionada = null;
                reintentarConOrigenNuevo = !origenRenovado && !ventaObjetivoId.HasValue;
                if (!reintentarConOrigenNuevo)
                {
                    MensajeError = ex.Message;
                }
                ActualizarResumen();
                AppLog.Advertencia("Notas", "CargarFacturas", "El origen del listado cambió mientras el selector estaba abierto.",
                    resultado: reintentarConOrigenNuevo ? "RECARGA" : "BLOQUEADO");
            }
            catch (Exception ex)
            {
                MensajeError = ex.Message;
                FacturaSeleccionada = null;
                ActualizarResumen();
                AppLog.Error("Notas", "CargarFacturas", "Error al cargar facturas para notas.", ex);
            }
            finally
            {
                IsBusy = false;
                OnPropertyChanged(nameof(MostrarSinResultados));
                if (ventaObjetivoId.HasValue)
                {
                    _ventaObjetivoId = null;
                }
            }

            // The retry runs after the finally block so that IsBusy is already false; inside the
            // try it would return at the guard.
            if (reintentarConOrigenNuevo)
            {
                RenovarOrigen();
                await CargarFacturasAsync(origenRenovado: true);
            }
        }

        /// <summary>
        /// Builds the summary from the row count and the selected mode, with a plural label for
        /// zero or many rows and a singular one for exactly one, and an error text for an empty
        /// list with an error.
        /// </summary>
        private void ActualizarResumen()
        {
            string tipoLabel = _modoFiscalSeleccionado?.EsFiscal is bool fiscal
                ? (fiscal ? "fiscales" : "no fiscales")
                : "fiscales y no fiscales";

            string itemLabel = _modoFiscalSeleccionado?.EsFiscal is bool tipo
                ? (tipo ? "fiscal" : "no fiscal")
                : "fiscal o no fiscal";

            if (Facturas.Count == 0)
            {
                ResumenResultados = TieneError
                    ? "Ocurrió un problema al cargar los comprobantes."
                    : $"Sin comprobantes {tipoLabel} para los filtros aplicados.";
            }
            else if (Facturas.Count == 1)
            {
                ResumenResultados = $"1 comprobante {itemLabel} listo para emitir nota.";
            }
            else
            {
                ResumenResultados = $"Mostrando {Facturas.Count} comprobantes {tipoLabel} disponibles.";
            }

            OnPropertyChanged(nameof(MostrarSinResultados));
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// MySQL syntax is used when the engine setting is MySql, except in cloud mode with the
        /// offline runtime enabled while the connection monitor reports no connection. If either
        /// service is missing, the MySQL setting stands.
        /// </summary>
        private bool UseMySqlDialect()
        {
            return Settings.Default.DbEngine.Equals("MySql", StringComparison.OrdinalIgnoreCase)
                   && !(SucursalContextHelper.IsCloudMode
                        && _cloudOfflineRuntime?.Enabled == true
                        && _connectionMonitor?.IsConnected == false);
        }

        private async Task<bool> VentasTieneSaldoFavorEnSqliteAsync()
        {
            var columns = await _dbHelper.QueryAsync<SqliteTableInfoRow>("PRAGMA table_info(Ventas);");
            _ventasTieneSaldoFavorSqlite = columns.Any(c =>
                string.Equals(c.Name, "SaldoFavor", StringComparison.OrdinalIgnoreCase));
            return _ventasTieneSaldoFavorSqlite!.Value;
        }

        /// <summary>
        /// Returns at most 200 sales, newest first, excluding budgets (EsPresupuesto), with the
        /// invoice fields taken from FacturasAfip when present and from the sale otherwise.
        /// </summary>
        private async Task<IEnumerable<FacturaNotaRow>> QueryFacturasAsync(
            bool useMySqlDialect,
            bool tieneSaldoFavor,
            DateTime? desde,
            DateTime? hasta,
            string? texto,
            long? ventaObjetivoId,
            int? modoFiscalParametro,
            bool filtrarSucursal,
            int sucursalActualId)
        {
            // Both branches give the same series text: PtoVta 3 and NroCbte 42 become
            // "0003-00000042", so text search matches either dialect.
            var serieSql = useMySqlDialect
                ? "CONCAT(LPAD(COALESCE(f.PtoVta, v.PuntoVentaAfip, 0), 4, '0'), '-', LPAD(COALESCE(f.NroCbte, v.NumeroComprobanteAfip, 0), 8, '0'))"
                : "printf('%04d-%08d', COALESCE(f.PtoVta, v.PuntoVentaAfip, 0), COALESCE(f.NroCbte, v.NumeroComprobanteAfip, 0))";
            var docSql = useMySqlDialect
                ? "CAST(COALESCE(f.DocNroReceptor, v.NroDocReceptor, '') AS CHAR)"
                : "CAST(COALESCE(f.DocNroReceptor, v.NroDocReceptor, '') AS TEXT)";
            var idSql = useMySqlDialect
                ? "CAST(v.Id AS CHAR)"
                : "CAST(v.Id AS TEXT)";
            var numeroInternoSql = useMySqlDialect
                ? "CONCAT('VENTA #', v.Id)"
                : "'VENTA #' || v.Id";
            // Sales with no branch count as branch 1.
            var sucursalFilter = filtrarSucursal
                ? " AND COALESCE(v.SucursalId, 1) = @SucursalId"
                : string.Empty;

            // Bounds are converted from Argentina local time to UTC, so FechaHora is compared as a
            // UTC value.
            var desdeUtc = desde.HasValue ? sistemaStock.Helpers.ArgentinaTimeHelper.FromArgentinaLocalToUtc(desde.Value) : (DateTime?)null;
            var hastaUtc = hasta.HasValue ? sistemaStock.Helpers.ArgentinaTimeHelper.FromArgentinaLocalToUtc(hasta.Value) : (DateTime?)null;

            // Only the dialect fragments and the SaldoFavor choice are put into the SQL text; all
            // user input travels as parameters.
            var sql = $@"
            SELECT  v.Id               AS VentaId,
                    v.FechaHora        AS FechaHora,
                    v.NumeroInterno     AS NumeroInterno,
                    v.TotalFinal       AS VentaTotalFinal,
                    {(tieneSaldoFavor ? "v.SaldoFavor" : "0")} AS SaldoFavor,
                    COALESCE(f.PtoVta, v.PuntoVentaAfip)           AS PtoVta,
                    COALESCE(f.NroCbte, v.NumeroComprobanteAfip)   AS NroCbte,
                    COALESCE(f.TipoCbte, v.TipoComprobanteAfip)    AS TipoCbte,
                    COALESCE(NULLIF(TRIM(f.NombreReceptor), ''), NULLIF(TRIM(v.RazonSocialReceptor), '')) AS NombreReceptor,
                    COALESCE(f.TotalCbte, v.TotalFinal)            AS TotalCbte,
                    COALESCE(f.MonedaId, v.MonedaId)               AS MonedaId,
                    COALESCE(f.MonedaCotizacion, v.MonedaCotizacion) AS MonedaCotizacion,
                    f.Resultado                                    AS Resultado,
                    f.FechaEmisionCbte                             AS FechaEmisionCbte,
                    COALESCE(f.DocNroReceptor, v.NroDocReceptor)   AS DocNroReceptor,
                    CASE WHEN f.VentaId IS NULL THEN 0 ELSE 1 END  AS EsFiscalFlag,
                COALESCE((SELECT COUNT(1) FROM NotasAfip n WHERE n.VentaId = v.Id), 0) AS NotasEmitidas
                FROM Ventas v
                LEFT JOIN FacturasAfip f ON f.VentaId = v.Id
                WHERE (@VentaId IS NULL OR v.Id = @VentaId)
                  AND (@Desde IS NULL OR v.FechaHora >= @Desde)
                  AND (@Hasta IS NULL OR v.FechaHora <= @Hasta)
                  AND (
                        @Texto IS NULL OR @Texto = '' OR
                        UPPER(COALESCE(f.NombreReceptor, v.RazonSocialReceptor)) LIKE @TextoUpperLike OR
                        UPPER(v.NumeroInterno) LIKE @TextoUpperLike OR
                        UPPER({serieSql}) LIKE @TextoUpperLike OR
                        {docSql} LIKE @TextoLike OR
                        {idSql} LIKE @TextoLike OR
                        UPPER({numeroInternoSql}) LIKE @TextoUpperLike
                      )
                   AND (@ModoFiscal IS NULL
                        OR (@ModoFiscal = 1 AND f.VentaId IS NOT NULL)
                        OR (@ModoFiscal = 0 AND f.VentaId IS NULL))
                  AND COALESCE(v.EsPresupuesto, 0) = 0
                  {sucursalFilter}
                ORDER BY v.FechaHora DESC
                LIMIT 200;";

            return await _dbHelper.QueryAsync<FacturaNotaRow>(
                sql,
                new
                {
                    Desde = desdeUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Hasta = hastaUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Texto = texto,
                    TextoUpperLike = texto is null ? null : $"%{texto.ToUpperInvariant()}%",
                    TextoLike = texto is null ? null : $"%{texto}%",
                    VentaId = ventaObjetivoId,
                    ModoFiscal = modoFiscalParametro,
                    SucursalId = sucursalActualId
                });
        }

        /// <summary>
        /// Decides from the full exception text, inner exceptions included, whether a MySQL-syntax
        /// statement hit a SQLite database, by looking for SQLite error phrases or MySQL-only
        /// names.
        /// </summary>
        private static bool IsSqliteDialectMismatch(Exception ex)
        {
            var mensaje = ex.ToString();

            return mensaje.Contains("SQLite", StringComparison.OrdinalIgnoreCase) ||
                   mensaje.Contains("LPAD", StringComparison.OrdinalIgnoreCase) ||
                   mensaje.Contains("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) ||
                   mensaje.Contains("no such function", StringComparison.OrdinalIgnoreCase) ||
                   mensaje.Contains("no such table", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only sets the filters; the first load happens later through InitializeAsync or through
        /// the mode setter.
        /// </summary>
        private void AplicarPrefiltro(SeleccionarFacturaNotaPrefiltro prefiltro)
        {
            if (prefiltro is null)
            {
                return;
            }

            // Only positive ids become a target; zero or negative ones are ignored.
            if (prefiltro.VentaIdObjetivo.HasValue && prefiltro.VentaIdObjetivo.Value > 0)
            {
                _ventaObjetivoId = prefiltro.VentaIdObjetivo;
            }

            // Centres a two-week window on the reference date, from 7 days before to 7 days after.
            if (prefiltro.FechaReferencia.HasValue)
            {
                var fecha = prefiltro.FechaReferencia.Value.Date;
                FiltroDesde = fecha.AddDays(-7);
                FiltroHasta = fecha.AddDays(7);
            }

            var textoBusqueda = prefiltro.ObtenerTextoBusqueda();
            if (!string.IsNullOrWhiteSpace(textoBusqueda))
            {
                TextoBusqueda = textoBusqueda;
            }

            var modoFiscalSeleccion = prefiltro.EsFiscal switch
            {
                true => ModosFiltro.FirstOrDefault(m => m.EsFiscal == true),
                false => ModosFiltro.FirstOrDefault(m => m.EsFiscal == false),
                _ => ModosFiltro.FirstOrDefault(m => m.EsFiscal is null)
            };

            if (modoFiscalSeleccion is not null)
            {
                ModoFiscalSeleccionado = modoFiscalSeleccion;
            }
        }

        /// <summary>
        /// Notifies only on a real change.
        /// </summary>
        private void ActualizarPrefiltroSinResultados(bool valor)
        {
            if (_prefiltroSinResultados != valor)
            {
                _prefiltroSinResultados = valor;
                OnPropertyChanged(nameof(PrefiltroSinResultados));
            }
        }

        /// <summary>
        /// Builds an unsaved invoice for a non-fiscal sale. Point of sale comes from the sale or
        /// the parsed internal number, and the number from the parsed internal number, then the
        /// sale's NumeroInterno digits, then the sale id.
        /// </summary>
        private static FacturaAfip CrearFacturaTemporalDesdeVenta(Venta venta, FacturaNotaListadoItem item)
        {
            var (ptoVtaNumeroInterno, nroCbteNumeroInterno) = ParseNumeroInterno(item.NumeroInterno);
            var ptoVta = venta.PuntoVentaAfip ?? ptoVtaNumeroInterno;
            var nroCbte = nroCbteNumeroInterno ?? TryParseNullableLong(venta.NumeroInterno) ?? venta.Id;
            var nombreReceptor = !string.IsNullOrWhiteSpace(venta.RazonSocialReceptor)
                ? venta.RazonSocialReceptor!
                : item.Cliente;
            // The amount is the total less the credit balance, never below zero, rounded to cents
            // with halves away from zero. For example 100 with a credit of 150 gives 0, and 10.005
            // with no credit gives 10.01.
            var totalFiscalTemporal = Math.Round(Math.Max(0m, venta.TotalFinal - venta.SaldoFavor), 2, MidpointRounding.AwayFromZero);

            return new FacturaAfip
            {
                VentaId = venta.Id,
                PtoVta = ptoVta,
                TipoCbte = venta.TipoCbte,
                NroCbte = nroCbte,
                FechaEmisionCbte = venta.FechaHora.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                TotalIVA = null,
                TotalNeto = totalFiscalTemporal,
                TotalCbte = totalFiscalTemporal,
                Resultado = null,
                Observaciones = null,
                Concepto = 1,
                DocTipoReceptor = venta.TipoDocReceptor,
                DocNroReceptor = venta.NroDocReceptor,
                NombreReceptor = nombreReceptor,
                DomicilioReceptor = venta.DomicilioReceptor,
                CondicionIVAReceptor = null,
                MonedaId = string.IsNullOrWhiteSpace(venta.MonedaId) ? "PES" : venta.MonedaId,
                MonedaCotizacion = venta.MonedaCotizacion <= 0 ? 1m : venta.MonedaCotizacion
            };
        }

        /// <summary>
        /// Splits on '-' and keeps only digits on each side: "0003-00000042" gives (3, 42).
        /// Otherwise all digits of the whole string form the number: "A-12" has no digits on the
        /// left, so it gives (null, 12), and "VENTA #15" gives (null, 15).
        /// </summary>
        private static (int? PtoVta, long? NroCbte) ParseNumeroInterno(string? numeroInterno)
        {
            if (string.IsNullOrWhiteSpace(numeroInterno))
            {
                return (null, null);
            }

            var partes = numeroInterno.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (partes.Length == 2)
            {
                var soloDigitosPto = new string(partes[0].Where(char.IsDigit).ToArray());
                var soloDigitosNro = new string(partes[1].Where(char.IsDigit).ToArray());
                if (int.TryParse(soloDigitosPto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pto) &&
                    long.TryParse(soloDigitosNro, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nro))
                {
                    return (pto, nro);
                }
            }

            // Fails, and so yields (null, null), when there are no digits or they overflow a long.
            if (long.TryParse(new string(numeroInterno.Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var soloNro))
            {
                return (null, soloNro);
            }

            return (null, null);
        }

        /// <summary>
        /// Keeps only the digits, so "VENTA #15" parses as 15; text without digits, or with too
        /// many to fit a long, gives null.
        /// </summary>
        private static long? TryParseNullableLong(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            var numerico = new string(valor.Where(char.IsDigit).ToArray());
            return long.TryParse(numerico, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
    }
}
