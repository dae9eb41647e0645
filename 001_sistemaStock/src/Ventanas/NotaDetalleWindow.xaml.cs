/*
 * Shows the detail of a credit or debit note in a WPF window whose view model turns the note into
 * display strings once, when it is built. When the window loads, it first fits itself to the
 * screen work area. It then loads the linked vouchers' dates, internal numbers and amounts, and
 * after that the current-account client, pushing each result into the view model. The view model
 * finds the affected rows through a dictionary keyed by voucher type, point of sale and number.
 * The PDF button re-reads the note, always regenerates its PDF, and stores the new path on both
 * note objects and the view model before opening it. Size changes share two flags so that bursts
 * of resize events trigger a single deferred work-area adjustment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using static sistemaStock.Helpers.PdfHelper;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Ventana de detalle de notas de crédito/débito.
    /// </summary>
    public partial class NotaDetalleWindow : Window
    {
        private readonly NotaDetalleViewModel _viewModel;
        private readonly NotaAfip _nota;
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// True while a background-priority work-area adjustment is queued but has not run, so
        /// further size changes do not queue duplicates.
        /// </summary>
        private bool _pendingWorkAreaUpdate;
        /// <summary>
        /// True while ApplyWorkAreaConstraints is running; nested calls return at once instead of
        /// adjusting the window again.
        /// </summary>
        private bool _applyingWorkArea;

        public NotaDetalleWindow(NotaAfip nota)
        {
            InitializeComponent();
            // The null check runs before the view model is built, so every later member can use
            // _nota without checking it.
            _nota = nota ?? throw new ArgumentNullException(nameof(nota));
            _dbHelper = DocumentOriginScope.Bind(App.ServiceProvider.GetRequiredService<IDatabaseHelper>());
            _viewModel = new NotaDetalleViewModel(_nota);
            DataContext = _viewModel;
            // SourceInitialized fires once the window handle exists and before the window is
            // shown, so the initial height is set before the first paint.
            SourceInitialized += (_, _) => WindowWorkAreaHelper.ApplyInitialWorkAreaHeight(this);
            AppLog.Info("Notas", "AbrirDetalleNota", "Se abre el detalle de la nota.", "OK", extra: new Dictionary<string, string>
            {
                ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture),
                ["TipoNota"] = _nota.TipoNota
            });
        }

        /// <summary>
        /// These flags make each load run at most once per window even if Loaded fires again. They
        /// are set before the await, so a second Loaded raised while the first load is pending does
        /// not start a duplicate query.
        /// </summary>
        private bool _clienteCuentaCorrienteCargado;
        private bool _comprobantesCargados;

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The immediate path skips the dispatcher queue, so the window is fitted to the work
            // area before the slower database loads begin.
            RequestWorkAreaUpdate(immediate: true);

            if (!_comprobantesCargados)
            {
                _comprobantesCargados = true;
                // The loads run one after the other: the client query starts only after every
                // linked voucher has been resolved.
                await CargarFechasComprobantesAsync();
            }

            if (!_clienteCuentaCorrienteCargado)
            {
                _clienteCuentaCorrienteCargado = true;
                await CargarClienteCuentaCorrienteAsync();
            }
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged || e.WidthChanged)
            {
                RequestWorkAreaUpdate();
            }
        }

        /// <summary>
        /// Deferred requests coalesce. For three SizeChanged events in a row, the first sets the
        /// flag and queues one callback and the other two return, so the constraints are applied
        /// once after layout settles.
        /// </summary>
        private void RequestWorkAreaUpdate(bool immediate = false)
        {
            if (immediate)
            {
                _pendingWorkAreaUpdate = false;
                ApplyWorkAreaConstraints();
                return;
            }

            if (_pendingWorkAreaUpdate)
            {
                return;
            }

            _pendingWorkAreaUpdate = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplyWorkAreaConstraints));
        }

        private void ApplyWorkAreaConstraints()
        {
            if (_applyingWorkArea)
            {
                return;
            }

            // Clearing the pending flag here, and not when the callback is queued, lets a size
            // change raised during or after this adjustment queue a new one.
            _pendingWorkAreaUpdate = false;
            _applyingWorkArea = true;
            try
            {
                WindowWorkAreaHelper.EnsureVisible(this, ShouldExpandToWorkAreaHeight());
            }
            finally
            {
                _applyingWorkArea = false;
            }
        }

        /// <summary>
        /// Expansion is requested only when the content overflows: more than one unit of scrollable
        /// height, or a vertical scrollbar actually shown. A missing scroll viewer counts as no
        /// overflow.
        /// </summary>
        private bool ShouldExpandToWorkAreaHeight()
        {
            if (RootScrollViewer is null)
            {
                return false;
            }

            if (RootScrollViewer.ScrollableHeight > 1d)
            {
                return true;
            }

            return RootScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        }

        private async void AbrirPdf_Click(object sender, RoutedEventArgs e)
        {
            NotaAfip? notaBase;
            try
            {
                // The note is read again so that a PDF path saved elsewhere is picked up. A failed
                // read aborts with a message, while a null result falls back to the in-memory
                // note.
                notaBase = await _dbHelper.GetNotaAfipByIdAsync(_nota.Id);
            }
            catch (Exception ex)
            {
                AppLog.Error("Notas", "AbrirPdfNota", "Error al obtener la nota para abrir el PDF.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture)
                    });
                CustomMessageBox.Show($"No se pudo obtener la información de la nota: {ex.Message}",
                                "Notas",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            var notaInfo = notaBase ?? _nota;
            // The stored database path wins; the view model's path is used only when the stored
            // one is blank.
            var pdfPath = string.IsNullOrWhiteSpace(notaInfo.PdfPath)
                ? _viewModel.PdfPath
                : notaInfo.PdfPath;
            // The paper-width default applies only when no PDF path is known. Otherwise the format
            // is inferred from the existing path, so the regenerated file keeps the same layout.
            var formato = ObtenerFormatoPredeterminado();
            if (!string.IsNullOrWhiteSpace(pdfPath))
            {
                formato = NotaPdfFileHelper.InferFormatFromPath(pdfPath);
            }

            // forceRegenerate is true, so every click rebuilds the PDF from the current note data
            // instead of reusing an existing file.
            var ensureResult = await NotaPdfRegenerator.EnsurePdfAsync(
                notaInfo,
                formato,
                forceRegenerate: true,
                database: _dbHelper);
            // A success flag with a blank path is also treated as failure, and a missing error
            // message is replaced by a generic one.
            if (!ensureResult.Success || string.IsNullOrWhiteSpace(ensureResult.PdfPath))
            {
                var mensaje = ensureResult.ErrorMessage ?? "No se pudo regenerar el PDF de la nota.";
                AppLog.Advertencia("Notas", "AbrirPdfNota", "No se pudo regenerar el PDF de la nota.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture),
                        ["Detalle"] = mensaje
                    });
                CustomMessageBox.Show(mensaje,
                                "Notas",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            var pdfResuelto = ensureResult.PdfPath;
            // The resolved path is written to the re-read note, the window's note and the view
            // model, so later clicks and the bound PdfPath and TienePdf properties all see the new
            // file.
            notaInfo.PdfPath = pdfResuelto;
            _nota.PdfPath = pdfResuelto;
            _viewModel.ActualizarPdf(pdfResuelto);

            // A4 documents open in the in-app viewer owned by this window. Ticket formats open
            // through the shell, which hands the file to whatever program the system associates
            // with PDFs.
            if (formato == PdfHelper.TicketFormato.A4)
            {
                PdfViewerHelper.ShowPdf(pdfResuelto, "Nota", owner: this);
            }
            else
            {
                try
                {
                    Process.Start(new ProcessStartInfo(pdfResuelto) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppLog.Error("Notas", "AbrirPdfNota", "Error al abrir el PDF de la nota.", ex, "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture),
                            ["Archivo"] = Path.GetFileName(pdfResuelto)
                        });
                    CustomMessageBox.Show($"No se pudo abrir el PDF: {ex.Message}",
                                    "Notas",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                }
            }

            AppLog.Info("Notas", "AbrirPdfNota", "PDF de nota abierto.", "OK", extra: new Dictionary<string, string>
            {
                ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture),
                ["Archivo"] = Path.GetFileName(pdfResuelto)
            });
        }

        private void Cerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async Task CargarClienteCuentaCorrienteAsync()
        {
            // Notes without a positive Id are not saved yet, so there is no client to look up and
            // the client line stays hidden.
            if (_nota.Id <= 0)
            {
                return;
            }

            try
            {
                var cliente = await _dbHelper.GetClienteCuentaCorrientePorNotaAsync(_nota.Id);
                _viewModel.EstablecerClienteCuentaCorriente(cliente);
            }
            catch (Exception)
            {
                AppLog.Advertencia("Notas", "CargarClienteCuentaCorriente",
                    "No se pudo cargar el cliente que recibió el crédito de la nota.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture)
                    });
            }
        }

        private async Task CargarFechasComprobantesAsync()
        {
            if (_nota.ComprobantesAsociados is null || _nota.ComprobantesAsociados.Count == 0)
            {
                return;
            }

            // The empty dictionary is the fallback: if the batch query throws, dates and internal
            // numbers are still resolved below, and amounts are simply left unchanged.
            var importes = new Dictionary<(int Tipo, int Pv, long Numero), ComprobanteImporteInfo>();
            try
            {
                // Null entries are dropped, and all remaining keys are sent in one batched query
                // instead of one query per voucher.
                var claves = _nota.ComprobantesAsociados
                    .Where(c => c != null)
                    .Select(c => (c.TipoCbte, c.PuntoVenta, c.NumeroComprobante))
                    .ToList();
                if (claves.Count > 0)
                {
                    importes = await _dbHelper.GetComprobantesImportesAsync(claves);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Notas", "CargarComprobantesNota", "Error al cargar importes de comprobantes asociados.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture)
                    });
            }

            foreach (var comprobante in _nota.ComprobantesAsociados)
            {
                if (comprobante is null)
                {
                    continue;
                }

                // Each voucher is resolved in turn, awaiting up to two database calls before
                // moving to the next one.
                var (fechaOriginal, numeroInterno) = await ResolverDatosComprobanteAsync(comprobante);
                _viewModel.ActualizarDatosComprobante(
                    comprobante.TipoCbte,
                    comprobante.PuntoVenta,
                    comprobante.NumeroComprobante,
                    fechaOriginal,
                    numeroInterno);

                var clave = (comprobante.TipoCbte, comprobante.PuntoVenta, comprobante.NumeroComprobante);
                // An amount is applied only when the returned info reports a valid amount and
                // actually carries a total.
                if (importes.TryGetValue(clave, out var importe) && importe.TieneImporteValido)
                {
                    if (importe.ImporteTotal.HasValue)
                    {
                        // The sign is dropped and the value rounded half away from zero, so a
                        // stored total of -1234.565 is shown as 1234.57.
                        var importeAbs = decimal.Round(Math.Abs(importe.ImporteTotal.Value), 2, MidpointRounding.AwayFromZero);
                        // This writes into the note's own voucher object, so the amount stays on
                        // _nota after the window has loaded.
                        comprobante.Importe = importeAbs;
                        // The currency is filled in only when the voucher has none, but the
                        // queried currency is always passed to the view model along with the
                        // amount.
                        if (string.IsNullOrWhiteSpace(comprobante.MonedaId) && !string.IsNullOrWhiteSpace(importe.MonedaId))
                        {
                            comprobante.MonedaId = importe.MonedaId;
                        }

                        _viewModel.ActualizarImporteComprobante(
                            comprobante.TipoCbte,
                            comprobante.PuntoVenta,
                            comprobante.NumeroComprobante,
                            importeAbs,
                            importe.MonedaId);
                    }
                }
            }
        }

        /// <summary>
        /// The date written on the voucher is preferred. The linked sale's timestamp replaces it
        /// when that date is missing or has a time of exactly midnight, as a date-only value does.
        /// The sale also supplies the trimmed internal number.
        /// </summary>
        private async Task<(DateTime? Fecha, string? NumeroInterno)> ResolverDatosComprobanteAsync(NotaComprobanteAsociado comprobante)
        {
            var fechaOriginal = TryObtenerFechaOriginal(comprobante);
            string? numeroInterno = null;

            var venta = await TryObtenerVentaAsync(comprobante);
            if (venta != null)
            {
                if (!string.IsNullOrWhiteSpace(venta.NumeroInterno))
                {
                    numeroInterno = venta.NumeroInterno.Trim();
                }

                if (!fechaOriginal.HasValue || fechaOriginal.Value.TimeOfDay == TimeSpan.Zero)
                {
                    fechaOriginal = NormalizarLocal(venta.FechaHora);
                }
            }

            return (fechaOriginal, numeroInterno);
        }

        private static DateTime? TryObtenerFechaOriginal(NotaComprobanteAsociado comprobante)
        {
            if (string.IsNullOrWhiteSpace(comprobante.FechaComprobante))
            {
                return null;
            }

            // Blank or unparsable dates give null, which lets the sale's date take over in
            // ResolverDatosComprobanteAsync.
            return NotaDetalleComprobanteItem.TryParseFecha(comprobante.FechaComprobante, out var fecha)
                ? NormalizarLocal(fecha)
                : null;
        }

        private async Task<Venta?> TryObtenerVentaAsync(NotaComprobanteAsociado comprobante)
        {
            try
            {
                var ventaId = await _dbHelper.GetVentaIdPorAfipAsync(
                    comprobante.TipoCbte,
                    comprobante.PuntoVenta,
                    comprobante.NumeroComprobante);

                // When no sale matches the voucher's fiscal key, the note's own positive VentaId
                // is used instead, and this applies to every linked voucher of the note.
                if (!ventaId.HasValue && _nota.VentaId.HasValue && _nota.VentaId.Value > 0)
                {
                    ventaId = _nota.VentaId;
                }

                if (!ventaId.HasValue)
                {
                    return null;
                }

                return await _dbHelper.GetVentaCabeceraAsync(ventaId.Value);
            }
            catch (Exception ex)
            {
                // Errors only produce a warning and a null result. The voucher label pads its
                // parts, so type 6, point of sale 3 and number 1234 are logged as 6-0003-00001234.
                AppLog.Advertencia("Notas", "CargarComprobantesNota", "No se pudo obtener la venta asociada al comprobante.", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["NotaId"] = _nota.Id.ToString(CultureInfo.InvariantCulture),
                        ["Comprobante"] = $"{comprobante.TipoCbte}-{comprobante.PuntoVenta:D4}-{comprobante.NumeroComprobante:D8}",
                        ["Detalle"] = ex.Message
                    });
                return null;
            }
        }

        private static DateTime NormalizarLocal(DateTime fecha)
        {
            // Values with Unspecified kind are taken to be local time already and kept as they
            // are; UTC or Local values go through ToArgentinaTime.
            return fecha.Kind == DateTimeKind.Unspecified
                ? fecha
                : fecha.ToArgentinaTime();
        }

        private static TicketFormato ObtenerFormatoPredeterminado()
        {
            // A width of 200 or more selects A4. A width of zero or less, or from 61 to 199,
            // selects T80, and 1 to 60 selects T58. So 80 gives T80, 58 gives T58 and 0 gives T80.
            var width = Settings.Default.PaperWidth;
            return width >= 200 ? TicketFormato.A4
                : width <= 0 || width > 60 ? TicketFormato.T80
                : TicketFormato.T58;
        }
    }

    /// <summary>
    /// Everything except PdfPath, TienePdf and the client description is computed once in the
    /// constructor and never raises change notifications. Voucher rows are indexed by fiscal key so
    /// that the window's async results can update them in place.
    /// </summary>
    internal sealed class NotaDetalleViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Saved notes can always regenerate their PDF, so for them TienePdf stays true even
        /// without a stored path.
        /// </summary>
        private readonly bool _puedeRegenerar;
        private string? _pdfPath;
        private bool _tienePdf;
        /// <summary>
        /// Each key maps to a list because the same voucher can appear more than once in a note,
        /// and every matching row must receive the update.
        /// </summary>
        private readonly Dictionary<(int Tipo, int Pv, long Numero), List<NotaDetalleComprobanteItem>> _comprobantesPorClave
            = new();

        public NotaDetalleViewModel(NotaAfip nota)
        {
            Comprobantes = new System.Collections.ObjectModel.ObservableCollection<NotaDetalleComprobanteItem>();
            Encabezado = ConstruirEncabezado(nota);
            Numero = ConstruirNumero(nota);
            EstadoDescripcion = ConstruirEstadoDescripcion(nota);
            FechaDescripcion = ConstruirFecha(nota);
            TotalDescripcion = $"Total: {CurrencyFormatter.Format(nota.Total, nota.MonedaId)}";
            CaeDescripcion = ConstruirCae(nota);
            ReceptorFiscalDescripcion = ConstruirReceptorFiscal(nota);
            var tieneAfip = TieneNumeroAfip(nota);
            var tieneNumeroInterno = !string.IsNullOrWhiteSpace(nota.NumeroInterno);
            NumeroInternoDescripcion = tieneNumeroInterno
                ? $"N° Interno: {nota.NumeroInterno!.Trim()}"
                : string.Empty;
            // This is derived from the already built text, so the label is shown exactly when
            // there is an internal number to display.
            MuestraNumeroInterno = !string.IsNullOrEmpty(NumeroInternoDescripcion);
            Motivo = string.IsNullOrWhiteSpace(nota.Motivo) ? "—" : nota.Motivo!;
            Observaciones = ConstruirObservaciones(nota);
            // This must be set before PdfPath is assigned on the next line, because the PdfPath
            // setter reads it to compute TienePdf.
            _puedeRegenerar = nota.Id > 0L;
            PdfPath = nota.PdfPath;

            if (nota.ComprobantesAsociados != null && nota.ComprobantesAsociados.Count > 0)
            {
                foreach (var comprobante in nota.ComprobantesAsociados)
                {
                    var item = new NotaDetalleComprobanteItem(
                        comprobante,
                        nota.DocTipoReceptor,
                        nota.DocNroReceptor,
                        nota.MonedaId,
                        nota.EsFiscal);
                    Comprobantes.Add(item);

                    var clave = (comprobante.TipoCbte, comprobante.PuntoVenta, comprobante.NumeroComprobante);
                    if (!_comprobantesPorClave.TryGetValue(clave, out var lista))
                    {
                        lista = new List<NotaDetalleComprobanteItem>();
                        _comprobantesPorClave[clave] = lista;
                    }

                    lista.Add(item);
                }
            }
        }

        public string Encabezado { get; }

        public string Numero { get; }

        public string EstadoDescripcion { get; }

        public string FechaDescripcion { get; }

        public string TotalDescripcion { get; }

        public string CaeDescripcion { get; }

        public string ReceptorFiscalDescripcion { get; }

        public string? ClienteCuentaCorrienteDescripcion { get; private set; }

        public bool MuestraClienteCuentaCorriente => !string.IsNullOrWhiteSpace(ClienteCuentaCorrienteDescripcion);

        public string NumeroInternoDescripcion { get; }

        public bool MuestraNumeroInterno { get; }

        public string Motivo { get; }

        public string Observaciones { get; }

        public System.Collections.ObjectModel.ObservableCollection<NotaDetalleComprobanteItem> Comprobantes { get; }

        public string? PdfPath
        {
            get => _pdfPath;
            private set
            {
                // For example, a note with Id 0 and no path gets TienePdf false, while a note with
                // Id 5 and no path gets true.
                var tienePdf = _puedeRegenerar || !string.IsNullOrWhiteSpace(value);
                // The comparison ignores case, so a path that differs only in letter case raises
                // no notification. TienePdf is still re-evaluated on every assignment.
                if (!string.Equals(_pdfPath, value, StringComparison.OrdinalIgnoreCase))
                {
                    _pdfPath = value;
                    OnPropertyChanged(nameof(PdfPath));
                }
                TienePdf = tienePdf;
            }
        }

        public bool TienePdf
        {
            get => _tienePdf;
            private set
            {
                if (_tienePdf != value)
                {
                    _tienePdf = value;
                    OnPropertyChanged(nameof(TienePdf));
                }
            }
        }

        /// <summary>
        /// Only a client with a positive Id produces text, with its trimmed document number in
        /// parentheses when one exists. A null or unsaved client clears the line.
        /// </summary>
        public void EstablecerClienteCuentaCorriente(Cliente? cliente)
        {
            string? descripcion = null;
            if (cliente != null && cliente.Id > 0)
            {
                descripcion = string.IsNullOrWhiteSpace(cliente.NroDoc)
                    ? cliente.Descripcion
                    : $"{cliente.Descripcion} ({cliente.NroDoc.Trim()})";
            }

            // Skipping identical text avoids redundant notifications. When the text changes, both
            // properties are raised, because MuestraClienteCuentaCorriente is computed from the
            // description.
            if (string.Equals(ClienteCuentaCorrienteDescripcion, descripcion, StringComparison.Ordinal))
            {
                return;
            }

            ClienteCuentaCorrienteDescripcion = descripcion;
            OnPropertyChanged(nameof(ClienteCuentaCorrienteDescripcion));
            OnPropertyChanged(nameof(MuestraClienteCuentaCorriente));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Keys that match no row are ignored; every row that shares the key receives the same date
        /// and internal number.
        /// </summary>
        public void ActualizarDatosComprobante(int tipoCbte, int puntoVenta, long numeroComprobante, DateTime? fecha, string? numeroInterno)
        {
            var clave = (tipoCbte, puntoVenta, numeroComprobante);
            if (!_comprobantesPorClave.TryGetValue(clave, out var items))
            {
                return;
            }

            foreach (var item in items)
            {
                item.ApplyFecha(fecha);
                item.ApplyNumeroInterno(numeroInterno);
            }
        }

        /// <summary>
        /// Unknown keys are ignored; every row with the key receives the same amount and currency.
        /// </summary>
        public void ActualizarImporteComprobante(int tipoCbte, int puntoVenta, long numeroComprobante, decimal importe, string? monedaId)
        {
            var clave = (tipoCbte, puntoVenta, numeroComprobante);
            if (!_comprobantesPorClave.TryGetValue(clave, out var items))
            {
                return;
            }

            foreach (var item in items)
            {
                item.ApplyImporte(importe, monedaId);
            }
        }

        public void ActualizarPdf(string? pdfPath)
        {
            PdfPath = pdfPath;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static string ConstruirEncabezado(NotaAfip nota)
        {
            // Any TipoNota other than "Credito", in any letter case, including null or blank, is
            // shown as a debit note.
            var tipo = string.Equals(nota.TipoNota, "Credito", StringComparison.OrdinalIgnoreCase)
                ? "Nota de crédito"
                : "Nota de débito";

            if (!string.IsNullOrWhiteSpace(nota.Letra))
            {
                tipo += $" {nota.Letra}";
            }

            return tipo;
        }

        private static string ConstruirNumero(NotaAfip nota)
        {
            var numeroAfip = ObtenerNumeroAfip(nota);
            return !string.IsNullOrWhiteSpace(numeroAfip)
                ? $"N° Fiscal: {numeroAfip}"
                : "N° Fiscal: —";
        }

        private static string? ObtenerNumeroAfip(NotaAfip nota)
        {
            if (!TieneNumeroAfip(nota))
            {
                return null;
            }

            // The point of sale is padded to 4 digits and the number to 8, so point of sale 2 and
            // number 45 give 0002-00000045.
            return $"{nota.PuntoVenta:D4}-{nota.NumeroComprobante!.Value:D8}";
        }

        private static bool TieneNumeroAfip(NotaAfip nota)
            => (nota.NumeroComprobante ?? 0L) > 0L;

        private static string ConstruirReceptorFiscal(NotaAfip nota)
        {
            // "Consumidor Final" is passed to the helper as the fallback name.
            var nombre = ClienteNombreHelper.ObtenerNombreVisible(
                nota.NombreReceptor,
                null,
                null,
                nota.DocNroReceptor,
                "Consumidor Final");
            // The document number is appended only when it has a positive value; a null value
            // fails the pattern, so only the name is shown.
            return nota.DocNroReceptor is > 0
                ? $"{nombre} ({nota.DocNroReceptor})"
                : nombre;
        }

        private static string ConstruirEstadoDescripcion(NotaAfip nota)
        {
            if (string.IsNullOrWhiteSpace(nota.Estado))
            {
                return "Estado: —";
            }

            // Recognised approval codes are replaced by one fixed label; any other state is shown
            // trimmed, exactly as stored.
            var estado = nota.Estado.Trim();
            if (!EsEstadoAprobado(estado))
            {
                return $"Estado: {estado}";
            }

            return "Estado: Aprobado por ARCA";
        }

        private static string ConstruirFecha(NotaAfip nota)
        {
            // RoundtripKind keeps any Z or offset marker, so such values get a Utc or Local kind
            // and are converted. Values without a marker stay Unspecified and are shown as they
            // are.
            if (DateTime.TryParse(nota.FechaEmision, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var fecha))
            {
                var local = fecha.Kind == DateTimeKind.Unspecified
                    ? fecha
                    : fecha.ToArgentinaTime();
                return $"Fecha: {local:dd/MM/yyyy HH:mm}";
            }

            return "Fecha: —";
        }

        private static string ConstruirCae(NotaAfip nota)
        {
            // Non-fiscal notes show their emission mode instead of CAE data.
            if (!nota.EsFiscal)
            {
                return "Modo de emisión: No fiscal";
            }

            if (nota.Cae.HasValue)
            {
                string vencimiento;
                if (!string.IsNullOrWhiteSpace(nota.VencimientoCae))
                {
                    // The expiry suffix is added only when the stored value parses; otherwise the
                    // CAE is shown alone.
                    var fechaVencimiento = ParseFecha(nota.VencimientoCae);
                    vencimiento = fechaVencimiento.HasValue
                        ? $" (vencimiento {fechaVencimiento.Value:dd/MM/yyyy})"
                        : string.Empty;
                }
                else
                {
                    vencimiento = string.Empty;
                }
                return $"CAE: {nota.Cae}{vencimiento}";
            }

            return "CAE: —";
        }

        private static DateTime? ParseFecha(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            // The compact yyyyMMdd form is tried first. Then a general parse under the current
            // culture is tried, and null is returned if both fail.
            if (DateTime.TryParseExact(valor, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var fecha))
            {
                return fecha;
            }

            if (DateTime.TryParse(valor, out fecha))
            {
                return fecha;
            }

            return null;
        }

        private static bool EsEstadoAprobado(string? estado)
        {
            if (string.IsNullOrWhiteSpace(estado))
            {
                return false;
            }

            var codigo = estado.Trim();
            // The comparison is made after trimming and ignores case, so " aprobada " counts as
            // approved while any other code does not.
            return string.Equals(codigo, "A", StringComparison.OrdinalIgnoreCase)
                || string.Equals(codigo, "Aprobado", StringComparison.OrdinalIgnoreCase)
                || string.Equals(codigo, "Aprobada", StringComparison.OrdinalIgnoreCase)
                || string.Equals(codigo, "Aprobado por ARCA", StringComparison.OrdinalIgnoreCase);
        }

        private static string ConstruirObservaciones(NotaAfip nota)
        {
            // Approved notes show their observations after the approved-state sanitizing. Other
            // notes have their stored observations parsed and joined again. Both cases show a dash
            // when the result is blank.
            if (EsEstadoAprobado(nota.Estado))
            {
                var observacionesAprobadas = NotaObservacionHelper.SanitizarObservacionesAprobadas(nota.Observaciones);
                if (!string.IsNullOrWhiteSpace(observacionesAprobadas))
                {
                    return observacionesAprobadas;
                }

                return "—";
            }

            var observaciones = NotaObservacionHelper.UnirObservaciones(
                NotaObservacionHelper.ParseObservaciones(nota.Observaciones));

            return string.IsNullOrWhiteSpace(observaciones) ? "—" : observaciones;
        }
    }
}
