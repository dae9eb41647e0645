/*
 * Shows the sales that have a stored FacturasAfip row in a grid, and for any of them can rebuild
 * and open the invoice PDF or open EmitirNotaWindow. On load or refresh, CargarFacturas queries
 * Ventas joined with FacturasAfip, wraps each row in FacturaAfipVm and fills FacturasList, which
 * the view reaches because DataContext is the control itself. A double click or a pick in a row's
 * size combo goes to RegenerarYAbrirPdfAsync. That method re-reads the invoice header, the sale
 * items and the sale header, merges them into the stub given to PdfHelper.GenerarFiscal, and opens
 * the written file with the shell. Each path catches its own exceptions and shows them in a
 * message box.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;


namespace sistemaStock.Ventanas
{
    public partial class Facturas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved in the constructor with GetRequiredService, which throws when the service is
        /// not registered, so the control cannot be built without a database helper.
        /// </summary>
        private readonly IDatabaseHelper _db;
        /// <summary>
        /// Optional dependency: GetService returns null when it is not registered, so it is only
        /// used through the null-conditional operator.
        /// </summary>
        private readonly ConnectionMonitor? _connectionMonitor;


        // Colección para el DataGrid
        public ObservableCollection<FacturaAfipVm> FacturasList { get; } = new();
        public event PropertyChangedEventHandler? PropertyChanged;

        public Facturas()
        {
            InitializeComponent();
            // Assigned before Loaded can fire, so CargarFacturas always finds a database helper.
            _db = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            // Binding paths such as FacturasList resolve against this control's own public
            // properties.
            DataContext = this;
            // Loading waits for Loaded instead of running in the constructor. WPF raises Loaded
            // again each time the control re-enters the visual tree, and each time the list is
            // cleared and refilled.
            Loaded += (_, __) => CargarFacturas();

            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            // Hands the control to the monitor only when one was registered.
            _connectionMonitor?.BindToControl(this);

        }

        // ViewModel que expone lo necesario (incluye PdfPath observable)
        public class FacturaAfipVm : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing field for PdfPath, so its setter can raise PropertyChanged and refresh the
            /// row's binding after a PDF is regenerated.
            /// </summary>
            private string _pdfPath;

            /// <summary>
            /// Copies a query row into read-only display properties; only PdfPath stays settable
            /// afterwards.
            /// </summary>
            public FacturaAfipVm(FacturaConDetalleVenta f)
            {
                Id = f.VentaId;
                NumeroInterno = f.NumeroInterno;
                // Parses the eight-digit yyyyMMdd text with the invariant culture; a null, empty
                // or malformed value becomes DateTime.MinValue instead of throwing.
                FechaEmisionCbte = DateTime.TryParseExact(
                    f.FechaEmisionCbte, "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dt
                ) ? dt : DateTime.MinValue;
                PtoVta = f.PtoVta;
                TipoCbte = f.TipoCbte;
                NroCbte = f.NroCbte;
                Cae = f.Cae;
                // A null path is stored as empty, so bindings never receive null.
                _pdfPath = f.PdfPath ?? string.Empty;
            }

            /// <summary>
            /// Holds the sale id (VentaId), not the invoice row's id; every later lookup passes it
            /// as VentaId.
            /// </summary>
            public long Id { get; }
            public string NumeroInterno { get; }
            public DateTime FechaEmisionCbte { get; }
            public int? PtoVta { get; }
            public int? TipoCbte { get; }
            public long? NroCbte { get; }
            public long? Cae { get; }

            public string PdfPath
            {
                get => _pdfPath;
                set { _pdfPath = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Pads the point of sale to four digits and the number to eight, with null read as 0:
            /// PtoVta 3 and NroCbte 125 give "0003-00000125". Also used as the PDF file name
            /// prefix.
            /// </summary>
            public string NumeroCompleto =>
                $"{PtoVta.GetValueOrDefault():D4}-{NroCbte.GetValueOrDefault():D8}";

            /// <summary>
            /// Only codes 1, 6, 11 and 12 get short labels; any other value shows as "Cód " plus
            /// the number, and null leaves just "Cód ".
            /// </summary>
            public string TipoCbteDescripcion => TipoCbte switch
            {
                1 => "FA A",
                6 => "FA B",
                11 => "T A",
                12 => "T B",
                _ => $"Cód {TipoCbte}"
            };

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills n with the calling property's name, so the PdfPath setter
            /// raises the event for "PdfPath".
            /// </summary>
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
        /// <summary>
        /// Row shape for the list query; its property names match the column names and aliases
        /// selected in CargarFacturas.
        /// </summary>
        public class FacturaConDetalleVenta
        {
            public long VentaId { get; set; }
            public string NumeroInterno { get; set; }
            public string FechaHora { get; set; }
            public string NumeroFiscal { get; set; }
            public long? Cae { get; set; }
            public string PdfPath { get; set; }
            public int? TipoCbte { get; set; }
            public int? PtoVta { get; set; }
            public long? NroCbte { get; set; }            // ← long?
            public string FechaEmisionCbte { get; set; }  // viene como string yyyyMMdd
        }

        // --- Carga de datos ---
        private async void CargarFacturas()
        {
            // The method is async void, so no exception can reach a caller; everything is caught
            // here and shown in a message box.
            try
            {
                // Cleared before the await, so the grid is empty while the query runs, and a
                // failed query leaves it empty.
                FacturasList.Clear();

                // Traemos robusto sin asumir tipos de columnas
                var rows = await _db.QueryAsync<FacturaConDetalleVenta>(@"
                    SELECT  v.Id AS VentaId, v.NumeroInterno, v.FechaHora,
                            f.PtoVta || '-' || printf('%08d',f.NroCbte) AS NumeroFiscal,
                            f.Cae, f.PdfPath, f.TipoCbte, f.PtoVta, f.NroCbte, f.FechaEmisionCbte
                    FROM Ventas v
                    JOIN FacturasAfip f ON f.VentaId = v.Id  -- Usa JOIN si solo quieres las que tienen factura AFIP
                    ORDER BY v.FechaHora DESC;"
                );


                // The inner JOIN leaves out sales without a FacturasAfip row, and rows arrive
                // newest sale first. The continuation after the await resumes on the UI thread, so
                // adding to the ObservableCollection here updates the grid directly.
                foreach (var d in rows)
                    FacturasList.Add(new FacturaAfipVm(d));
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    "Error leyendo facturas: " + ex.Message,
                    "Facturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }


        /// <summary>
        /// Reruns the same load used on Loaded, clearing and refilling the list.
        /// </summary>
        private void BtnRefrescar_Click(object sender, RoutedEventArgs e) => CargarFacturas();

        private async void DgFacturas_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignores double clicks when no invoice row is selected, such as on the header or on
            // empty space.
            if (dgFacturas.SelectedItem is not FacturaAfipVm vm) return;
            // Picks the size from the saved PaperWidth: 200 or more gives "A4", 1 to 60 gives
            // "58", and anything else gives "80". For example, 150 gives "80", and so does 0.
            var tamaño = Properties.Settings.Default.PaperWidth >= 200 ? "A4"
                : (Properties.Settings.Default.PaperWidth > 0 && Properties.Settings.Default.PaperWidth <= 60 ? "58" : "80");
            await RegenerarYAbrirPdfAsync(vm, tamaño);
        }

        private async void Combo_VerPdf_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Continues only when an item is actually selected. The reset to -1 below raises
            // SelectionChanged again with no item, and this check ignores that second event.
            if ((sender as System.Windows.Controls.ComboBox)?.SelectedItem is not System.Windows.Controls.ComboBoxItem cbi) return;
            // The combo lives inside a row, so the invoice comes from the DataContext of the row
            // whose combo was used, not from the grid's selected row.
            if ((sender as FrameworkElement)?.DataContext is not FacturaAfipVm vm) return;

            // Tag holds the size string; any value other than "58" or "80" is later treated as A4.
            var tamaño = (string)cbi.Tag; // "58","80","A4"
            try
            {
                // The finally clears the combo even when generation fails, so choosing the same
                // size again still raises SelectionChanged.
                await RegenerarYAbrirPdfAsync(vm, tamaño);
            }
            finally
            {
                (sender as System.Windows.Controls.ComboBox)!.SelectedIndex = -1; // reset
            }
        }


        /// <summary>
        /// Rebuilds the PDF from stored data on every call instead of reusing PdfPath. It writes
        /// the file to a folder under local application data, records the path on the row and opens
        /// it. Failures are reported in a message box.
        /// </summary>
        private async Task RegenerarYAbrirPdfAsync(FacturaAfipVm vm, string tamaño)
        {
            // 1) Carpeta y nombre seguros (por si PdfPath viene null/vacío)
            var carpetaBase = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen", "PRIRATO", "Facturas"
            );
            // CreateDirectory does nothing when the folder already exists, so it can run on every
            // call.
            Directory.CreateDirectory(carpetaBase);

            // The name depends only on number and size, so regenerating an invoice at the same
            // size overwrites the earlier file, e.g. "0003-00000125-80.pdf".
            var nombre = $"{vm.NumeroCompleto}-{tamaño}.pdf";
            string fullPath = Path.Combine(carpetaBase, nombre);

            try
            {
                // 2) Leer encabezado AFIP por VentaId (no por Numero fiscal)
                var lista = await _db.QueryAsync<FacturaAfip>(
                    "SELECT * FROM FacturasAfip WHERE VentaId = @Id",
                    new { Id = vm.Id }
                );

                // The header is looked up by VentaId, and the first returned row is used. When
                // there is none, the exception ends in the catch below.
                var afip = lista.FirstOrDefault()
                          ?? throw new InvalidOperationException($"No se encontró FacturaAfip para VentaId {vm.Id}");

                var items = await _db.GetVentaItemsByVentaIdAsync(vm.Id);
                // The authorized invoice total is the base for the paid-amount fallback and for
                // the historical adjustments.
                var totalVenta = afip.TotalCbte.Value;

                // Venta (para método de pago / efectivo recibido / vuelto / presupuesto)
                var venta = await _db.GetVentaCabeceraAsync(vm.Id);

                // Builds the PDF configuration from the invoice header plus the sale's payment
                // method and paid amount; without a sale row, both are passed as null.
                var stub = afip.ToConfirmarVentaStub(
                    venta?.MetodoPago,
                    venta?.MontoPagado
                );
                // The extra fields below are set only when the stub is the concrete
                // ConfirmarVentaStub; otherwise the stub goes to the PDF unchanged.
                var datos = stub as MappingExtensions.ConfirmarVentaStub;

                if (datos != null)
                {
                    // Saldo a favor del cliente (histórico desde la venta)
                    datos.SaldoFavor = venta?.SaldoFavor ?? 0m;

                    // Número interno para mostrar en el PDF
                    datos.NumeroInterno = vm.NumeroInterno ?? "";

                    // Por si el stub no lo parsea
                    datos.EsPresupuesto = venta?.EsPresupuesto == true;

                    // Normalizar con la historia de la venta, no con el estado vivo de la UI.
                    var mp = venta?.MontoPagado ?? totalVenta;
                    // Without a sale row, mp falls back to the invoice total, so the PDF shows an
                    // exact payment, and the change defaults to 0.
                    var vuelto = venta?.Vuelto ?? 0m;

                    // The invariant culture keeps a dot as the decimal separator in the raw text
                    // (1500.5), whatever the machine's culture is.
                    datos.MontoPagadoText = mp.ToString(CultureInfo.InvariantCulture);

                    // The sale's currency wins when it is set; otherwise the invoice header's is
                    // used, and "ARS" when both are missing.
                    var monedaComprobante = !string.IsNullOrEmpty(venta?.MonedaId)
                        ? venta.MonedaId
                        : (afip.MonedaId ?? "ARS");

                    // USD amounts use the generic number formatter plus a " USD" suffix; any other
                    // currency is formatted with the es-AR culture.
                    datos.MontoPagadoFormateado =
                        monedaComprobante.Equals("USD", StringComparison.OrdinalIgnoreCase)
                            ? CurrencyFormatter.FormatNumber(mp) + " USD"
                            : mp.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));

                    datos.Vuelto = vuelto;
                    datos.VueltoFormateado =
                        monedaComprobante.Equals("USD", StringComparison.OrdinalIgnoreCase)
                            ? CurrencyFormatter.FormatNumber(vuelto) + " USD"
                            : vuelto.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));

                    // Datos fiscales del emisor, preferir historial de la venta y completar con AFIP.
                    var ventaEmisor = venta != null ? venta.ToConfirmarVentaStub() : null;
                    // When a sale exists, every issuer field is copied from the sale's own stub
                    // exactly as it stands, empty values included, replacing what the invoice
                    // header supplied.
                    if (ventaEmisor != null)
                    {
                        datos.EmisorRazonSocial = ventaEmisor.EmisorRazonSocial;
                        datos.EmisorDomicilio = ventaEmisor.EmisorDomicilio;
                        datos.EmisorCondicionIva = ventaEmisor.EmisorCondicionIva;
                        datos.EmisorBusinessName = ventaEmisor.EmisorBusinessName;
                        datos.EmisorBusinessAddress = ventaEmisor.EmisorBusinessAddress;
                        datos.EmisorIngresosBrutos = ventaEmisor.EmisorIngresosBrutos;
                        datos.EmisorProvincia = ventaEmisor.EmisorProvincia;
                        datos.EmisorCuit = ventaEmisor.EmisorCuit;
                        datos.EmisorFechaInicioActividades = ventaEmisor.EmisorFechaInicioActividades;
                    }
                }

                // 5) Formato -> enum del helper
                PdfHelper.TicketFormato ticket = tamaño switch
                {
                    "58" => PdfHelper.TicketFormato.T58,
                    "80" => PdfHelper.TicketFormato.T80,
                    _ => PdfHelper.TicketFormato.A4
                };

                // 6) Datos para QR/CAE SIEMPRE desde AFIP (no de la venta)
                DateTime? ventoCae = string.IsNullOrWhiteSpace(afip.VtoCae)
                    ? (DateTime?)null
                    : DateTime.ParseExact(afip.VtoCae, "yyyyMMdd", null);

                // Rebuilds an approved response from the stored header so the PDF can print the
                // CAE and its due date. VtoCae is parsed as yyyyMMdd and stays null when blank.
                // Resultado defaults to "A", and the issuer CUIT is set only when the sale's text
                // parses as a number.
                var resp = new AfipFacturaResponse(
                    Ok: true,
                    ErrorMsg: null,
                    NumeroCbteGenerado: afip.NroCbte ?? 0,
                    Cae: afip.Cae,
                    VtoCae: ventoCae,
                    Resultado: afip.Resultado ?? "A",
                    RequiresDataCorrection: false,
                    TipoNota: AfipNotaTipo.Ninguna,
                    Observaciones: null,
                    ImporteTotalAutorizado: afip.TotalCbte,
                    CuitEmisorAutorizado: long.TryParse(venta?.EmisorCuit, out var cuit) ? cuit : null,
                    PuntoVentaAutorizado: afip.PtoVta,
                    FechaCbteAutorizada: null,
                    NoEnviado: false
                );

                // A4 prints three copies and the ticket formats one; the format came from the size
                // string, where anything but "58" or "80" means A4.
                int copias = (ticket == PdfHelper.TicketFormato.A4) ? 3 : 1;

                // Same rule as monedaComprobante, so the PDF currency matches the one used for the
                // paid-amount text.
                var monedaHistorica = !string.IsNullOrEmpty(venta?.MonedaId)
                    ? venta.MonedaId
                    : (afip.MonedaId ?? "ARS");

                // Passes HistoricalRate the currency, the sale's stored rate (0 without a sale)
                // and the header's rate; the result is reused for the adjustments and the PDF.
                var cotizacionHistorica = SaleAmountsHelper.HistoricalRate(
                    monedaHistorica,
                    venta?.MonedaCotizacion ?? 0m,
                    afip.MonedaCotizacion);

                // Derives the total, discount and surcharge for the PDF from the items, the
                // authorized total and the sale's stored discount (0 without a sale), in that
                // currency and rate.
                var (totalHistorico, descuentoHistorico, interesHistorico) = SaleAmountsHelper.HistoricalAdjustments(
                    items,
                    totalVenta,
                    venta?.Descuento ?? 0m,
                    monedaHistorica,
                    cotizacionHistorica);

                // When the cast above succeeded, stub and datos are the same object, so the fields
                // set on datos reach the PDF. A null invoice type is cast to the helper's enum as
                // 0. The emission date is the sale time in local time, or null without a sale.
                PdfHelper.GenerarFiscal(
                    items: items,
                    afip: resp,
                    cfg: stub,
                    total: totalHistorico,
                    path: fullPath,
                    formato: ticket,
                    tipoCbte: (PdfHelper.TipoCbte)afip.TipoCbte.GetValueOrDefault(),
                    moneda: monedaHistorica,
                    tasa: cotizacionHistorica,
                    descuentoGlobal: descuentoHistorico,
                    recargoGlobal: interesHistorico,
                    copias: copias,
                    fechaEmision: venta?.FechaHora.ToLocalTime()
                );
                // Guardar la ruta del PDF generado
                vm.PdfPath = fullPath;

                // Mostrar al usuario
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fullPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Lookup, parse, generation and viewer-launch errors all end here. PdfPath is set
                // before the viewer starts, so a failed open still keeps the new path.
                CustomMessageBox.Show(
                    "No se pudo generar/abrir el PDF:\n" + ex.Message,
                    "Facturas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Takes the invoice from the clicked button's DataContext, which is the row's item, so the
        /// row does not need to be selected.
        /// </summary>
        private async void BtnEmitirNota_Click(object sender, RoutedEventArgs e)
        {
            var vm = (sender as FrameworkElement)?.DataContext as FacturaAfipVm;
            if (vm == null) return;
            try
            {
                // Buscamos la factura AFIP asociada a la venta de la fila.
                var master = await _db.GetFacturaAfipByVentaIdAsync(vm.Id);
                // A null result means the sale has no invoice row; the user is warned and no
                // window opens.
                if (master == null)
                {
                    CustomMessageBox.Show("No se encontró la factura asociada a la venta seleccionada.",
                        "Notas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var owner = Window.GetWindow(this);
                // Owner ties the modal dialog to the window that hosts this control; the list is
                // not reloaded after the dialog closes.
                var win = new EmitirNotaWindow(ventaId: vm.Id, master, facturaEsFiscal: true) { Owner = owner };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("No fue posible preparar la nota: " + ex.Message,
                    "Notas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Raises the control's PropertyChanged event with the calling member's name.
        /// </summary>
        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }


}
