using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Reporte de caja de un período o sesión: el efectivo esperado y contado, los medios de pago,
    /// los movimientos y las sesiones, con exportación a PDF.
    /// </summary>
    public partial class ReporteCajaWindow : Window
    {
        /// <summary>
        /// A fixed es-AR culture keeps amounts, counts and dates in the same format on any machine,
        /// whatever its regional settings.
        /// </summary>
        private static readonly CultureInfo CulturaArs = CultureInfo.GetCultureInfo("es-AR");
        private readonly ReporteCajaDto _reporte;
        /// <summary>
        /// One list feeds both the on-screen summary and the PDF, so the two always show the same
        /// figures.
        /// </summary>
        private readonly IReadOnlyList<ReporteCajaPdfKpi> _kpis;

        public ReporteCajaWindow(ReporteCajaDto reporte)
        {
            // A null report is rejected before InitializeComponent, so no window is built for it.
            _reporte = reporte ?? throw new ArgumentNullException(nameof(reporte));
            InitializeComponent();

            var efectivo = ReporteCajaEfectivo.Calcular(_reporte);
            _kpis = new List<ReporteCajaPdfKpi>
            {
                new("Ventas netas", Monto(_reporte.TotalVentasNeto)),
                new("Ventas", _reporte.NumeroVentas.ToString(CulturaArs)),
                new("Apertura", Monto(efectivo.Apertura)),
                new("Entradas de efectivo", Monto(efectivo.Entradas)),
                new("Salidas de efectivo", Monto(efectivo.Salidas)),
                new("Efectivo esperado", Monto(efectivo.Esperado)),
                new("Efectivo contado", Monto(efectivo.Contado)),
                new("Diferencia", Monto(efectivo.Diferencia))
            };

            txtPeriodo.Text = Periodo();
            lstResumen.ItemsSource = _kpis;
            dgMetodos.ItemsSource = _reporte.TotalesPorMetodoPago;
            dgMovimientos.ItemsSource = _reporte.MovimientosCaja;
            dgSesiones.ItemsSource = _reporte.SesionesCaja;
        }

        private static string Monto(decimal valor) => valor.ToCurrencyClean(CulturaArs);

        private string Periodo() =>
            $"Del {_reporte.FechaDesde.ToString("dd/MM/yyyy HH:mm", CulturaArs)} al {_reporte.FechaHasta.ToString("dd/MM/yyyy HH:mm", CulturaArs)}";

        private void BtnExportarPdf_Click(object sender, RoutedEventArgs e)
        {
            var dialogo = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"Reporte de caja {_reporte.FechaDesde:yyyy-MM-dd}.pdf"
            };
            // ShowDialog returns a nullable bool. Cancelling or closing the dialog gives false or
            // null, and nothing is written.
            if (dialogo.ShowDialog(this) != true)
                return;

            try
            {
                var secciones = new List<ReporteCajaPdfSection>
                {
                    new("Medios de pago",
                        new[] { "Medio", "Operaciones", "Total" },
                        _reporte.TotalesPorMetodoPago
                            .Select(m => (IReadOnlyList<string>)new[] { m.MetodoPago, m.Cantidad.ToString(CulturaArs), Monto(m.Total) })
                            .ToList(),
                        new[] { 3f, 1f, 1.5f },
                        new HashSet<int> { 1, 2 }),
                    new("Movimientos de caja",
                        new[] { "Fecha", "Tipo", "Medio", "Monto", "Observación" },
                        _reporte.MovimientosCaja
                            .Select(m => (IReadOnlyList<string>)new[]
                            {
                                m.Fecha.ToString("dd/MM/yyyy HH:mm", CulturaArs), m.Tipo, m.Metodo, Monto(m.MontoArs), m.Observacion ?? string.Empty
                            })
                            .ToList(),
                        new[] { 1.5f, 1.2f, 1.2f, 1.2f, 3f },
                        new HashSet<int> { 3 })
                };

                ReporteCajaPdfService.GenerarPdf(
                    dialogo.FileName,
                    "Reporte de caja",
                    Periodo(),
                    string.IsNullOrWhiteSpace(_reporte.UsuarioFiltro) ? null : _reporte.UsuarioFiltro,
                    _kpis,
                    secciones,
                    DateTime.Now);
                AppLog.Info("Caja", "ReporteCajaPdf", "Reporte de caja exportado a PDF.", "OK");
                CustomMessageBox.Show("Reporte exportado.", "Reporte de caja", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLog.Error("Caja", "ReporteCajaPdf", "No se pudo exportar el reporte de caja.", ex, "FALLA");
                CustomMessageBox.Show("No se pudo exportar el reporte: " + ex.Message, "Reporte de caja", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
