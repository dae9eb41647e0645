/*
 * Shows a list of detail rows in a window, working either on a fixed list filtered in memory, on a
 * date-range search that replaces the list, or on pages fetched through a page loader, depending
 * on which delegates the constructor receives. Filter changes either call ApplyFilters locally or
 * send a new page query after a 250 ms delay. LoadPageAsync and Search_Click share one
 * cancellation source field, so a newer request cancels an older one and only the newest
 * re-enables controls in its finally block. Rows with details open a nested instance as a modal
 * child, and a request to open the module travels back up through SolicitaModulo and
 * SesionSolicitada, closing each window on the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

public partial class InicioDetalleWindow : Window
{
    /// <summary>
    /// When set, the window fetches pages from this loader instead of filtering rows in memory;
    /// Search_Click, Filter_Changed and the paging buttons check it first.
    /// </summary>
    private readonly Func<InicioDetalleConsulta, CancellationToken, Task<InicioDetallePagina>>? _pageLoader;
    /// <summary>
    /// Makes page queries carry the From/To dates, shows the date filters and turns the summary
    /// into the period total.
    /// </summary>
    private readonly bool _pageDates;
    /// <summary>
    /// Keeps LoadFirstPage from running twice and keeps Filter_Changed from querying before the
    /// first page has been requested.
    /// </summary>
    private bool _initialPageStarted;
    private InicioDetallePagina? _detailPage;
    private readonly Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<InicioFila>>>? _search;
    /// <summary>
    /// Holds the source of the newest request; a new request cancels it, and a finally block only
    /// touches the controls while the field still points to its own source.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Set by the Closed handler; code that resumes after an await checks it before touching the
    /// window.
    /// </summary>
    private bool _closed;
    private readonly Func<InicioDocumento, Window, Task>? _openDocument;
    private readonly InicioDocumento? _document;
    /// <summary>
    /// True while code itself fills the category list or restores the filters, so Filter_Changed
    /// ignores the events this raises.
    /// </summary>
    private bool _settingRows;
    private readonly string? _moduleLabel;
    private readonly InicioCajaSesion? _cajaSesion;

    private async void LoadFirstPage(object sender, RoutedEventArgs e)
    {
        if (_pageLoader is null || _initialPageStarted) return;
        _initialPageStarted = true;
        _appliedPageQuery = new InicioDetalleConsulta(
            "", "Todos", null, false, 50,
            _pageDates ? From.SelectedDate : null, _pageDates ? To.SelectedDate : null);
        await LoadPageAsync(_appliedPageQuery);
    }

    private async Task LoadPageAsync(InicioDetalleConsulta query, int delay = 0)
    {
        if (_pageLoader is null || _closed) return;
        // The older call is cancelled before the field is replaced, so its finally block finds a
        // different source and leaves the paging buttons alone.
        _searchCts?.Cancel();
        using var cts = new CancellationTokenSource();
        _searchCts = cts;
        // Captured before any await so the result can be checked against whether the same read
        // context is still current when it arrives.
        var context = UiReadContext.Capture();
        PreviousPage.IsEnabled = NextPage.IsEnabled = false;
        Status.Text = _detailPage is null
            ? "Cargando detalle…"
            : "Actualizando… Se conserva la página anterior hasta recibir los datos.";
        try
        {
            // Filter_Changed passes 250 here; a keystroke within that time cancels this token,
            // Task.Delay throws, and the first catch swallows it.
            if (delay > 0) await Task.Delay(delay, cts.Token);
            var page = await _pageLoader(query, cts.Token);
            // Drops a page that arrives after cancellation even if the loader finished without
            // observing the token.
            cts.Token.ThrowIfCancellationRequested();
            if (_closed) return;
            if (!context.IsCurrent)
            {
                InvalidateReadContext();
                return;
            }
            _detailPage = page;
            // The applied query advances only on success, so paging and Actualizar after a failure
            // work from the last query that loaded.
            _appliedPageQuery = query;
            _rows = page.Filas;
            _settingRows = true;
            var options = page.Categorias.Keys.Append(query.Categoria)
                .Where(c => !string.IsNullOrWhiteSpace(c) && c != "Todos")
                .Distinct().OrderBy(c => c).Prepend("Todos").ToArray();
            CategoryFilter.ItemsSource = options;
            CategoryFilter.SelectedItem = query.Categoria;
            CategoryFilter.Visibility = options.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
            _settingRows = false;
            Rows.ItemsSource = _rows;
            Rows.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // For Desde 51, Hasta 100, Coincidencias 230 and Total 500 this shows "51-100 de 230
            // registros · 500 en total"; the total part is left out when both counts match.
            Status.Text = page.Coincidencias == 0
                ? $"Sin coincidencias · {page.Total} registros en total"
                : $"{page.Desde}-{page.Hasta} de {page.Coincidencias} registros" +
                  (page.Total != page.Coincidencias ? $" · {page.Total} en total" : string.Empty);
            if (_pageDates)
            {
                SummaryValue.Text = page.Total.ToString();
                SummaryLabel.Text = "En el período";
            }
            UpdateDocumentAction();
        }
        catch (Exception) when (cts.IsCancellationRequested)
        {
            // Una búsqueda nueva decide la última operación visible.
        }
        catch (InicioDetalleContextChangedException)
        {
            // The loader reports a changed context this way; the window clears its data just as
            // for a stale capture.
            InvalidateReadContext();
            return;
        }
        catch (Exception ex)
        {
            // A failure that comes after the context changed is shown as a context change, not as
            // a query error.
            if (!context.IsCurrent)
            {
                InvalidateReadContext();
                return;
            }
            // Puts the filter controls back to the last applied query so they match the rows still
            // shown; _settingRows stops these assignments from starting another load.
            _settingRows = true;
            TextFilter.Text = _appliedPageQuery.Texto;
            CategoryFilter.SelectedItem = _appliedPageQuery.Categoria;
            // Dates are restored only if the applied query has a start date.
            if (_pageDates && _appliedPageQuery.Desde.HasValue)
            {
                From.SelectedDate = _appliedPageQuery.Desde;
                To.SelectedDate = _appliedPageQuery.Hasta;
            }
            _settingRows = false;
            Status.Text = "No se pudo consultar. Se conserva el detalle anterior; usá Actualizar para reintentar.";
            AppLog.Error("Inicio", "DetallePagina", "No se pudo cargar la página del detalle.", ex);
        }
        finally
        {
            // Only the newest request clears the field and sets the paging buttons from the
            // current page's flags; after InvalidateReadContext the page is null, so both stay
            // disabled.
            if (ReferenceEquals(_searchCts, cts))
            {
                _searchCts = null;
                PreviousPage.IsEnabled = _detailPage?.TieneAnterior == true;
                NextPage.IsEnabled = _detailPage?.TieneSiguiente == true;
            }
        }
    }

    /// <summary>
    /// Clears rows and page so nothing from the old context stays visible, then hides or disables
    /// the document action, which now finds no rows.
    /// </summary>
    private void InvalidateReadContext()
    {
        _rows = Array.Empty<InicioFila>();
        _detailPage = null;
        Rows.ItemsSource = _rows;
        SummaryValue.Text = "—";
        Status.Text = "Cambió la sesión, la sucursal o los permisos. Cerrá este detalle y volvé a abrirlo.";
        UpdateDocumentAction();
    }

    private async void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        // Sends the key of the first row shown as the anchor, with Anterior set, reusing the text,
        // category and dates of the applied query.
        if (_detailPage?.TieneAnterior == true)
            await LoadPageAsync(_appliedPageQuery with { Ancla = _detailPage.Filas.First().Clave, Anterior = true });
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (_detailPage?.TieneSiguiente == true)
            await LoadPageAsync(_appliedPageQuery with { Ancla = _detailPage.Filas.Last().Clave, Anterior = false });
    }

    private async void RefreshPage_Click(object sender, RoutedEventArgs e)
        => await LoadPageAsync(_appliedPageQuery with { Ancla = null, Anterior = false });

    /// <summary>
    /// Read by the caller after the window closes, together with SesionSolicitada, to learn that
    /// the user asked for the module.
    /// </summary>
    public bool SolicitaModulo { get; private set; }
    public InicioCajaSesion? SesionSolicitada { get; private set; }
    /// <summary>
    /// LoadFirstPage replaces this with the query it sends, period included. Paging and refresh derive from this
    /// value until a load succeeds.
    /// </summary>
    private InicioDetalleConsulta _appliedPageQuery = new("", "Todos", null, false, 50, null, null);

    /// <summary>
    /// Rows now loaded: the constructor list, the search result or the current page; ApplyFilters
    /// and UpdateDocumentAction read it.
    /// </summary>
    private IReadOnlyList<InicioFila> _rows = Array.Empty<InicioFila>();

    /// <summary>
    /// The optional delegates choose the mode; a blank summary falls back to the row count.
    /// </summary>
    public InicioDetalleWindow(string title, string description,
        IReadOnlyList<InicioFila> rows,
        Func<DateTime, DateTime, CancellationToken, Task<IReadOnlyList<InicioFila>>>? search = null,
        PackIconKind icon = PackIconKind.ClipboardList, string? summary = null,
        string summaryLabel = "Registros", string valueHeading = "Valor / cantidad",
        Func<InicioDocumento, Window, Task>? openDocument = null, InicioDocumento? document = null,
        string? moduleLabel = null,
        Func<InicioDetalleConsulta, CancellationToken, Task<InicioDetallePagina>>? pageLoader = null,
        bool pageDates = false,
        InicioCajaSesion? cajaSesion = null)
    {
        InitializeComponent();
        // Marks the window closed and cancels any pending request so handlers that resume later
        // stop.
        Closed += (_, _) => { _closed = true; _searchCts?.Cancel(); };
        Title = title;
        Heading.Text = title;
        HeadingIcon.Kind = icon;
        Description.Text = description;
        SummaryLabel.Text = summaryLabel;
        SummaryValue.Text = string.IsNullOrWhiteSpace(summary) ? rows.Count.ToString() : summary;
        ValueHeading.Text = valueHeading;
        SectionHeading.Text = GetSectionHeading(title);
        _search = search;
        _pageLoader = pageLoader;
        _pageDates = pageDates;
        // The paging bar only exists in loader mode.
        PagingBar.Visibility = pageLoader is null ? Visibility.Collapsed : Visibility.Visible;
        // LoadFirstPage checks its own flag; the other handler removes itself after fitting the
        // window to the work area.
        Loaded += LoadFirstPage;
        Loaded += InicioDetalleWindow_Loaded;
        DpiChanged += (_, _) => WindowWorkAreaHelper.EnsureVisible(this, resize: true);
        _openDocument = openDocument;
        _document = document;
        _moduleLabel = moduleLabel;
        _cajaSesion = cajaSesion;
        OpenModule.Content = moduleLabel;
        OpenModule.Visibility = moduleLabel is null ? Visibility.Collapsed : Visibility.Visible;
        OpenDocument.Visibility = openDocument is null ? Visibility.Collapsed : Visibility.Visible;
        // Date filters appear for a search delegate or for paged queries that carry dates.
        DateFilters.Visibility = search is null && !pageDates ? Visibility.Collapsed : Visibility.Visible;
        // Today minus 29 days through today covers 30 days including both ends.
        From.SelectedDate = ArgentinaTimeHelper.Now.Date.AddDays(-29);
        To.SelectedDate = ArgentinaTimeHelper.Now.Date;
        // Shows the given rows at once; in loader mode the first page replaces them after Loaded.
        SetRows(rows);
    }

    private void InicioDetalleWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= InicioDetalleWindow_Loaded;
        WindowWorkAreaHelper.EnsureVisible(this, resize: true);
    }

    /// <summary>
    /// The first matching word wins, so "Stock de productos" gets the stock heading and not the
    /// product ranking.
    /// </summary>
    private static string GetSectionHeading(string title)
    {
        if (title.Contains("stock", StringComparison.OrdinalIgnoreCase)) return "Productos que requieren atención";
        if (title.Contains("cliente", StringComparison.OrdinalIgnoreCase)) return "Clientes incluidos";
        if (title.Contains("caja", StringComparison.OrdinalIgnoreCase)) return "Movimientos de caja";
        if (title.Contains("producto", StringComparison.OrdinalIgnoreCase)) return "Ranking de productos";
        if (title.Contains("movimiento", StringComparison.OrdinalIgnoreCase)
            || title.Contains("actividad", StringComparison.OrdinalIgnoreCase)) return "Actividad reciente";
        if (title.Contains("venta", StringComparison.OrdinalIgnoreCase)
            || title.Contains("ticket", StringComparison.OrdinalIgnoreCase)) return "Documentos que componen el resultado";
        return "Información detallada";
    }

    private void SetRows(IReadOnlyList<InicioFila> rows)
    {
        _rows = rows;
        _settingRows = true;
        var currentCategory = CategoryFilter.SelectedItem as string;
        var categories = rows.Select(r => r.Filtro).Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct().OrderBy(s => s).Prepend("Todos").ToList();
        CategoryFilter.ItemsSource = categories;
        CategoryFilter.SelectedItem = currentCategory != null && categories.Contains(currentCategory) ? currentCategory : "Todos";
        CategoryFilter.Visibility = categories.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _settingRows = false;
        ApplyFilters();
    }

    private async void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers events raised before the Rows element is assigned.
        if (_settingRows || Rows == null) return;
        if (_pageLoader is null)
            ApplyFilters();
        else if (_initialPageStarted)
        {
            // Dates come from the applied query, not the pickers, so only Search_Click changes the
            // period.
            await LoadPageAsync(_appliedPageQuery with
            {
                Texto = TextFilter.Text,
                Categoria = CategoryFilter.SelectedItem as string ?? "Todos",
                Ancla = null,
                Anterior = false
            }, 250);
        }
    }

    private void ApplyFilters()
    {
        // An empty text matches every row, since Contains with an empty string is true.
        var query = TextFilter.Text.Trim();
        var category = CategoryFilter.SelectedItem as string ?? "Todos";
        // The text is searched case-insensitively across title, description, search text, date and
        // label joined by spaces, so "caja" matches a row whose Etiqueta is "Caja 2".
        var filtered = _rows.Where(r =>
            (category == "Todos" || r.Filtro == category) &&
            $"{r.Titulo} {r.Descripcion} {r.Busqueda} {r.Fecha} {r.Etiqueta}"
            .Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
        Rows.ItemsSource = filtered;
        Rows.Visibility = filtered.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyState.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Status.Text = $"{filtered.Count} de {_rows.Count} registros";
        // In search mode the summary shows all rows found for the period, not the filtered count.
        if (_search != null)
        {
            SummaryValue.Text = _rows.Count.ToString();
            SummaryLabel.Text = "En el período";
        }
        UpdateDocumentAction();
    }

    private void Rows_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDocumentAction();

    private void UpdateDocumentAction()
    {
        if (OpenDocument == null) return;
        // Visible when a fixed document exists or any row has one; enabled only when the fixed
        // document or the selected row's document is there, and the fixed one takes precedence.
        OpenDocument.Visibility = _openDocument != null && (_document != null || _rows.Any(r => r.TieneDocumento)) ? Visibility.Visible : Visibility.Collapsed;
        OpenDocument.IsEnabled = _openDocument != null && (_document ?? (Rows.SelectedItem as InicioFila)?.Documento) != null;
    }

    private async void OpenDocument_Click(object sender, RoutedEventArgs e)
    {
        var document = _document ?? (Rows.SelectedItem as InicioFila)?.Documento;
        if (_openDocument == null || document == null) return;
        // Disabled while opening so a second click cannot start another open; the finally block
        // sets it again.
        OpenDocument.IsEnabled = false;
        try { await _openDocument(document, this); }
        catch (InicioDocumentoNoDisponibleException)
        {
            Status.Text = "El comprobante ya no está disponible desde este detalle. Actualizá Inicio y volvé a intentarlo.";
            AppLog.Advertencia("Inicio", "ComprobanteNoDisponible", "El detalle de Inicio no encontró el comprobante para las condiciones actuales.",
                "NO_DISPONIBLE", entidad: document.Tipo, entidadId: document.Id.ToString());
        }
        catch (Exception ex)
        {
            Status.Text = "No se pudo abrir el comprobante. Volvé a intentar.";
            AppLog.Error("Inicio", "Comprobante", "Error al abrir comprobante.", ex, "FALLA");
        }
        finally { UpdateDocumentAction(); }
    }

    private void Rows_Open(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void RowChevron_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: InicioFila row }) return;
        Rows.SelectedItem = row;
        // Marks the mouse event handled so it does not route further after the row is opened.
        e.Handled = true;
        OpenSelected();
    }

    private void Rows_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OpenSelected();
        e.Handled = true;
    }

    private void OpenSelected()
    {
        // Only rows with details open; the child gets no search or loader, so it shows a fixed
        // list, but keeps the document delegate and module label.
        if (Rows.SelectedItem is InicioFila row && row.Detalles.Count > 0)
        {
            var nested = new InicioDetalleWindow(row.Titulo, row.Descripcion, row.Detalles,
                icon: row.Icono, summary: row.Valor, summaryLabel: "Total", valueHeading: "Información",
                openDocument: _openDocument, document: row.Documento, moduleLabel: _moduleLabel,
                cajaSesion: row.CajaSesion) { Owner = this };
            nested.ShowDialog();
            // Passes the module request up and closes this window too, so a chain of nested
            // windows all close.
            if (nested.SolicitaModulo)
            {
                SesionSolicitada = nested.SesionSolicitada;
                SolicitaModulo = true;
                Close();
            }
        }
    }

    private void OpenModule_Click(object sender, RoutedEventArgs e)
    {
        SesionSolicitada = _cajaSesion;
        SolicitaModulo = true;
        Close();
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_pageLoader != null)
        {
            // Requires both dates, start not after end and at most 366 days apart; 1 January to 1
            // January of the next year passes.
            if (From.SelectedDate is not { } fromPage || To.SelectedDate is not { } toPage ||
                fromPage > toPage || (toPage - fromPage).TotalDays > 366)
            {
                Status.Text = "Elegí un período válido de hasta un año.";
                return;
            }

            // Does not check _pageDates: the chosen dates and current filters go into the query,
            // restarting from the first page.
            await LoadPageAsync(_appliedPageQuery with
            {
                Desde = fromPage,
                Hasta = toPage,
                Texto = TextFilter.Text,
                Categoria = CategoryFilter.SelectedItem as string ?? "Todos",
                Ancla = null,
                Anterior = false
            });
            return;
        }

        if (_search == null || From.SelectedDate is not { } from || To.SelectedDate is not { } to
            || from > to || (to - from).TotalDays > 366)
        {
            Status.Text = "Elegí un período válido de hasta un año.";
            return;
        }
        _searchCts?.Cancel();
        using var cts = new CancellationTokenSource();
        _searchCts = cts;
        // The pickers and button are locked and the list emptied while the search runs.
        Search.IsEnabled = From.IsEnabled = To.IsEnabled = false;
        SetRows(Array.Empty<InicioFila>());
        Status.Text = "Buscando…";
        try
        {
            // The end date is pushed to the last tick of that day so it is included: 10 March
            // 00:00 becomes 10 March 23:59:59.9999999.
            var rows = await _search(from, to.AddDays(1).AddTicks(-1), cts.Token);
            if (!_closed && !cts.IsCancellationRequested) SetRows(rows);
        }
        catch (Exception) when (cts.IsCancellationRequested)
        {
            // Otra consulta conserva la última selección.
        }
        catch (Exception ex)
        {
            Status.Text = "No se pudo consultar. Volvé a intentar.";
            AppLog.Error("Inicio", "BuscarDetalle", "Error consultando detalle.", ex, "FALLA");
        }
        finally
        {
            // Only the newest search clears the field and unlocks the inputs, and not after the
            // window closed.
            if (ReferenceEquals(_searchCts, cts))
            {
                _searchCts = null;
                if (!_closed) Search.IsEnabled = From.IsEnabled = To.IsEnabled = true;
            }
        }
    }
}
