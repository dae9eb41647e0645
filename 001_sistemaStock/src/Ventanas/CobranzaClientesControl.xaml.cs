/*
 * Shows a panel of clients with outstanding balances. The whole portfolio is read once into
 * _cobranzaCompleta, and each filter or sort change rebuilds the grid, the summary text and the
 * card empty state from that cached list without another read. Loads run on the first Loaded
 * event, on the Generate button and after the account detail dialog closes, and _isLoading keeps
 * them from overlapping. Export takes the rows the grid currently shows, so the active filter and
 * order carry into the Excel or PDF file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas.Exportacion;

using Microsoft.Win32;
namespace sistemaStock.Ventanas
{
    public partial class CobranzaClientesControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Never null: when the service provider has no IDatabaseHelper, a NullDatabaseHelper is
        /// used.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// Guards against re-entry into GenerateCobranzaAsync; a call made during a read returns at
        /// once and is not queued.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Limits the automatic load to the first Loaded event, since WPF raises Loaded again each
        /// time the control is re-attached to a visual tree.
        /// </summary>
        private bool _haGenerado;
        /// <summary>
        /// Stays false until the first successful read, so the card grid shows
        /// CardGridEmptyState.None rather than an empty message before any data exists.
        /// </summary>
        private bool _cobranzaCargada;

        /// <summary>
        /// Unfiltered result of the last successful read; filtering and ordering build new
        /// sequences from it and never modify it.
        /// </summary>
        private List<CarteraClienteItem> _cobranzaCompleta = new List<CarteraClienteItem>();

        public CobranzaClientesControl()
        {
            InitializeComponent();

            // With no service provider the control is disabled and never subscribes to Loaded, so
            // nothing loads automatically.
            if (App.ServiceProvider is null)
            {
                _dbHelper = new NullDatabaseHelper();
                IsEnabled = false;
                return;
            }

            _dbHelper = App.ServiceProvider.GetService(typeof(IDatabaseHelper)) as IDatabaseHelper
                ?? new NullDatabaseHelper();

            Loaded += CobranzaClientesControl_Loaded;
        }

        private async void CobranzaClientesControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_haGenerado) return;
            // Set before the await so a second Loaded raised while the first load runs does not
            // start another.
            _haGenerado = true;
            await GenerateCobranzaAsync();
        }

        private async void BtnGenerarCobranza_Click(object sender, RoutedEventArgs e)
        {
            await GenerateCobranzaAsync();
        }

        private async Task GenerateCobranzaAsync()
        {
            if (_isLoading) return;
            _isLoading = true;
            SetBusy(true);

            try
            {
                // Passes null as the first argument and does not support cancellation; a null
                // result becomes an empty list, so the later Count and Sum calls always have a
                // list.
                _cobranzaCompleta = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetCarteraClientesAsync(null, ct),
                    "Contactos.Cobranza",
                    CancellationToken.None) ?? new List<CarteraClienteItem>();
                _cobranzaCargada = true;

                // Clears any error text left in the status line by an earlier failed load.
                txtCobranzaEstado.Text = string.Empty;
                AplicarFiltroYOrden();
            }
            catch (Exception ex)
            {
                // When the read throws, the assignment above never happens, so _cobranzaCompleta
                // and the grid keep their previous contents.
                AppLog.Error("Contactos", "Cobranza", "No se pudo generar la cobranza.", ex);
                txtCobranzaEstado.Text = $"No se pudo generar la cobranza. {ex.Message}";
                CustomMessageBox.Show($"No se pudo generar la cobranza: {ex.Message}", "Cobranza",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, so the buttons are re-enabled and the guard is
                // released.
                SetBusy(false);
                _isLoading = false;
            }
        }

        private void AplicarFiltroYOrden()
        {
            // Returns if the grid is not created yet, as when a combo box raises SelectionChanged
            // during InitializeComponent.
            if (dgCobranza is null) return;

            IEnumerable<CarteraClienteItem> query = _cobranzaCompleta;

            // The filter key is the selected ComboBoxItem's Tag; no selection or an unknown tag
            // keeps every row.
            var filtro = (cmbCobranzaFiltro?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Todos";
            query = filtro switch
            {
                "Vencida" => query.Where(c => c.TieneDeudaVencida),
                "Mas90" => query.Where(c => c.DeudaMas90 > 0),
                "ExcedeLimite" => query.Where(c => c.ExcedeLimite),
                _ => query,
            };

            // The default order is days overdue, then balance, both descending. For example, two
            // clients 45 days late with balances 800 and 1200 list the 1200 one first.
            var orden = (cmbCobranzaOrden?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Antiguedad";
            query = orden switch
            {
                "Saldo" => query.OrderByDescending(c => c.Saldo),
                "Nombre" => query.OrderBy(c => c.RazonSocial, StringComparer.CurrentCultureIgnoreCase),
                _ => query.OrderByDescending(c => c.DiasAtraso).ThenByDescending(c => c.Saldo),
            };

            // Built once so the grid, the summary and the empty-state flags all see the same rows.
            var list = query.ToList();
            dgCobranza.ItemsSource = list;

            MostrarResumen(list);
            // Passes two flags: whether any filtered rows remain, and whether the read returned
            // any rows at all.
            cobranzaCards.SetEmptyState(_cobranzaCargada
                ? CardGridHost.ResolveEmptyState(list.Count > 0, _cobranzaCompleta.Count > 0)
                : CardGridEmptyState.None);
        }

        private void VerTodosLosDeudores_Click(object sender, RoutedEventArgs e)
        {
            // Relies on the first filter item being the unfiltered choice. The grid only refreshes
            // if the index actually changes, because that raises SelectionChanged.
            if (cmbCobranzaFiltro is not null)
                cmbCobranzaFiltro.SelectedIndex = 0;
        }

        private void MostrarResumen(IReadOnlyCollection<CarteraClienteItem> items)
        {
            if (txtCobranzaResumen is null) return;

            // An empty result gets one message when nothing was loaded and another when the filter
            // removed every row.
            if (items.Count == 0)
            {
                txtCobranzaResumen.Text = _cobranzaCompleta.Count == 0
                    ? "No hay clientes con deuda pendiente."
                    : "Ningún cliente cumple el filtro seleccionado.";
                txtCobranzaResumen.Visibility = Visibility.Visible;
                return;
            }

            // Totals cover only the filtered rows, not the full portfolio.
            var total = items.Sum(c => c.Saldo);
            var vencido = items.Sum(c => c.DeudaVencida);
            var sobreLimite = items.Count(c => c.ExcedeLimite);

            // Three rows give "3 clientes · Total: … · Vencido: …"; one row drops the plural s.
            var resumen = $"{items.Count} cliente{(items.Count == 1 ? string.Empty : "s")} · " +
                          $"Total: {total.ToCurrencyClean()} · Vencido: {vencido.ToCurrencyClean()}";
            if (sobreLimite > 0)
                resumen += $" · {sobreLimite} sobre su límite";

            txtCobranzaResumen.Text = resumen;
            txtCobranzaResumen.Visibility = Visibility.Visible;
        }

        private void CmbCobranzaFiltro_SelectionChanged(object sender, SelectionChangedEventArgs e) => AplicarFiltroYOrden();

        private void CmbCobranzaOrden_SelectionChanged(object sender, SelectionChangedEventArgs e) => AplicarFiltroYOrden();

        private void BtnVerCuentaCorriente_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose element is not bound to a row item.
            if (sender is not FrameworkElement fe || fe.DataContext is not CarteraClienteItem item) return;

            var dlg = new DetalleClienteWindow(item.ClienteId) { Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow };
            // The dialog is modal, so the reload below starts only after it closes. The reload is
            // not awaited; its errors are handled inside GenerateCobranzaAsync, and _isLoading
            // discards it if a load is already running.
            dlg.ShowDialog();
            // La cuenta corriente pudo haber cambiado (pagos, notas, envíos).
            _ = GenerateCobranzaAsync();
        }

        private void BtnExportarCobranza_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is exported when the grid has no items source or no rows.
            if (dgCobranza?.ItemsSource is not IEnumerable<CarteraClienteItem> source
                || !source.Any())
            {
                CustomMessageBox.Show("No hay datos de cobranza generados para exportar.", "Exportar", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var configWindow = new ExportDialog(verticalInicial: false) { Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow, Title = "Exportar cobranza" };
            if (configWindow.ShowDialog() != true) return;

            // The extension also drives the save filter and the default name: "Cobranza_" plus the
            // current day in dd-MM-yyyy format.
            var extension = configWindow.ExportarAExcel ? "xlsx" : "pdf";

            var dlg = ExportPathHelper.CreateSaveDialog(
                "Guardar cobranza",
                configWindow.ExportarAExcel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                extension,
                $"Cobranza_{DateTime.Now:dd-MM-yyyy}.{extension}",
                Environment.SpecialFolder.MyDocuments);

            if (dlg.ShowDialog() != true) return;
            // The file is written to the validated path returned here, not to dlg.FileName
            // directly.
            if (!ExportPathHelper.TryValidatePath(dlg.FileName, out var path, out var pathError))
            {
                CustomMessageBox.Show(pathError, "Exportar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var list = source.ToList();

            if (configWindow.ExportarAExcel)
                ExportarExcel(path, list);
            else
                ExportarPdf(path, list, configWindow.PdfEnVertical);
        }

        private void ExportarExcel(string path, IReadOnlyList<CarteraClienteItem> list)
        {
            try
            {
                // The workbook is disposed after SaveAs, or when an exception leaves the block.
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                var ws = workbook.Worksheets.Add("Cobranza");

                ws.Cell(1, 1).Value = "Cliente";
                ws.Cell(1, 2).Value = "Documento";
                ws.Cell(1, 3).Value = "Email";
                ws.Cell(1, 4).Value = "Saldo";
                ws.Cell(1, 5).Value = "Atraso (días)";
                ws.Cell(1, 6).Value = "Deuda más antigua";
                ws.Cell(1, 7).Value = "Hasta 30";
                ws.Cell(1, 8).Value = "31 a 60";
                ws.Cell(1, 9).Value = "61 a 90";
                ws.Cell(1, 10).Value = "Más de 90";
                ws.Cell(1, 11).Value = "Límite";
                ws.Cell(1, 12).Value = "Excede";

                // Row 1, columns 1 to 12, is the header band styled bold on light gray.
                var header = ws.Range(1, 1, 1, 12);
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;

                int row = 2;
                foreach (var item in list)
                {
                    ws.Cell(row, 1).Value = item.RazonSocial;
                    ws.Cell(row, 2).Value = item.DocumentoDisplay ?? string.Empty;
                    ws.Cell(row, 3).Value = item.Email ?? string.Empty;
                    ws.Cell(row, 4).Value = item.Saldo;
                    ws.Cell(row, 5).Value = item.DiasAtraso;
                    ws.Cell(row, 6).Value = item.DeudaMasAntiguaDisplay;
                    ws.Cell(row, 7).Value = item.DeudaHasta30;
                    ws.Cell(row, 8).Value = item.Deuda31A60;
                    ws.Cell(row, 9).Value = item.Deuda61A90;
                    ws.Cell(row, 10).Value = item.DeudaMas90;
                    // Columns 11 and 12 stay blank when the client has no credit limit or no
                    // excess over it.
                    if (item.LimiteCredito.HasValue) ws.Cell(row, 11).Value = item.LimiteCredito.Value;
                    if (item.ExcesoSobreLimite.HasValue) ws.Cell(row, 12).Value = item.ExcesoSobreLimite.Value;
                    row++;
                }

                // Widths are fitted after every row is written, so they account for the data as
                // well as the headers.
                ws.Columns().AdjustToContents();
                workbook.SaveAs(path);
                txtCobranzaEstado.Text = "Cobranza exportada.";
            }
            catch (Exception ex)
            {
                AppLog.Error("Contactos", "ExportarCobranza", "No se pudo exportar la cobranza a Excel.", ex);
                CustomMessageBox.Show("No se pudo exportar: " + ex.Message, "Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportarPdf(string path, IReadOnlyList<CarteraClienteItem> list, bool vertical)
        {
            try
            {
                // The PDF layout is built by the helper; the orientation comes from the export
                // dialog's vertical option.
                CarteraClientesPdfHelper.GenerarPdf(path, list, vertical);
                txtCobranzaEstado.Text = "Cobranza exportada.";
            }
            catch (Exception ex)
            {
                AppLog.Error("Contactos", "ExportarCobranza", "No se pudo exportar la cobranza a PDF.", ex);
                CustomMessageBox.Show("No se pudo exportar: " + ex.Message, "Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// During a load, disables Generate and shows "Generando..." on it, disables Export and
        /// shows the busy panel; passing false restores all three.
        /// </summary>
        private void SetBusy(bool busy)
        {
            if (btnGenerarCobranza is not null)
            {
                btnGenerarCobranza.IsEnabled = !busy;
                btnGenerarCobranza.Content = busy ? "Generando..." : "Generar";
            }

            if (btnExportarCobranza is not null)
                btnExportarCobranza.IsEnabled = !busy;

            if (panelCobranzaBusy is not null)
                panelCobranzaBusy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
