/*
 * Lists credit and debit notes in a paged grid or card view that the server sorts, and lets the
 * user filter them, open a note's detail or PDF, email a note and start the wizard that issues new
 * ones. The filter inputs are bindable properties, and CargarNotasAsync turns them into a
 * NotasPageRequest. The request behind the visible page is kept in _appliedPage, so paging,
 * page-size changes and sorting reuse it instead of any filter edits not yet applied. Reads can
 * overlap: each new read cancels the previous token source, and only the latest read clears the
 * busy flag. Permission checking and the first load run once, through an initialization task that
 * Loaded or the public entry points start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Control de listado de notas con filtros y paginado.
    /// </summary>
    public partial class NotasControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Pages are 1-based, and this is also the page reported before any read has succeeded.
        /// </summary>
        private const int DefaultNotesPageNumber = 1;

        private readonly IDatabaseHelper _dbHelper;
        private readonly PermissionService _permissionService;
        private bool _isBusy;
        /// <summary>
        /// Token source of the read in flight, or null when no read is running. A new read cancels
        /// it, and the finally block of CargarNotasAsync clears it only if it still points to that
        /// read's own source.
        /// </summary>
        private CancellationTokenSource? _notesReadCts;
        /// <summary>
        /// Request behind the page now on screen, including the snapshot id the server returned.
        /// The null-forgiving default leaves it null until the first successful read, which is why
        /// every reader null-checks it.
        /// </summary>
        private NotasPageRequest _appliedPage = default!;
        /// <summary>
        /// Row count across all pages, as reported by the last successful read.
        /// </summary>
        private int _notesTotal;

        public int NotesPageNumber => _appliedPage?.PageNumber ?? DefaultNotesPageNumber;

        /// <summary>
        /// Rounds the total up to whole pages using the applied request's page size, so a size that
        /// is picked but not yet loaded doesn't change the count. For example, 120 notes at 50 per
        /// page give 3 pages, and zero notes still report 1 page.
        /// </summary>
        public int NotesPageCount => Math.Max(1, (int)Math.Ceiling((double)_notesTotal / (_appliedPage?.PageSize ?? NotesPageSize)));

        /// <summary>
        /// Both paging flags turn false while a read runs, so navigation can't start another read
        /// in the middle of one.
        /// </summary>
        public bool CanPreviousNotesPage => !_isBusy && NotesPageNumber > DefaultNotesPageNumber;

        public bool CanNextNotesPage => !_isBusy && NotesPageNumber < NotesPageCount;

        public string NotesPageSummary => _isBusy
            ? "Consultando notas…"
            : $"{_notesTotal:N0} notas · Página {NotesPageNumber} de {NotesPageCount}";

        /// <summary>
        /// Choices for rows per page. NotesPageSize holds the current pick and is read at the start
        /// of each load.
        /// </summary>
        public int[] NotesPageSizes { get; } = new[] { 50, 100, 200 };

        public int NotesPageSize { get; set; } = 50;

        public ObservableCollection<TipoNotaFiltroItem> TiposDisponibles { get; }

        public ObservableCollection<EstadoNotaFiltroItem> EstadosDisponibles { get; }

        public AsyncRelayCommand<object?> RefrescarCommand { get; }

        public AsyncRelayCommand<object?> AplicarFiltrosCommand { get; }

        public RelayCommand<object?> LimpiarFiltrosCommand { get; }

        public RelayCommand<object?> QuitarFiltroVentaCommand { get; }

        public ObservableCollection<NotaListadoItem> Notas { get; private set; } = new();

        public AsyncRelayCommand<object?> NuevaNotaCommand { get; }

        public AsyncRelayCommand<NotaListadoItem?> VerDetalleCommand { get; }

        public AsyncRelayCommand<NotaListadoItem?> AbrirPdfCommand { get; }

        // Estado del orden grilla / búsqueda servidora.
        private string _notesSortKey = "Fecha";
        /// <summary>
        /// Sort key and direction sent with every request. They start as newest first on the Fecha
        /// key and change only in SortNotesAsync.
        /// </summary>
        private bool _notesSortDescending = true;

        public NotasControl()
        {
            InitializeComponent();
            // Sort requests from the card view take the same server-sorting path as clicks on grid
            // headers.
            noteCards.QuerySortAsync = SortNotesAsync;
            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            _permissionService = App.ServiceProvider.GetRequiredService<PermissionService>();

            // The null tipo on the first option means no type filter.
            TiposDisponibles = new ObservableCollection<TipoNotaFiltroItem>
            {
                new("Todos", null),
                new("Notas de crédito", AfipNotaTipo.Credito),
                new("Notas de débito", AfipNotaTipo.Debito)
            };

            EstadosDisponibles = new ObservableCollection<EstadoNotaFiltroItem>
            {
                EstadoNotaFiltroItem.Todos(),
                EstadoNotaFiltroItem.Emitida(),
                new("Pendiente", "Pendiente", "P"),
                new("Rechazada", "Rechazada", "R")
            };

            // The first option of each list, meaning no type and no status filter, is selected
            // before the default date range is applied.
            _filtroTipoSeleccionado = TiposDisponibles.First();
            _filtroEstadoSeleccionado = EstadosDisponibles.First();
            EstablecerFiltrosPredeterminados();

            // Refresh and apply both restart at page 1 from the current filter inputs, not from
            // the applied request.
            RefrescarCommand = new AsyncRelayCommand<object?>(_ => CargarNotasAsync(DefaultNotesPageNumber));
            AplicarFiltrosCommand = new AsyncRelayCommand<object?>(_ => CargarNotasAsync(DefaultNotesPageNumber), _ => PuedeAplicarFiltros);
            LimpiarFiltrosCommand = new RelayCommand<object?>(_ => LimpiarFiltros());
            QuitarFiltroVentaCommand = new RelayCommand<object?>(_ => QuitarFiltroVenta());
            NuevaNotaCommand = new AsyncRelayCommand<object?>(_ => AbrirAsistenteNuevaNotaAsync(), _ => PuedeCrearNotas);
            // When invoked without a parameter, as from a toolbar, the detail and PDF commands
            // fall back to the selected row. The PDF command is enabled only if that row has a
            // stored PDF path.
            VerDetalleCommand = new AsyncRelayCommand<NotaListadoItem?>(nota => MostrarDetalleAsync(nota ?? NotaSeleccionada), _ => PuedeVerDetalle);
            AbrirPdfCommand = new AsyncRelayCommand<NotaListadoItem?>(nota => AbrirPdfAsync(nota ?? NotaSeleccionada), nota => (nota ?? NotaSeleccionada)?.TienePdf == true);

            // The control is its own binding source for the XAML.
            DataContext = this;
            _snackbarHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(SnackbarDisplaySeconds)
            };
            _snackbarHideTimer.Tick += SnackbarHideTimer_Tick;

            // The first Loaded starts initialization, which already loads page 1. Later Loaded
            // events, such as after the control is detached and reattached, find the task already
            // created and reload explicitly so the list is fresh.
            Loaded += async (_, _) =>
            {
                var initializedBefore = _initializeTask is not null;
                await EnsureInitializedAsync().ConfigureAwait(true);
                if (initializedBefore)
                {
                    await CargarNotasAsync(DefaultNotesPageNumber).ConfigureAwait(true);
                }
            };
            // The event hub subscription lasts only while the control is loaded, so an unloaded
            // control doesn't react to newly issued notes.
            Loaded += (_, _) => NotasEventHub.NotaEmitida += OnNotaEmitida;
            Unloaded += (_, _) => NotasEventHub.NotaEmitida -= OnNotaEmitida;

            Unloaded += (_, _) => _snackbarHideTimer.Stop();

            // Cancelling on unload makes any pending read end quietly through the cancellation
            // catch in CargarNotasAsync.
            Unloaded += (_, _) => _notesReadCts?.Cancel();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Runs once per control through EnsureInitializedAsync. Creation is allowed with either
        /// the Notas or the Notas.Emitir permission, checked in that order. A failed check denies
        /// creation and shows a warning, but the first page still loads.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                var puedeCrear = await _permissionService.HasPermissionAsync("Notas").ConfigureAwait(true);
                if (!puedeCrear)
                {
                    puedeCrear = await _permissionService.HasPermissionAsync("Notas.Emitir").ConfigureAwait(true);
                }

                _puedeCrearNotas = puedeCrear;
                OnPropertyChanged(nameof(PuedeCrearNotas));
            }
            catch (Exception ex)
            {
                _puedeCrearNotas = false;
                OnPropertyChanged(nameof(PuedeCrearNotas));
                CustomMessageBox.Show($"No se pudo validar los permisos: {ex.Message}", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            await CargarNotasAsync(DefaultNotesPageNumber).ConfigureAwait(true);
        }

        public DateTime? FiltroDesde
        {
            get => _filtroDesde;
            set
            {
                // Only the date part is kept, and a start after the current end is pulled back to
                // the end so the range can't be inverted. For example, picking the 20th while the
                // end is the 10th stores the 10th.
                var normalized = value?.Date;
                if (normalized.HasValue && FiltroHasta.HasValue && normalized > FiltroHasta)
                {
                    normalized = FiltroHasta;
                }

                if (_filtroDesde != normalized)
                {
                    _filtroDesde = normalized;
                    OnPropertyChanged(nameof(FiltroDesde));
                    OnPropertyChanged(nameof(PuedeAplicarFiltros));
                }
            }
        }

        public DateTime? FiltroHasta
        {
            get => _filtroHasta;
            set
            {
                var normalized = value?.Date;
                // Mirrors FiltroDesde: an end before the current start is raised to the start.
                if (normalized.HasValue && FiltroDesde.HasValue && normalized < FiltroDesde)
                {
                    normalized = FiltroDesde;
                }

                if (_filtroHasta != normalized)
                {
                    _filtroHasta = normalized;
                    OnPropertyChanged(nameof(FiltroHasta));
                    OnPropertyChanged(nameof(PuedeAplicarFiltros));
                }
            }
        }

        public string? FiltroTextoLibre
        {
            get => _filtroTextoLibre;
            set
            {
                if (_filtroTextoLibre != value)
                {
                    _filtroTextoLibre = value;
                    OnPropertyChanged(nameof(FiltroTextoLibre));
                    OnPropertyChanged(nameof(PuedeAplicarFiltros));
                }
            }
        }

        public TipoNotaFiltroItem FiltroTipoSeleccionado
        {
            get => _filtroTipoSeleccionado;
            set
            {
                // The options are the instances held in TiposDisponibles, so a reference
                // comparison detects a new pick.
                if (!ReferenceEquals(_filtroTipoSeleccionado, value))
                {
                    _filtroTipoSeleccionado = value;
                    OnPropertyChanged(nameof(FiltroTipoSeleccionado));
                    OnPropertyChanged(nameof(PuedeAplicarFiltros));
                }
            }
        }

        public EstadoNotaFiltroItem FiltroEstadoSeleccionado
        {
            get => _filtroEstadoSeleccionado;
            set
            {
                if (!ReferenceEquals(_filtroEstadoSeleccionado, value))
                {
                    _filtroEstadoSeleccionado = value;
                    OnPropertyChanged(nameof(FiltroEstadoSeleccionado));
                    OnPropertyChanged(nameof(PuedeAplicarFiltros));
                }
            }
        }

        /// <summary>
        /// A venta filter counts as active only while a venta id is set; a description alone
        /// doesn't count.
        /// </summary>
        public bool FiltroVentaActivo => _filtroVentaId.HasValue;

        public string? FiltroVentaDescripcion
        {
            get => _filtroVentaDescripcion;
            private set
            {
                if (!string.Equals(_filtroVentaDescripcion, value, StringComparison.Ordinal))
                {
                    _filtroVentaDescripcion = value;
                    OnPropertyChanged(nameof(FiltroVentaDescripcion));
                }
            }
        }

        public bool PuedeAplicarFiltros => !_isBusy;

        public bool PuedeCrearNotas => _puedeCrearNotas;

        public NotaListadoItem? NotaSeleccionada
        {
            get => _notaSeleccionada;
            set
            {
                if (!ReferenceEquals(_notaSeleccionada, value))
                {
                    _notaSeleccionada = value;
                    OnPropertyChanged(nameof(NotaSeleccionada));
                    // The detail and PDF commands depend on the selection, so their CanExecute is
                    // queried again here.
                    OnPropertyChanged(nameof(PuedeVerDetalle));
                    VerDetalleCommand.RaiseCanExecuteChanged();
                    AbrirPdfCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool PuedeVerDetalle => NotaSeleccionada is not null;

        /// <summary>
        /// Reads one page of notes and replaces the list. With useAppliedFilter false, the filters
        /// come from the current inputs. With true, the applied request is copied, so paging and
        /// sorting keep the filters that produced the visible page even after the inputs were
        /// edited. The page number, current page size and sort are always laid over the chosen
        /// request. On success, the sort arrows, empty state and selection are rebuilt; on failure,
        /// the previous rows stay.
        /// </summary>
        private async Task CargarNotasAsync(int pageNumber = DefaultNotesPageNumber, bool useAppliedFilter = false)
        {
            // The origin stored by the venta filter is in scope for the whole load.
            using var origin = DocumentOriginScope.Use(_filtroVentaOrigin);

            // Returns when the control is busy but no read is tracked. A tracked read in flight is
            // cancelled and replaced below instead.
            if (_isBusy && _notesReadCts is null)
            {
                return;
            }

            // Cancelling first means a slower earlier read can't overwrite this one, because its
            // result is dropped in the cancellation catch.
            _notesReadCts?.Cancel();
            using var readCts = new CancellationTokenSource();
            _notesReadCts = readCts;
            var token = readCts.Token;
            // Captured before any await, so the result can be dropped if the UI read context
            // changes in the meantime.
            var readContext = UiReadContext.Capture();

            // The selected id is remembered so the same note can be selected again if it appears
            // on the new page.
            var seleccionada = NotaSeleccionada?.Id;
            // Going busy disables paging, applying filters and creating notes until the finally
            // block runs.
            _isBusy = true;
            NotifyNotesPaging();
            OnPropertyChanged(nameof(PuedeAplicarFiltros));
            AplicarFiltrosCommand.RaiseCanExecuteChanged();
            NuevaNotaCommand.RaiseCanExecuteChanged();

            var tipo = FiltroTipoSeleccionado?.Tipo;
            // Blank or whitespace text means no text filter.
            var texto = string.IsNullOrWhiteSpace(FiltroTextoLibre) ? null : FiltroTextoLibre;
            var desde = FiltroDesde;
            var hasta = FiltroHasta;
            var ventaId = _filtroVentaId;
            IReadOnlyList<string>? estados = FiltroEstadoSeleccionado?.Estados;
            if (estados is not null && estados.Count == 0)
            {
                estados = null;
            }

            // The with expression copies the applied request, including its SnapshotId, instead of
            // changing the stored one.
            var request = useAppliedFilter && _appliedPage is not null
                ? _appliedPage with { }
                : new NotasPageRequest
                {
                    Desde = desde,
                    Hasta = hasta,
                    Tipo = tipo,
                    Estados = estados?.ToArray(),
                    Texto = texto,
                    VentaId = ventaId
                };
            // The sort comes from the fields, so a sort change reaches the server even when the
            // applied filters are reused.
            request = request with
            {
                PageNumber = pageNumber,
                PageSize = NotesPageSize,
                SortKey = _notesSortKey,
                Descending = _notesSortDescending,
            };
            try
            {
                // The database read runs through UiReadScheduler under the name Notas.Listado with
                // this read's token. Rows are projected into NotaListadoItem inside that work,
                // before the result comes back to this method.
                var read = await UiReadScheduler.RunAsync(async () =>
                {
                    // When the applied request is reused, the origin is captured from that
                    // request; otherwise it comes from the venta filter origin. It is then
                    // attached to every row and to the stored request.
                    using var pageOrigin = DocumentOriginScope.Capture(useAppliedFilter ? _appliedPage : _filtroVentaOrigin);
                    var page = await DocumentOriginScope.Bind(_dbHelper).GetNotasPageAsync(request, token).ConfigureAwait(false);
                    var items = page.Items.Select(n => new NotaListadoItem(n)).ToList();
                    foreach (var item in items)
                    {
                        pageOrigin.Attach(item);
                    }

                    // The stored request takes the page number the server reports, not the one
                    // asked for, plus its snapshot id, so later paging continues from what was
                    // actually shown.
                    var appliedRequest = request with
                    {
                        PageNumber = page.PageNumber,
                        SnapshotId = page.SnapshotId,
                    };
                    pageOrigin.Attach(appliedRequest);
                    return (Page: page, Items: items, Request: appliedRequest);
                }, "Notas.Listado", token).ConfigureAwait(true);

                // A cancellation that lands after the read finished still drops the result here.
                token.ThrowIfCancellationRequested();
                if (!readContext.IsCurrent)
                {
                    return;
                }

                // The applied request and total are replaced only at this point, so a failed read
                // leaves paging on the last good page.
                _appliedPage = read.Request;
                _notesTotal = read.Page.TotalCount;
                // A new collection is assigned instead of refilling the old one, which is why
                // Notas is notified explicitly.
                Notas = new ObservableCollection<NotaListadoItem>(read.Items);

                OnPropertyChanged(nameof(Notas));
                // The server sorts and the grid's own sorting is suppressed, so header arrows are
                // set by hand. Only the column whose layout key matches the applied sort key shows
                // a direction; every other column is cleared.
                foreach (DataGridColumn column in NotasGrid.Columns)
                {
                    var key = DataGridLayoutBehavior.GetColumnLayoutKey(column);
                    column.SortDirection = key != null && key == _appliedPage.SortKey
                        ? (_appliedPage.Descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending)
                        : null;
                }

                noteCards.RefreshSortStatus();
                // The empty-state action that offers note creation appears only for users allowed
                // to create notes.
                noteCards.EmptyActionText = PuedeCrearNotas ? "Crear nota" : string.Empty;

                // The empty state tells "no data" apart from "no matches" by checking the applied
                // request against today's default range.
                noteCards.SetEmptyState(CardGridHost.ResolveEmptyState(hasItems: Notas.Count > 0, filtersActive: TieneFiltrosElegidos(_appliedPage, DateTime.Today)));

                // The selection is rebuilt: the earlier note by id if it is on this page,
                // otherwise the first row, otherwise none.
                NotaSeleccionada = null;

                if (seleccionada.HasValue)
                {
                    SeleccionarNotaPorId(seleccionada.Value);
                }

                if (NotaSeleccionada is null && Notas.Count > 0)
                {
                    NotaSeleccionada = Notas[0];
                }

                if (Notas.Count == 0)
                {
                    NotaSeleccionada = null;
                }

                AppLog.Info("Notas", "CargarNotas", "Notas cargadas.", "OK",
                    extra: new Dictionary<string, string> { ["Cantidad"] = Notas.Count.ToString() });
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // Any failure after cancellation, whether from a newer read or from unload, ends
                // quietly without touching the list.
                return;
            }
            catch (DocumentOriginChangedException ex)
            {
                // A change of origin is reported as information that asks the user to refresh, and
                // the rows already shown stay.
                CustomMessageBox.Show(ex.Message, "Actualizá las notas", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudieron leer las notas. Se conservaron los datos anteriores; revisá la conexión y volvé a intentar.", "Notas", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Notas", "CargarNotas", "Error al cargar notas.", ex, "FALLA");
            }
            finally
            {
                // Only the read that still owns the token source ends the busy state; a superseded
                // read leaves that to its replacement. For example, if read B cancels read A, A's
                // finally block sees B's source and does nothing.
                if (ReferenceEquals(_notesReadCts, readCts))
                {
                    _notesReadCts = null;
                    _isBusy = false;
                    NotifyNotesPaging();
                    OnPropertyChanged(nameof(PuedeAplicarFiltros));
                    AplicarFiltrosCommand.RaiseCanExecuteChanged();
                    NuevaNotaCommand.RaiseCanExecuteChanged();
                    VerDetalleCommand.RaiseCanExecuteChanged();
                    AbrirPdfCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Raises every property that depends on paging after the busy flag, page or total changes.
        /// </summary>
        private void NotifyNotesPaging()
        {
            OnPropertyChanged(nameof(NotesPageNumber));
            OnPropertyChanged(nameof(NotesPageSummary));
            OnPropertyChanged(nameof(CanPreviousNotesPage));
            OnPropertyChanged(nameof(CanNextNotesPage));
        }

        /// <summary>
        /// Previous and next reuse the applied request, so filter edits not yet applied don't leak
        /// into paging.
        /// </summary>
        private async void PreviousNotesPage_Click(object sender, RoutedEventArgs e)
        {
            if (CanPreviousNotesPage)
            {
                await CargarNotasAsync(NotesPageNumber - 1, useAppliedFilter: true).ConfigureAwait(true);
            }
        }

        private async void NextNotesPage_Click(object sender, RoutedEventArgs e)
        {
            if (CanNextNotesPage)
            {
                await CargarNotasAsync(NotesPageNumber + 1, useAppliedFilter: true).ConfigureAwait(true);
            }
        }

        private async void NotesPageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded and the applied-request check keep this from firing while bindings
            // initialize. A new size restarts at page 1 with the applied filters.
            if (IsLoaded && _appliedPage is not null && !_isBusy)
            {
                await CargarNotasAsync(DefaultNotesPageNumber, useAppliedFilter: true).ConfigureAwait(true);
            }
        }

        private async void NotesPageNumber_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || _isBusy || sender is not TextBox textBox)
            {
                return;
            }

            e.Handled = true;
            // Only whole numbers from 1 to the page count trigger a load. Anything else, such as 0
            // or a page past the end, is ignored.
            if (int.TryParse(textBox.Text, out var pageNumber)
                && pageNumber >= 1
                && pageNumber <= NotesPageCount)
            {
                await CargarNotasAsync(pageNumber, useAppliedFilter: true).ConfigureAwait(true);
            }

            // Pulls the bound value back into the box, so a rejected entry shows the current page
            // again.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        private async void NotasGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // The grid's own sort is cancelled. A header click toggles: ascending becomes
            // descending, and descending or unsorted becomes ascending.
            e.Handled = true;
            await SortNotesAsync(
                    e.Column,
                    e.Column.SortDirection == ListSortDirection.Ascending
                        ? ListSortDirection.Descending
                        : ListSortDirection.Ascending)
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Ordena las notas por la columna indicada (grilla o tarjeta) y recarga
        /// la página 1 ordenada en el servidor.
        /// </summary>
        private async Task SortNotesAsync(DataGridColumn column, ListSortDirection direction)
        {
            // Ignored while a read runs, so the sort fields can't change under a pending read.
            if (_isBusy)
            {
                return;
            }

            var key = DataGridLayoutBehavior.GetColumnLayoutKey(column);
            // Columns without a layout key can't be sorted on the server and are ignored.
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            _notesSortDescending = direction == ListSortDirection.Descending;
            _notesSortKey = key!;
            // Sorting restarts at page 1 and keeps the applied filters.
            await CargarNotasAsync(DefaultNotesPageNumber, useAppliedFilter: true).ConfigureAwait(true);
        }

        private void LimpiarFiltros()
        {
            // Resets every input to its default, including the venta filter, then reloads page 1
            // without waiting for the result.
            LimpiarFiltroVenta();
            EstablecerFiltrosPredeterminados();
            FiltroTextoLibre = null;
            FiltroTipoSeleccionado = TiposDisponibles.FirstOrDefault();
            FiltroEstadoSeleccionado = EstadosDisponibles.FirstOrDefault();
            _ = CargarNotasAsync(DefaultNotesPageNumber);
        }

        private void QuitarFiltroVenta()
        {
            // With neither an id nor a description set there is nothing to remove, so no reload
            // happens.
            if (!_filtroVentaId.HasValue && string.IsNullOrWhiteSpace(FiltroVentaDescripcion))
            {
                return;
            }

            LimpiarFiltroVenta();
            // Only the venta filter and the date range are reset; the text, type and status inputs
            // stay as they are.
            EstablecerFiltrosPredeterminados();
            _ = CargarNotasAsync(DefaultNotesPageNumber);
        }

        private void LimpiarFiltroVenta()
        {
            // The origin is dropped with the venta filter, so later loads no longer scope to it.
            _filtroVentaOrigin = null;

            if (_filtroVentaId.HasValue)
            {
                _filtroVentaId = null;
                OnPropertyChanged(nameof(FiltroVentaActivo));
            }

            if (!string.IsNullOrWhiteSpace(FiltroVentaDescripcion))
            {
                FiltroVentaDescripcion = null;
            }
        }

        /// <summary>
        /// Tells whether the request differs from the default view. Any type, status, text or venta
        /// counts as a filter, as does a date range other than today back to one month earlier.
        /// Null means nothing has loaded yet, so there are no filters. A request with null dates,
        /// as in the venta view, counts as filtered because null doesn't equal today.
        /// </summary>
        internal static bool TieneFiltrosElegidos(NotasPageRequest? request, DateTime hoy)
        {
            if (request is null)
            {
                return false;
            }

            if (request.Tipo.HasValue)
            {
                return true;
            }

            if (request.Estados is { Count: > 0 })
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(request.Texto))
            {
                return true;
            }

            if (request.VentaId.HasValue)
            {
                return true;
            }

            if (request.Hasta?.Date != hoy.Date)
            {
                return true;
            }

            if (request.Desde?.Date != CalcularFechaDesdePredeterminada(hoy).Date)
            {
                return true;
            }

            return false;
        }

        private void CrearNotaVacio_Click(object sender, RoutedEventArgs e)
        {
            // Runs the create command only when its CanExecute allows it, so the empty-state
            // button respects the permission check.
            if (NuevaNotaCommand.CanExecute(null))
            {
                NuevaNotaCommand.Execute(null);
            }
        }

        private void LimpiarFiltrosVacio_Click(object sender, RoutedEventArgs e)
            => LimpiarFiltrosCommand.Execute(null);

        private void EstablecerFiltrosPredeterminados()
        {
            // The default range runs from one month before today to today. The end is set first,
            // so the start's clamp compares against the new end.
            var hoy = DateTime.Today;
            FiltroHasta = hoy;
            FiltroDesde = CalcularFechaDesdePredeterminada(hoy);
        }

        /// <summary>
        /// AddMonths keeps the day when it can and otherwise moves to the last day of the earlier
        /// month, so the 31st maps to the 30th of a 30-day month.
        /// </summary>
        private static DateTime CalcularFechaDesdePredeterminada(DateTime fechaHasta)
            => fechaHasta.AddMonths(-1);

        /// <summary>
        /// Modo "Ver notas" disparado desde acciones de lectura del historial.
        /// </summary>
        public async Task MostrarNotasAsociadasAsync(VentaNotasFiltro filtro)
        {
            // The origin scope covers the whole operation, and the filter stays stored as the
            // origin for later loads until the venta filter is cleared.
            using var origin = DocumentOriginScope.Use(filtro);
            _filtroVentaOrigin = filtro;
            if (filtro is null)
            {
                throw new ArgumentNullException(nameof(filtro));
            }

            try
            {
                // Initialization has to finish first so its own load can't race the filtered load
                // below. If it fails, the method stops without applying the filter.
                await EnsureInitializedAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No fue posible preparar la vista de notas: {ex.Message}", "Notas", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The venta filter replaces every other criterion: dates, text, type and status are
            // cleared so all notes of that sale show.
            _filtroVentaId = filtro.VentaId;
            OnPropertyChanged(nameof(FiltroVentaActivo));
            FiltroVentaDescripcion = filtro.ConstruirDescripcion();

            FiltroDesde = null;
            FiltroHasta = null;
            FiltroTextoLibre = null;
            FiltroTipoSeleccionado = TiposDisponibles.FirstOrDefault();
            FiltroEstadoSeleccionado = EstadosDisponibles.FirstOrDefault();

            await CargarNotasAsync(DefaultNotesPageNumber).ConfigureAwait(true);

            // An empty result gets an explicit message that names the sale by its description, or
            // by its id when there is no description.
            if (Notas.Count == 0)
            {
                var descripcion = FiltroVentaDescripcion ?? $"la venta #{filtro.VentaId}";
                CustomMessageBox.Show($"No se encontraron notas asociadas a {descripcion}.", "Notas", MessageBoxButton.OK, MessageBoxImage.Information);
            }

        }

        private void SeleccionarNotaPorId(long notaId)
        {
            // Does nothing when the id isn't on the current page, so the existing selection stays.
            var nota = Notas.FirstOrDefault(n => n.Id == notaId);
            if (nota is not null)
            {
                NotaSeleccionada = nota;
            }
        }

        private Task AbrirAsistenteNuevaNotaAsync()
            => AbrirAsistenteNuevaNotaAsyncInternal(null);

        /// <summary>
        /// Modo desde historial: abre el asistente nuevo de N/C o N/D con la
        /// venta precargada. No existe flujo de crédito/débito sin comprobante.
        /// </summary>
        public Task AbrirAsistenteNuevaNotaDesdeHistorialAsync(SeleccionarFacturaNotaPrefiltro prefiltro)
            => AbrirAsistenteNuevaNotaAsyncInternal(prefiltro ?? throw new ArgumentNullException(nameof(prefiltro)));

        /// <summary>
        /// A second request while the selector is already opening is ignored, and the flag is reset
        /// in finally even if the wizard throws.
        /// </summary>
        private async Task AbrirAsistenteNuevaNotaAsyncInternal(SeleccionarFacturaNotaPrefiltro? prefiltro)
        {
            if (_abriendoSelector)
            {
                return;
            }

            _abriendoSelector = true;
            try
            {
                await AbrirAsistenteNuevaNotaCoreAsync(prefiltro).ConfigureAwait(true);
            }
            finally
            {
                _abriendoSelector = false;
            }
        }

        private async Task AbrirAsistenteNuevaNotaCoreAsync(SeleccionarFacturaNotaPrefiltro? prefiltro)
        {
            using var origin = DocumentOriginScope.Use(prefiltro);
            // Waits for initialization so the permission flag is settled before it is checked.
            await EnsureInitializedAsync().ConfigureAwait(true);

            if (!_puedeCrearNotas)
            {
                CustomMessageBox.Show("Tu usuario no tiene permisos para emitir notas.", "Notas", MessageBoxButton.OK, MessageBoxImage.Information);
                AppLog.Advertencia("Notas", "CrearNota", "Acceso denegado para emitir notas.", "FALLA");
                return;
            }

            try
            {
                var ventana = prefiltro is null
                    ? new SeleccionarFacturaNotaWindow()
                    : new SeleccionarFacturaNotaWindow(prefiltro);
                // Owned by the window that hosts this control, or by the main window when the
                // control isn't in one.
                ventana.Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                AppLog.Info("Notas", "CrearNota", "Se abre asistente de notas.", "OK");
                // ShowDialog keeps this method waiting until the wizard closes; the list isn't
                // reloaded here.
                ventana.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo iniciar la emisión de notas: {ex.Message}", "Notas", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Notas", "CrearNota", "Error al abrir asistente de notas.", ex, "FALLA");
            }
        }

        private Task EnsureInitializedAsync()
        {
            // The first call creates the task and later calls get the same one, so permission
            // checking and the first load run once per control however many callers arrive.
            _initializeTask ??= InitializeAsync();
            return _initializeTask;
        }

        /// <summary>
        /// Loads the full note, makes sure a PDF exists in the format chosen on the row, and shows
        /// it in the integrated viewer. Each step that fails shows its own message, logs the note
        /// id and stops.
        /// </summary>
        private async Task AbrirPdfAsync(NotaListadoItem? item)
        {
            using var origin = DocumentOriginScope.Use(item);
            if (item is null)
            {
                return;
            }

            NotaAfip? nota;
            try
            {
                nota = await _dbHelper.GetNotaAfipByIdAsync(item.Id).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo obtener la información de la nota: {ex.Message}", "Notas", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Notas", "AbrirPdf", "Error al obtener nota para PDF.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                return;
            }

            if (nota is null)
            {
                CustomMessageBox.Show("No se encontró la nota seleccionada en la base de datos.", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Notas", "AbrirPdf", "Nota no encontrada.", "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                return;
            }

            var formato = item.ObtenerFormatoSeleccionado();
            // The row's stored path takes priority over the database path, and a non-blank path is
            // copied onto the note before regeneration.
            var pdfPath = string.IsNullOrWhiteSpace(item.PdfPath) ? nota.PdfPath : item.PdfPath;
            if (!string.IsNullOrWhiteSpace(pdfPath))
            {
                nota.PdfPath = pdfPath;
            }

            var pdfResult = await NotaPdfRegenerator.EnsurePdfAsync(nota, formato, database: _dbHelper).ConfigureAwait(true);
            if (!pdfResult.Success || string.IsNullOrWhiteSpace(pdfResult.PdfPath))
            {
                CustomMessageBox.Show(pdfResult.ErrorMessage ?? "No se pudo regenerar el PDF de la nota.", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Notas", "AbrirPdf", "No se pudo regenerar el PDF.", "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                return;
            }

            var ownerWindow = Window.GetWindow(this);
            if (!TryOpenPdfInternal(pdfResult.PdfPath, ownerWindow))
            {
                CustomMessageBox.Show("No se pudo abrir la nota en el visor integrado. Intentá abrir el archivo manualmente.", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Notas", "AbrirPdf", "No se pudo abrir el PDF en visor integrado.", "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                return;
            }

            AppLog.Info("Notas", "AbrirPdf", "PDF de nota abierto.", "OK",
                extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
        }

        internal static bool TryOpenPdfInternal(string path, Window? owner)
        {
            try
            {
                // Any exception from the viewer becomes false, so callers handle a single failure
                // path.
                return PdfViewerHelper.ShowPdf(path, "Nota", owner, null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async void BtnEnviarNotaEmail_Click(object sender, RoutedEventArgs e)
        {
            // Email flow: check the plan, load the note, find the client through the note's sale
            // to suggest an address, confirm it with the user, optionally save it, build the PDF,
            // then send in the background.
            using var origin = DocumentOriginScope.Use((sender as FrameworkElement)?.DataContext);

            // Only buttons whose data context is a list row act; the origin scope above was opened
            // from that same data context.
            if (sender is not Button btn || btn.DataContext is not NotaListadoItem item) return;

            // The plan check comes before any database read, and its reason text is shown as it
            // is.
            if (!PlanGatingHelper.PuedeEnviarFacturasEmail())
            {
                CustomMessageBox.Show(PlanGatingHelper.MotivoBloqueo(), "Notas",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            NotaAfip? nota;
            try { nota = await _dbHelper.GetNotaAfipByIdAsync(item.Id); }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo obtener la información de la nota: {ex.Message}", "Notas",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Notas", "EnviarNotaEmail", "Error al obtener nota para email.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                return;
            }
            if (nota is null)
            {
                CustomMessageBox.Show("No se encontró la nota seleccionada en la base de datos.", "Notas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Notas", "EnviarNotaEmail", "Nota no encontrada.", "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                return;
            }

            Cliente? cliente = null;
            try
            {
                // The client is looked up only when the note has a positive sale id and that sale
                // has a positive client id. Any failure here leaves no client and no suggested
                // address.
                if (nota.VentaId is { } ventaId && ventaId > 0)
                {
                    var ventaCompleta = await _dbHelper.GetVentaCompletaAsync(ventaId);
                    if (ventaCompleta.Item1?.ClienteId is { } clienteId && clienteId > 0)
                        cliente = await _dbHelper.GetClienteByIdAsync(clienteId);
                }
            }
            catch (Exception) { }

            // Confirmación previa: se sugiere el email del cliente (si lo tiene)
            // y se permite corregirlo antes de enviar, con opción de guardarlo.
            var emailSugerido = cliente?.Email?.Trim() ?? string.Empty;
            // The suggestion is passed both as the initial value and as the reference value, and
            // the save option appears only when a client was found.
            var (email, guardarEmail) = InputDialog.PromptEmail(
                "Enviar nota por email",
                "Revisá o corregí el email antes de enviar la nota.",
                emailSugerido,
                emailSugerido,
                mostrarGuardar: cliente != null);
            // A blank answer ends the flow without a message.
            if (string.IsNullOrWhiteSpace(email)) return;
            email = email.Trim();
            if (!EmailValido(email))
            {
                CustomMessageBox.Show("El email ingresado no es válido.", "Notas",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The address is saved only when the user asked and it differs from the suggestion,
            // ignoring case. A failed save doesn't stop the sending.
            if (guardarEmail && cliente != null
                && !string.Equals(emailSugerido, email, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    cliente.Email = email;
                    await _dbHelper.SaveClienteAsync(cliente, isUpdate: true);
                }
                catch (Exception) { }
            }

            // The button is disabled and shows a loading icon while sending; its original content
            // is kept so it can be restored.
            var original = btn.Content;
            btn.IsEnabled = false;
            btn.Content = new PackIcon { Kind = PackIconKind.Loading, Width = 16, Height = 16 };
            Mouse.OverrideCursor = Cursors.Wait;

            // Once the background send starts, that task restores the button, so the finally block
            // restores it only when the flow stopped earlier.
            var envioIniciado = false;
            try
            {
                var pdfPath = await PrepararPdfNotaParaEmailAsync(item, nota);
                if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
                {
                    CustomMessageBox.Show("No se pudo generar el PDF de la nota.", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The voucher number uses the fiscal format when one exists: point of sale 3 and
                // number 125 give 0003-00000125. Otherwise it uses the internal number, or stays
                // empty. The date is formatted with the invariant culture.
                var datosEmail = new FacturaEmailDatos
                {
                    NombreComercio = Settings.Default.BusinessName,
                    NombreCliente = cliente?.Nombre?.Trim() ?? nota.NombreReceptor ?? item.Receptor,
                    NumeroComprobante = item.NumeroComprobante is > 0
                        ? $"{item.PuntoVenta:D4}-{item.NumeroComprobante.Value:D8}"
                        : item.NumeroInterno ?? string.Empty,
                    Fecha = item.FechaEmision?.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) ?? string.Empty,
                    TotalTexto = item.TotalFormateado,
                };

                // Set before the send starts, so the finally block leaves the button to the
                // background task.
                envioIniciado = true;
                MostrarSnackbar($"Enviando nota a {email}...", PackIconKind.EmailFast);
                IniciarEnvioNotaEmailEnSegundoPlano(btn, original, email, datosEmail, pdfPath);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                if (!envioIniciado)
                {
                    btn.Content = original;
                    btn.IsEnabled = true;
                }
            }
        }

        private void IniciarEnvioNotaEmailEnSegundoPlano(
            Button btn,
            object? originalContent,
            string email,
            FacturaEmailDatos datos,
            string pdfPath)
        {
            // Sends on the thread pool so the UI stays responsive. An exception is logged and
            // counts as a failed send, and in either case the button and the result snackbar are
            // updated back on the dispatcher.
            _ = Task.Run(async () =>
            {
                var ok = false;
                try
                {
                    ok = await FacturaEmailService.EnviarFacturaAsync(
                        email,
                        datos,
                        pdfPath,
                        progress: null,
                        tipoDocumento: "nota").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Email", "NotaEnvioBackground", "Error enviando nota por email en segundo plano.", ex, "FALLA",
                        extra: new Dictionary<string, string> { ["Email"] = email });
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    btn.Content = originalContent;
                    btn.IsEnabled = true;
                    MostrarSnackbar(ok
                            ? $"Nota enviada a {email}."
                            : "No se pudo enviar la nota. Revisá la conexión.",
                        ok ? PackIconKind.CheckCircle : PackIconKind.AlertCircle);
                });
            });
        }

        private async Task<string?> PrepararPdfNotaParaEmailAsync(NotaListadoItem item, NotaAfip nota)
        {
            using var origin = DocumentOriginScope.Use(item);

            // Email attachments are always A4, whatever format is picked on the row; the choice of
            // path follows the same rule as AbrirPdfAsync. When no PDF can be produced, this shows
            // its own warning and returns null.
            var formato = PdfHelper.TicketFormato.A4;
            var pdfPath = string.IsNullOrWhiteSpace(item.PdfPath) ? nota.PdfPath : item.PdfPath;
            if (!string.IsNullOrWhiteSpace(pdfPath))
            {
                nota.PdfPath = pdfPath;
            }

            var pdfResult = await NotaPdfRegenerator.EnsurePdfAsync(nota, formato, database: _dbHelper).ConfigureAwait(true);
            if (!pdfResult.Success || string.IsNullOrWhiteSpace(pdfResult.PdfPath))
            {
                CustomMessageBox.Show(pdfResult.ErrorMessage ?? "No se pudo regenerar el PDF de la nota.", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Notas", "EnviarNotaEmail", "No se pudo regenerar el PDF.", "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                return null;
            }

            return pdfResult.PdfPath;
        }

        private static bool EmailValido(string email)
        {
            // Requires MailAddress to parse the text and the text to contain an @ and a dot, so an
            // address like user@host, which MailAddress accepts, is rejected.
            try
            {
                var _ = new System.Net.Mail.MailAddress(email);
                return email.Contains('@') && email.Contains('.');
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hides the snackbar after SnackbarDisplaySeconds, and is stopped on unload.
        /// </summary>
        private readonly DispatcherTimer _snackbarHideTimer;
        /// <summary>
        /// Incremented on each snackbar request so that a deferred show from an older request can
        /// tell it is stale.
        /// </summary>
        private int _snackbarSequence;
        /// <summary>
        /// Reentrancy flag for the note wizard.
        /// </summary>
        private bool _abriendoSelector;
        private DateTime? _filtroDesde;
        private DateTime? _filtroHasta;
        private string? _filtroTextoLibre;
        private TipoNotaFiltroItem? _filtroTipoSeleccionado;
        private EstadoNotaFiltroItem? _filtroEstadoSeleccionado;
        private long? _filtroVentaId;
        /// <summary>
        /// Origin object of the active venta filter, which each load puts into DocumentOriginScope;
        /// null when no venta filter applies.
        /// </summary>
        private object? _filtroVentaOrigin;
        private string? _filtroVentaDescripcion;
        private NotaListadoItem? _notaSeleccionada;
        private bool _puedeCrearNotas;
        /// <summary>
        /// Initialization task, null until the first Loaded event or public entry point creates it.
        /// </summary>
        private Task? _initializeTask;
        private const int SnackbarDisplaySeconds = 3;

        /// <summary>
        /// Can be called from any thread: calls from other threads are posted back to the
        /// dispatcher. The host is collapsed and the new text set at once; then a
        /// Background-priority callback shows it and starts the hide timer. The sequence check in
        /// that callback lets only the latest request show, so a quick second message replaces the
        /// first with a fresh timer.
        /// </summary>
        private void MostrarSnackbar(string texto, PackIconKind icono = PackIconKind.CheckCircle)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(() => MostrarSnackbar(texto, icono));
                return;
            }

            // Nothing is shown while the control is unloaded or before the named XAML elements
            // exist.
            if (!IsLoaded || SnackbarHost is null || SnackbarText is null || SnackbarIcon is null)
            {
                return;
            }

            var sequence = ++_snackbarSequence;
            _snackbarHideTimer.Stop();
            SnackbarHost.Visibility = Visibility.Collapsed;
            SnackbarText.Text = texto.Trim();
            SnackbarIcon.Kind = icono;

            _ = Dispatcher.BeginInvoke(() =>
            {
                if (!IsLoaded || SnackbarHost is null || sequence != _snackbarSequence)
                {
                    return;
                }

                SnackbarHost.Visibility = Visibility.Visible;
                _snackbarHideTimer.Start();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SnackbarHideTimer_Tick(object? sender, EventArgs e)
        {
            // The timer stops itself on its first tick, so each show hides once.
            _snackbarHideTimer.Stop();
            if (SnackbarHost is not null)
            {
                SnackbarHost.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reloads the note from the database by id, so the detail window gets the full record
        /// instead of the list summary. A missing note or any error shows a message and logs the
        /// id.
        /// </summary>
        private async Task MostrarDetalleAsync(NotaListadoItem? item)
        {
            using var origin = DocumentOriginScope.Use(item);
            if (item is null)
            {
                return;
            }

            try
            {
                var nota = await _dbHelper.GetNotaAfipByIdAsync(item.Id).ConfigureAwait(true);
                if (nota is null)
                {
                    CustomMessageBox.Show("No se encontró la nota seleccionada en la base de datos.", "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AppLog.Advertencia("Notas", "VerDetalle", "Nota no encontrada.", "FALLA",
                        extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
                    return;
                }

                var detalle = new NotaDetalleWindow(nota)
                {
                    Owner = Window.GetWindow(this)
                };
                detalle.ShowDialog();
                AppLog.Info("Notas", "VerDetalle", "Detalle de nota abierto.", "OK",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No fue posible abrir el detalle de la nota: {ex.Message}", "Notas", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Notas", "VerDetalle", "Error al abrir detalle de nota.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["NotaId"] = item.Id.ToString() });
            }
        }

        private void OnNotaEmitida(object? sender, NotaEmitidaEventArgs e)
        {
            // The event can arrive on any thread, so the reload is marshalled to the dispatcher.
            // It reloads page 1 from the current filter inputs and then selects the new note if it
            // landed on that page.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await CargarNotasAsync().ConfigureAwait(true);
                SeleccionarNotaPorId(e.NotaId);
            });
        }

        private async void NotasGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // En vista de tarjetas los botones son iconos: el doble click sobre
            // ellos no debe abrir el detalle.
            if (noteCards.IsCards && e.OriginalSource is DependencyObject origen &&
                (CardGridHost.Ancestor<ButtonBase>(origen) is not null ||
                 CardGridHost.Ancestor<ComboBox>(origen) is not null))
            {
                return;
            }

            // Only opens the detail when a row is selected, and marks the event handled so it
            // doesn't continue to parent elements.
            if (NotaSeleccionada is null)
            {
                return;
            }

            e.Handled = true;
            await MostrarDetalleAsync(NotaSeleccionada).ConfigureAwait(true);
        }

        /// <summary>
        /// Filtros disponibles para el estado de la nota.
        /// </summary>
        public sealed class EstadoNotaFiltroItem
        {
            private readonly IReadOnlyList<string> _estados;

            /// <summary>
            /// Raw status values treated as issued, used both as the Emitida filter's codes and by
            /// EsEstadoEmitido for display.
            /// </summary>
            private static readonly string[] EmitidaEstados = { "Emitida", "A", "Aprobado", "Aprobada", "Aprobado por ARCA", "Aprobada por ARCA" };

            public EstadoNotaFiltroItem(string nombre, params string[] estados)
            {
                Nombre = nombre;
                if (estados is { Length: > 0 })
                {
                    _estados = estados
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                else
                {
                    _estados = Array.Empty<string>();
                }
            }

            public string Nombre { get; }

            public IReadOnlyList<string> Estados => _estados;

            public static EstadoNotaFiltroItem Todos() => new("Todos");

            /// <summary>
            /// Filtro que agrupa todos los valores que ARCA retorna como "emitida": <c>Emitida</c>,
            /// <c>A</c> y las variantes "Aprobado"/"Aprobada" (en masculino o femenino, y
            /// opcionalmente con el prefijo "Aprobado(a) por ARCA").
            /// </summary>
            public static EstadoNotaFiltroItem Emitida() => new("Emitida", EmitidaEstados);

            /// <summary>
            /// Matches against the issued list ignoring case; null or blank is never issued.
            /// </summary>
            public static bool EsEstadoEmitido(string? estado)
            {
                if (string.IsNullOrWhiteSpace(estado)) return false;
                foreach (var candidato in EmitidaEstados)
                    if (string.Equals(candidato, estado, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>
        /// Opciones de tipo de nota para el filtro.
        /// </summary>
        public sealed class TipoNotaFiltroItem
        {
            public TipoNotaFiltroItem(string nombre, AfipNotaTipo? tipo)
            {
                Nombre = nombre;
                Tipo = tipo;
            }

            public string Nombre { get; }

            public AfipNotaTipo? Tipo { get; }
        }

        /// <summary>
        /// Proyección simple para mostrar una nota en el listado.
        /// </summary>
        public sealed class NotaListadoItem
        {
            /// <summary>
            /// Copies the summary and normalizes it for display: blank texts become null, a blank
            /// currency becomes PES, a blank receiver becomes Consumidor Final, and the status is
            /// translated.
            /// </summary>
            public NotaListadoItem(NotaAfipResumen resumen)
            {
                Id = resumen.Id;
                TipoNota = resumen.TipoNota;
                Letra = resumen.Letra;
                TipoCbte = resumen.TipoCbte;
                PuntoVenta = resumen.PuntoVenta;
                NumeroComprobante = resumen.NumeroComprobante;
                NumeroInterno = string.IsNullOrWhiteSpace(resumen.NumeroInterno) ? null : resumen.NumeroInterno;
                FechaEmision = resumen.FechaEmision;
                EstadoOriginal = string.IsNullOrWhiteSpace(resumen.Estado) ? null : resumen.Estado.Trim();
                Estado = ConstruirEstadoDescripcion(EstadoOriginal);
                Total = resumen.Total;
                MonedaId = string.IsNullOrWhiteSpace(resumen.MonedaId) ? "PES" : resumen.MonedaId;
                MonedaCotizacion = resumen.MonedaCotizacion;
                Receptor = ConstruirReceptor(resumen);
                Motivo = resumen.Motivo ?? string.Empty;
                PdfPath = string.IsNullOrWhiteSpace(resumen.PdfPath) ? null : resumen.PdfPath;
                // The default PDF format follows the configured paper width. Only when the width
                // isn't positive does it fall back to the format inferred from the stored PDF
                // path.
                FormatoPdfSeleccionado = ObtenerFormatoPredeterminadoDesdeAncho(Settings.Default.PaperWidth)
                    ?? ConvertirFormato(NotaPdfFileHelper.InferFormatFromPath(PdfPath));
                EsFiscal = resumen.EsFiscal;
            }

            public long Id { get; }

            public string TipoNota { get; }

            public string Letra { get; }

            public int TipoCbte { get; }

            public int PuntoVenta { get; }

            public long? NumeroComprobante { get; }

            public string? NumeroInterno { get; }

            public DateTime? FechaEmision { get; }

            public string Estado { get; }

            public string? EstadoOriginal { get; }

            public decimal Total { get; }

            public string MonedaId { get; }

            public decimal MonedaCotizacion { get; }

            public string Receptor { get; }

            public string Motivo { get; }

            public string? PdfPath { get; }

            /// <summary>
            /// Controls whether the PDF command is enabled for this row.
            /// </summary>
            public bool TienePdf => !string.IsNullOrWhiteSpace(PdfPath);

            public string? FormatoPdfSeleccionado { get; set; }

            public bool EsFiscal { get; }

            public string TotalFormateado => CurrencyFormatter.Format(Total, MonedaId);

            public string TipoDescripcion
            {
                get
                {
                    // The type is inferred from the voucher code, not from the TipoNota text, and
                    // an unknown code shows plain Nota. The letter is upper-cased and added after
                    // a space.
                    var tipo = AfipNotaHelper.InferirTipoNota(TipoCbte);
                    var letra = string.IsNullOrEmpty(Letra) ? string.Empty : $" {Letra.ToUpperInvariant()}";
                    return tipo switch
                    {
                        AfipNotaTipo.Credito => $"Nota de crédito{letra}",
                        AfipNotaTipo.Debito => $"Nota de débito{letra}",
                        _ => "Nota"
                    };
                }
            }

            /// <summary>
            /// Maps any issued variant to Emitida, P to Pendiente and R to Rechazada, ignoring
            /// case. Other values are shown trimmed, and a missing status becomes a dash.
            /// </summary>
            private static string ConstruirEstadoDescripcion(string? estado)
            {
                if (string.IsNullOrWhiteSpace(estado))
                {
                    return "—";
                }

                var texto = estado.Trim();
                if (EstadoNotaFiltroItem.EsEstadoEmitido(texto))
                {
                    return "Emitida";
                }

                if (string.Equals(texto, "P", StringComparison.OrdinalIgnoreCase))
                {
                    return "Pendiente";
                }

                if (string.Equals(texto, "R", StringComparison.OrdinalIgnoreCase))
                {
                    return "Rechazada";
                }

                return texto;
            }

            public PdfHelper.TicketFormato ObtenerFormatoSeleccionado()
            {
                // 58 and 80 pick the ticket formats; anything else, including null or A4, gives
                // A4.
                return FormatoPdfSeleccionado switch
                {
                    "58" => PdfHelper.TicketFormato.T58,
                    "80" => PdfHelper.TicketFormato.T80,
                    _ => PdfHelper.TicketFormato.A4
                };
            }

            public string NumeroFormateado
            {
                get
                {
                    if (TieneNumeroAfip)
                    {
                        return NumeroNotaAfip;
                    }

                    return "—";
                }
            }

            public string NumeroTooltip
            {
                get
                {
                    // Shows both the fiscal and the internal number when both exist, either one
                    // alone, or a dash placeholder when neither does.
                    var tieneInterno = !string.IsNullOrWhiteSpace(NumeroInterno);
                    if (TieneNumeroAfip && tieneInterno)
                    {
                        return $"N° Fiscal ARCA: {NumeroNotaAfip}\nN° Interno: {NumeroInternoFormateado}";
                    }

                    if (TieneNumeroAfip)
                    {
                        return $"N° Fiscal ARCA: {NumeroNotaAfip}";
                    }

                    if (tieneInterno)
                    {
                        return $"N° Interno: {NumeroInternoFormateado}";
                    }

                    return "N° Fiscal: —";
                }
            }

            /// <summary>
            /// A fiscal number exists only when it is positive; zero or null means none was
            /// assigned.
            /// </summary>
            private bool TieneNumeroAfip => NumeroComprobante.HasValue && NumeroComprobante.Value > 0;

            /// <summary>
            /// Pads the point of sale to 4 digits and the number to 8.
            /// </summary>
            private string NumeroNotaAfip => TieneNumeroAfip
                ? $"{PuntoVenta:D4}-{NumeroComprobante!.Value:D8}"
                : "—";

            public string NumeroInternoFormateado => !string.IsNullOrWhiteSpace(NumeroInterno)
                ? NumeroInterno!.Trim()
                : "—";

            private static string ConstruirReceptor(NotaAfipResumen resumen)
            {
                var nombre = string.IsNullOrWhiteSpace(resumen.NombreReceptor) ? "Consumidor Final" : resumen.NombreReceptor;
                // The document number is added in parentheses only when positive, so a receiver
                // with document 12345 displays as its name followed by (12345).
                return resumen.DocNroReceptor is > 0 ? $"{nombre} ({resumen.DocNroReceptor})" : nombre;
            }

            private static string? ConvertirFormato(PdfHelper.TicketFormato formato)
            {
                return formato switch
                {
                    PdfHelper.TicketFormato.T58 => "58",
                    PdfHelper.TicketFormato.T80 => "80",
                    _ => "A4"
                };
            }

            private static string? ObtenerFormatoPredeterminadoDesdeAncho(int paperWidth)
            {
                // Width bands: 200 or more gives A4, 1 to 60 gives 58, 61 to 199 gives 80, and
                // zero or negative gives null so the caller falls back to the file path.
                if (paperWidth >= 200) { return "A4"; }
                if (paperWidth > 0 && paperWidth <= 60) { return "58"; }
                return paperWidth > 0 ? "80" : null;
            }
        }
    }
}
